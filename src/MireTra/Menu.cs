/*
 * Adds a "MireTra" popup under the Reports menu (UID "43520") with a "General Ledger Report" item,
 * and opens a new InputFrm when that item is clicked. The constructor subscribes to application
 * events; on any such event, regardless of type, both added menus are removed and the Windows
 * Forms message loop exits. AddMenuItems must run before clicks can reach the menu handler, and
 * all three places must share the item UID.
 */
using System;
using System.Linq;
using SAPbouiCOM.Framework;
using System.Windows.Forms;
using Application = SAPbouiCOM.Framework.Application;

namespace EVDAVAN
{
    class Menu
    {
        public Menu()
        {
            Application.SBO_Application.AppEvent += new SAPbouiCOM._IApplicationEvents_AppEventEventHandler(this.SBO_Application_AppEvent);
        }

        public void AddMenuItems()
        {
            // Reports > MireTra > General Ledger Report
            SAPbouiCOM.MenuItem oMenuItem = Application.SBO_Application.Menus.Item("43520").SubMenus.Add("EVDAVAN", "MireTra", SAPbouiCOM.BoMenuType.mt_POPUP, -1);
            // This UID must match the one checked in SBO_Application_MenuEvent and removed in
            // SBO_Application_AppEvent.
            oMenuItem.SubMenus.Add("EVDAVAN.InputFrm", "General Ledger Report", SAPbouiCOM.BoMenuType.mt_STRING, -1);
        }

        private void SBO_Application_AppEvent(SAPbouiCOM.BoAppEventTypes EventType)
        {
            // to remove the Reports menu event

            SAPbouiCOM.Menus oMenus = Application.SBO_Application.Menus;
            try
            {
                // The child item is removed before its popup parent.
                oMenus.RemoveEx("EVDAVAN.InputFrm");
                oMenus.RemoveEx("EVDAVAN");
                Application.SBO_Application.SetStatusBarMessage("MireTra menus removed from Reports", SAPbouiCOM.BoMessageTime.bmt_Short, true);
            }
            catch (Exception ex)
            {
                Application.SBO_Application.SetStatusBarMessage(ex.StackTrace, SAPbouiCOM.BoMessageTime.bmt_Short, true);
            }

            // Runs whether or not removal succeeded, ending the add-on's message loop.
            System.Windows.Forms.Application.Exit();
        }

        public void SBO_Application_MenuEvent(ref SAPbouiCOM.MenuEvent pVal, out bool BubbleEvent)
        {
            // Left true so the client still handles the click itself.
            BubbleEvent = true;
            try
            {
                // Matching only the before-action phase opens one form per click.
                if ((pVal.BeforeAction == true) && (pVal.MenuUID == "EVDAVAN.InputFrm"))
                {
                    var input = new InputFrm();
                    input.Show();

                }
            }

            catch (Exception ex )
            {
                // Any failure is shown as full exception text in a message box.
                Application.SBO_Application.MessageBox(ex.ToString(), 1, "Ok", "", "");
              
            }
        }
    }
}
