/*
 * Runs a one-shot updater for ShortKeeper. On load, the Version entry in ShortKeeper.exe.Config
 * decides whether this is a new install, which offers a desktop shortcut, or an update, which
 * records whether ShortKeeper and its AutoHotkey script window are running. Closing the window
 * does all the work. It may create the shortcut, closes both programs with WM_CLOSE and polling,
 * then swaps each "_new" file into place. It restarts ShortKeeper when a static flag set earlier
 * asks for it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace UpdateSK
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// With a null parent this walks top-level windows; passing the last handle found as
        /// hWndChildAfter continues the search after it, which GetHwndAHK relies on.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpClassName, string lpWindowName);

        /// <summary>
        /// Copies at most nMaxCount - 1 characters plus a terminator and returns the count copied,
        /// zero when the window has no text.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        /// <summary>
        /// These are relative names, so the File calls in Window_Closing resolve them against the
        /// process's current directory.
        /// </summary>
        private string[] FileToOverwrite = new string[] { "ShortKeeper.exe", "AutoHotkey.exe", "Enterpad_32.dll", "Enterpad_64.dll" };
        /// <summary>
        /// The three flags are set during loading (SKwasOpen also by CloseSK); if any is true at
        /// the end of Window_Closing, ShortKeeper.exe is started.
        /// </summary>
        private static bool SKwasOpen = false;
        private static bool AHKwasOpen = false;
        private static bool bNewInstall = true;

        /// <summary>
        /// WM_CLOSE only asks a window to close; the target can prompt or refuse, which is why
        /// CloseSK and CloseAHK poll afterwards.
        /// </summary>
        const UInt32 WM_CLOSE = 0x0010;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (XElement xe in XDocument.Load("ShortKeeper.exe.Config").Element("configuration").Element("appSettings").Elements())
            {
                // The first attribute is read as the key and the last as the value, as in add
                // key="Version" value="…"; an empty value, or no Version entry at all, leaves
                // bNewInstall true.
                if (xe.FirstAttribute.Value == "Version")
                {
                    if (xe.LastAttribute.Value != "")
                        bNewInstall = false;
                    break;
                }
            }

            if (bNewInstall)
            {
                txtAccueil_1.Text = "It looks like this is a new installation of ShortKeeper. Thus, the following option is suggested:";
                txtAccueil_2.Text = "Without a desktop shortcut, ShortKeeper can also be launched manually by running ShortKeeper.exe (in the extraction folder).";
                txtAccueil_2.Visibility = Visibility.Visible;
                cbShortcut.IsChecked = true;
                cbShortcut.Visibility = Visibility.Visible;
            }
            else
            {
                // Only an existing install checks for running instances; the flags recorded here
                // still trigger the restart even if the user closes those programs before closing
                // this window.
                if (GetHwndSK() != IntPtr.Zero)
                {
                    SKwasOpen = true;
                    txtAccueil_1.Text = "ShortKeeper will update its components with the new extracted files. ShortKeeper will then restart (unsaved changes will be lost).";
                }
                else
                    txtAccueil_1.Text = "ShortKeeper will update its components with the new extracted files.";

                if (GetHwndAHK() != IntPtr.Zero)
                    AHKwasOpen = true;
            }
        }

        /// <summary>
        /// Window_Closing performs the update however the window is closed, not only through this
        /// button.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns true once no matching ShortKeeper window remains and false only when the user
        /// cancels.
        /// </summary>
        private bool CloseSK()
        {
            IntPtr hwndSK = GetHwndSK();
            if (hwndSK == IntPtr.Zero)
                return true;

            SendMessage(hwndSK, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            SKwasOpen = true;

            // Polls every 100 ms; the 51st check comes after 50 sleeps, about 5 seconds, and shows
            // the prompt, where OK resets the count for another 5 seconds.
            int iProt = 0;
            while (GetHwndSK() != IntPtr.Zero)
            {
                if (++iProt > 50)
                {
                    if (MessageBox.Show("Unable to close ShortKeeper. Click OK to keep trying or cancel the update?", "UpdateSK", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                        iProt = 0;
                    else
                        return false;
                }
                else
                    Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Mirrors CloseSK, but AHKwasOpen is not set here; it comes only from Window_Loaded.
        /// </summary>
        private bool CloseAHK()
        {
            IntPtr hwndAHK = GetHwndAHK();
            if (hwndAHK == IntPtr.Zero)
                return true;

            SendMessage(hwndAHK, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

            int iProt = 0;
            while (GetHwndAHK() != IntPtr.Zero)
            {
                if (++iProt > 50)
                {
                    if (MessageBox.Show("Unable to close AutoHotkey. Click OK to keep trying or cancel the update?", "UpdateSK", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                        iProt = 0;
                    else
                        return false;
                }
                else
                    Thread.Sleep(100);
            }

            return true;
        }

        /// <summary>
        /// Only ShortKeeper.exe in this program's own folder matches, so copies elsewhere are
        /// ignored; the title test comes first, so MainModule is read only for processes with that
        /// title.
        /// </summary>
        private IntPtr GetHwndSK()
        {
            string sFile = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "ShortKeeper.exe");
            foreach (Process process in Process.GetProcesses())
                if (!String.IsNullOrEmpty(process.MainWindowTitle) && StringComparer.OrdinalIgnoreCase.Equals(process.MainWindowTitle, "Dralavex ShortKeeper") && StringComparer.OrdinalIgnoreCase.Equals(process.MainModule.FileName, sFile))
                    return process.MainWindowHandle;

            return IntPtr.Zero;
        }

        private IntPtr GetHwndAHK()
        {
            string sFile = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "ShortKeeper.ahk");
            // With the buffer capped at the path length plus one, a longer window text is cut to
            // its first sFile.Length characters, so a title that begins with the script path
            // compares equal to it.
            int iLenFile = sFile.Length + 1;
            IntPtr hWnd = IntPtr.Zero;

            while (true)
            {
                // Returns zero once no further "AutoHotkey" class window follows hWnd, which ends
                // the search.
                hWnd = FindWindowEx(IntPtr.Zero, hWnd, "AutoHotkey", null);
                if (hWnd == IntPtr.Zero)
                    break;

                StringBuilder sb = new StringBuilder(iLenFile);
                if (GetWindowText(hWnd, sb, iLenFile) > 0)
                {
                    string sWndFile = Path.GetFullPath(sb.ToString());
                    if (StringComparer.OrdinalIgnoreCase.Equals(sWndFile, sFile))
                        return hWnd;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Builds a .lnk through a late-bound shell COM object created from its CLSID; the nested
        /// finally blocks release the shortcut first and then the shell, even if a call throws.
        /// </summary>
        private void CreateLink(Environment.SpecialFolder Folder, string TargetName, string Parameters, string FileName, string Description)
        {
            string TargetDir = AppDomain.CurrentDomain.BaseDirectory;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));

            try
            {
                var lnk = shell.CreateShortcut(Environment.GetFolderPath(Folder) + Path.DirectorySeparatorChar + FileName);

                try
                {
                    lnk.Description = Description;
                    lnk.WorkingDirectory = TargetDir;
                    // Both branches set the same target; Arguments is written only when Parameters
                    // is non-empty.
                    if (Parameters == "")
                        lnk.TargetPath = TargetDir + TargetName;
                    else
                    {
                        lnk.TargetPath = TargetDir + TargetName;
                        lnk.Arguments = Parameters;
                    }
                    // Uses the "file, index" form, taking icon 0 from Enterpad.ico in the program
                    // folder.
                    lnk.IconLocation = TargetDir + "Enterpad.ico, 0";
                    lnk.Save();
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(lnk);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }

        /// <summary>
        /// The shortcut is made before the programs are closed, so it exists even if the update is
        /// later cancelled.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (cbShortcut.IsChecked == true)
                CreateLink(Environment.SpecialFolder.Desktop, "ShortKeeper.exe", "", "ShortKeeper.lnk", "ShortKeeper (Shortcut Manager)");

            // On an abort the handler just returns: the window is already closing, so it closes
            // with no file swapped and nothing restarted.
            if (!CloseSK()) return;
            if (!CloseAHK()) return;

            // Each file is moved aside to "_old" (replacing one left by an earlier update) and then
            // the "_new" copy renamed onto it; both steps retry 20 times at 100 ms to wait for
            // locks released by the processes just closed. If the rename still fails, the old
            // file is moved back before the update aborts.
            foreach (string File in FileToOverwrite)
            {
                // Entries with no "_new" copy are left untouched.
                if (System.IO.File.Exists(File + "_new"))
                {
                    int iProt = 0;
                    while (true)
                    {
                        try
                        {
                            // File.Delete does not throw when the file is absent, so a first
                            // update with no "_old" file passes this step.
                            System.IO.File.Delete(File + "_old");
                            if (System.IO.File.Exists(File))
                                System.IO.File.Move(File, File + "_old");
                        }
                        catch (Exception exc)
                        {
                            if (++iProt < 20)
                                Thread.Sleep(100);
                            else
                            {
                                MessageBox.Show("Unable to replace " + File + "\n\n" + exc.Message, "Apply update", MessageBoxButton.OK, MessageBoxImage.Stop);
                                return;
                            }
                            continue;
                        }
                        break;
                    }

                    // The rename gets its own 20 tries.
                    iProt = 0;
                    while (true)
                    {
                        try
                        {
                            System.IO.File.Move(File + "_new", File);
                        }
                        catch (Exception exc)
                        {
                            if (++iProt < 20)
                                Thread.Sleep(100);
                            else
                            {
                                if (System.IO.File.Exists(File + "_old"))
                                    System.IO.File.Move(File + "_old", File);
                                MessageBox.Show("Unable to rename some files\n\n" + exc.Message, "Apply update", MessageBoxButton.OK, MessageBoxImage.Stop);
                                return;
                            }
                            continue;
                        }
                        break;
                    }
                }
            }

            // An update with neither program running and an existing install ends without starting
            // anything.
            if (SKwasOpen || AHKwasOpen || bNewInstall)
                Process.Start("ShortKeeper.exe");
        }
    }
}
