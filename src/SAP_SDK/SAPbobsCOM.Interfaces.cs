/*
 * Declares the company interface of the DI API for COM access through IDispatch. Each member
 * carries a DispId, so calls are dispatched by that number rather than by name, and the GUID
 * identifies the COM interface.
 */
namespace SAPbobsCOM
{

    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.GuidAttribute("3BA8DAED-5B33-4CE4-A4B8-B4308D86E524")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public interface ICompany
    {
        /// <summary>
        /// The business object is marshalled back as an IDispatch object.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(14)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.IDispatch)]
        object GetBusinessObject(BoObjectTypes Object);

        string CompanyName
        {
            [System.Runtime.InteropServices.DispIdAttribute(6)]
            [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Returns the service used for periods and other company-wide settings.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(46)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Interface)]
        SAPbobsCOM.CompanyService GetCompanyService();
    }

}
