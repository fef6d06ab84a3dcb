/*
 * Wraps a raw window handle as an IWin32Window, letting Windows Forms use it as an owner window.
 */
using System;
using System.Windows.Forms;

namespace EVDAVAN
{
    internal class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;
        public virtual IntPtr Handle
        {
            get
            {
                return this._hwnd;
            }
        }

        public WindowWrapper(IntPtr handle)
        {
            this._hwnd = handle;
        }

    }
}
