/*
 * Base of the library's dialog windows: once the native window exists it gets a modal dialog
 * frame, no icon and no minimize or maximize box.
 */
namespace Agilent.Ccl.Application.Gui.Dialogs
{
    using System;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// A window with dialog-style chrome.
    /// </summary>
    public class DialogWindowBase : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DialogWindowBase"/> class.
        /// </summary>
        public DialogWindowBase()
        {
            this.ShowInTaskbar = false;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Applies the dialog styles to the native window.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            IntPtr handle = new WindowInteropHelper(this).Handle;
            int exStyle = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(handle, NativeMethods.GWL_EXSTYLE, exStyle | NativeMethods.WS_EX_DLGMODALFRAME);
            int style = NativeMethods.GetWindowLong(handle, NativeMethods.GWL_STYLE);
            NativeMethods.SetWindowLong(handle, NativeMethods.GWL_STYLE, style & ~(NativeMethods.WS_MAXIMIZEBOX | NativeMethods.WS_MINIMIZEBOX));
            NativeMethods.SendMessage(handle, NativeMethods.WM_SETICON, new IntPtr(NativeMethods.ICON_SMALL), IntPtr.Zero);
            NativeMethods.SendMessage(handle, NativeMethods.WM_SETICON, new IntPtr(NativeMethods.ICON_BIG), IntPtr.Zero);
        }
    }
}
