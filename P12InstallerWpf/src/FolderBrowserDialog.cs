/*
 * Shows the Windows Forms folder picker from a WPF window. ShowDialog copies the four settings
 * into a new WinForms dialog, opens it modal to the owner's native window, then copies the chosen
 * path back and disposes the dialog.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace jp.co.obronex.clientApp.presentation.p12Installer
{
    /// <summary>
    /// System.Windows.Forms.FolderBrowserDialog for a WPF owner, with ShowDialog giving true on OK.
    /// </summary>
    public class FolderBrowserDialog
    {
        public string Description { get; set; }
        public Environment.SpecialFolder RootFolder { get; set; }
        public string SelectedPath { get; set; }
        public bool ShowNewFolderButton { get; set; }

        public bool? ShowDialog(Window owner)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = Description;
                dialog.RootFolder = RootFolder;
                dialog.SelectedPath = SelectedPath;
                dialog.ShowNewFolderButton = ShowNewFolderButton;

                // WinForms needs an IWin32Window owner, so the WPF window's HWND is wrapped; a
                // window whose native source does not exist yet gives a zero handle here.
                var result = dialog.ShowDialog(new OwnerHandle(new WindowInteropHelper(owner).Handle));
                SelectedPath = dialog.SelectedPath;
                // Gives only true or false, never null, even though the type is bool?.
                return result == System.Windows.Forms.DialogResult.OK;
            }
        }

        /// <summary>
        /// Adapts a bare IntPtr to the IWin32Window that the WinForms ShowDialog overload takes.
        /// </summary>
        private class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
