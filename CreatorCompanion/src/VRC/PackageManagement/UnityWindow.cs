using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VRC.PackageManagement
{
    /// <summary>
    /// The main window of a running Unity editor.
    /// </summary>
    public class UnityWindow
    {
        public IntPtr handle;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The window of the editor that has the project at path open (its title names the
        /// project), or null.
        /// </summary>
        public static UnityWindow GetUnityWindowFromPath(string path)
        {
            var projectName = new DirectoryInfo(path).Name;
            foreach (var process in Process.GetProcessesByName("Unity"))
            {
                if (process.MainWindowHandle != IntPtr.Zero && process.MainWindowTitle.Contains(projectName))
                {
                    return new UnityWindow { handle = process.MainWindowHandle };
                }
            }
            return null;
        }

        public bool BringToFront()
        {
            return SetForegroundWindow(handle);
        }
    }
}
