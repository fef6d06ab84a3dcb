/*
 * Starts the UI framework application, passing the first command-line argument to its constructor
 * when one is given. It then adds the menu items, registers the Menu handler and runs the message
 * loop.
 */
using System;
using System.Windows.Forms;

namespace EVDAVAN
{
    class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            SAPbouiCOM.Framework.Application oApp = null;
            if (args.Length < 1)
            {
                oApp = new SAPbouiCOM.Framework.Application();
            }
            else
            {
                oApp = new SAPbouiCOM.Framework.Application(args[0]);
            }
            Menu MyMenu = new Menu();
            MyMenu.AddMenuItems();
            oApp.RegisterMenuEventHandler(MyMenu.SBO_Application_MenuEvent);
            oApp.Run();
        }
    }
}
