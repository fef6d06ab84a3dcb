// Stand-in for the SAP Business One client and its UI API (SAPbouiCOM), on Windows Forms:
// the client's main window with a Reports menu and a status bar, its menus and events.
using System;
using System.Windows.Forms;

namespace SAPbouiCOM
{
    public enum BoEventTypes
    {
        et_ITEM_PRESSED = 1,
        et_FORM_CLOSE = 4
    }

    public enum BoAppEventTypes
    {
        aet_ShutDown = 1
    }

    public enum BoMessageTime
    {
        bmt_Short,
        bmt_Medium
    }

    public enum BoMenuType
    {
        mt_STRING,
        mt_POPUP
    }

    public delegate void _IApplicationEvents_ItemEventEventHandler(string FormUID, ref ItemEvent pVal, out bool BubbleEvent);

    public delegate void _IApplicationEvents_MenuEventEventHandler(ref MenuEvent pVal, out bool BubbleEvent);

    public delegate void _IApplicationEvents_AppEventEventHandler(BoAppEventTypes EventType);

    public class ItemEvent
    {
        public BoEventTypes EventType { get; internal set; }
    }

    public class MenuEvent
    {
        public bool BeforeAction { get; internal set; }

        public string MenuUID { get; internal set; }
    }

    public class Company
    {
        private readonly SAPbobsCOM.Company company;

        internal Company(SAPbobsCOM.Company company)
        {
            this.company = company;
        }

        public object GetDICompany()
        {
            return this.company;
        }
    }

    public class Application
    {
        internal readonly System.Windows.Forms.Form MainWindow = new System.Windows.Forms.Form();
        private readonly ToolStripStatusLabel statusBar = new ToolStripStatusLabel();

        internal Application(string companyFile)
        {
            SAPbobsCOM.Company company = new SAPbobsCOM.Company(companyFile);
            this.Company = new Company(company);
            MenuStrip menuBar = new MenuStrip();
            menuBar.Items.Add(new ToolStripMenuItem("Reports") { Name = "43520" });
            StatusStrip statusStrip = new StatusStrip();
            statusStrip.Items.Add(this.statusBar);
            this.MainWindow.Text = "SAP Business One - " + company.CompanyName;
            this.MainWindow.Size = new System.Drawing.Size(1024, 700);
            this.MainWindow.Controls.Add(statusStrip);
            this.MainWindow.Controls.Add(menuBar);
            this.MainWindow.MainMenuStrip = menuBar;
            this.MainWindow.FormClosed += (sender, e) => this.AppEvent?.Invoke(BoAppEventTypes.aet_ShutDown);
            this.Menus = new Menus(this, menuBar.Items);
        }

        public event _IApplicationEvents_ItemEventEventHandler ItemEvent;

        public event _IApplicationEvents_MenuEventEventHandler MenuEvent;

        public event _IApplicationEvents_AppEventEventHandler AppEvent;

        public Company Company { get; private set; }

        public Menus Menus { get; private set; }

        // The add-on may call it from another thread; the status bar is set on the window's own.
        public void SetStatusBarMessage(string Text, BoMessageTime Seconds, bool IsError)
        {
            if (this.MainWindow.InvokeRequired)
            {
                this.MainWindow.Invoke(new Action(() => this.SetStatusBarMessage(Text, Seconds, IsError)));
                return;
            }
            // Seconds and IsError change nothing here: the text stays until the next message,
            // whereas the SAP client uses them for how long and as what kind of message it shows
            // the text.
            this.statusBar.Text = Text;
        }

        public int MessageBox(string Text, int DefaultBtn, string Btn1Caption, string Btn2Caption, string Btn3Caption)
        {
            // Shows only the text with an OK button and returns 1 whatever happens; DefaultBtn and
            // the captions are ignored, whereas the SAP client shows the given buttons and returns
            // the number of the one pressed.
            System.Windows.Forms.MessageBox.Show(Text, this.MainWindow.Text);
            return 1;
        }

        // Each handler is asked in turn; the event goes on only if none set BubbleEvent to false.
        internal bool RaiseItemEvent(string FormUID, BoEventTypes EventType)
        {
            bool bubble = true;
            foreach (_IApplicationEvents_ItemEventEventHandler handler in Handlers(this.ItemEvent))
            {
                SAPbouiCOM.ItemEvent pVal = new SAPbouiCOM.ItemEvent { EventType = EventType };
                bool BubbleEvent;
                handler(FormUID, ref pVal, out BubbleEvent);
                bubble &= BubbleEvent;
            }
            return bubble;
        }

        internal bool RaiseMenuEvent(string MenuUID, bool BeforeAction)
        {
            bool bubble = true;
            foreach (_IApplicationEvents_MenuEventEventHandler handler in Handlers(this.MenuEvent))
            {
                SAPbouiCOM.MenuEvent pVal = new SAPbouiCOM.MenuEvent { MenuUID = MenuUID, BeforeAction = BeforeAction };
                bool BubbleEvent;
                handler(ref pVal, out BubbleEvent);
                bubble &= BubbleEvent;
            }
            return bubble;
        }

        private static Delegate[] Handlers(Delegate handlers)
        {
            return handlers == null ? new Delegate[0] : handlers.GetInvocationList();
        }
    }

    public class Menus
    {
        private readonly Application application;
        private readonly ToolStripItemCollection items;

        internal Menus(Application application, ToolStripItemCollection items)
        {
            this.application = application;
            this.items = items;
        }

        public MenuItem Item(string UniqueID)
        {
            return new MenuItem(this.application, this.Find(UniqueID, this.items));
        }

        public MenuItem Add(string UniqueID, string String, BoMenuType Type, int Position)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(String) { Name = UniqueID };
            if (Type == BoMenuType.mt_STRING)
            {
                item.Click += (sender, e) =>
                {
                    if (this.application.RaiseMenuEvent(UniqueID, true))
                    {
                        this.application.RaiseMenuEvent(UniqueID, false);
                    }
                };
            }
            this.items.Insert(Position < 0 ? this.items.Count : Position, item);
            return new MenuItem(this.application, item);
        }

        public void RemoveEx(string UniqueID)
        {
            ToolStripMenuItem item = this.Find(UniqueID, this.items);
            item.Owner.Items.Remove(item);
        }

        private ToolStripMenuItem Find(string UniqueID, ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem item in items)
            {
                ToolStripMenuItem found = item.Name == UniqueID ? item : this.Find(UniqueID, item.DropDownItems);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class MenuItem
    {
        internal MenuItem(Application application, ToolStripMenuItem item)
        {
            this.SubMenus = new Menus(application, item.DropDownItems);
        }

        public Menus SubMenus { get; private set; }
    }
}
