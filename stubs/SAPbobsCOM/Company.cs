// Stand-in for SAP Business One's DI API (SAPbobsCOM): the company, read from the XML
// file that the client was started with instead of the company's SQL Server database.
using System.Data;

namespace SAPbobsCOM
{
    public enum BoObjectTypes
    {
        BoRecordset = 300
    }

    public class Company : ICompany
    {
        internal readonly DataSet Data = new DataSet();

        public Company(string companyFile)
        {
            this.Data.ReadXml(companyFile);
        }

        public string CompanyName
        {
            get
            {
                return (string)this.Data.Tables["OADM"].Rows[0]["CompnyName"];
            }
        }

        public dynamic GetBusinessObject(BoObjectTypes Object)
        {
            return new Recordset(this);
        }

        object ICompany.GetBusinessObject(BoObjectTypes Object)
        {
            return this.GetBusinessObject(Object);
        }

        public CompanyService GetCompanyService()
        {
            return new CompanyService(this);
        }
    }
}
