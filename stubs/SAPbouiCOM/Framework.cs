// Stand-in for the SAP Business One forms framework (SAPbouiCOM.Framework): the add-on's
// link to the client, and the base of its forms, built from .b1f views beside the exe.
using System;
using System.IO;
using System.Xml;

namespace SAPbouiCOM.Framework
{
    public delegate void LoadAfterHandler(SAPbouiCOM.SBOItemEventArg pVal);

    [AttributeUsage(AttributeTargets.Class)]
    public class FormAttribute : Attribute
    {
        public FormAttribute(string FormType, string Resource)
        {
            this.Resource = Resource;
        }

        public string Resource { get; private set; }
    }

    public class Application
    {
        public Application()
            : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "company.xml"))
        {
        }

        public Application(string companyFile)
        {
            SBO_Application = new SAPbouiCOM.Application(companyFile);
        }

        public static SAPbouiCOM.Application SBO_Application { get; private set; }

        public void RegisterMenuEventHandler(SAPbouiCOM._IApplicationEvents_MenuEventEventHandler handler)
        {
            SBO_Application.MenuEvent += handler;
        }

        // Shows the client and runs the message loop until the add-on calls System.Windows.Forms.Application.Exit().
        public void Run()
        {
            System.Windows.Forms.Application.Run(new Loop { MainForm = SBO_Application.MainWindow });
        }

        // Closing the main window does not end the loop by itself: the add-on does, on the shutdown event.
        private class Loop : System.Windows.Forms.ApplicationContext
        {
            protected override void OnMainFormClosed(object sender, EventArgs e)
            {
            }
        }
    }

    public abstract class UserFormBase
    {
        protected UserFormBase()
        {
            FormAttribute form = (FormAttribute)Attribute.GetCustomAttribute(this.GetType(), typeof(FormAttribute));
            XmlDocument view = new XmlDocument();
            view.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, form.Resource));
            this.UIAPIRawForm = new SAPbouiCOM.Form(view.DocumentElement);
            this.OnInitializeFormEvents();
            this.OnInitializeComponent();
            this.LoadAfter?.Invoke(new SAPbouiCOM.SBOItemEventArg());
        }

        public event LoadAfterHandler LoadAfter;

        public SAPbouiCOM.Form UIAPIRawForm { get; private set; }

        public bool Alive
        {
            get { return !this.UIAPIRawForm.Window.IsDisposed; }
        }

        public virtual void OnInitializeComponent()
        {
        }

        public virtual void OnInitializeFormEvents()
        {
        }

        public SAPbouiCOM.Item GetItem(string uid)
        {
            return this.UIAPIRawForm.Items[uid];
        }

        public void Show()
        {
            this.UIAPIRawForm.Window.Show();
        }
    }
}
