/*
 * Starts the app as one instance per user. A named gate whose name includes the user's security
 * identifier decides which path runs: the first copy opens MainWindow, and a later copy brings the
 * running copy's window forward and exits. The gate is kept in a field so it stays held for the
 * window's lifetime, and it is disposed when that window closes.
 */
#nullable disable

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.UI.Xaml;

using Windows.Foundation;

namespace CarrierSIM
{
    public partial class App : Application
    {
        MainWindow window = null;
        Core.SingleInstanceGate instance = null;

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr window);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr window, int command);

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // The user SID makes separate accounts get separate gates, so one user's running copy
            // doesn't block another's.
            instance = new Core.SingleInstanceGate(@"Local\CarrierSIM.SingleInstance." + WindowsIdentity.GetCurrent().User?.Value);
            if (!instance.Acquired)
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    foreach (Process p in Process.GetProcessesByName("CarrierSIM"))
                    {
                        using (p)
                        {
                            try
                            {
                                // Skips this process and copies in other sessions, whose windows
                                // this session can't bring forward.
                                if (p.Id == current.Id || p.SessionId != current.SessionId) continue;
                                IntPtr hWnd = p.MainWindowHandle;
                                if (hWnd != IntPtr.Zero)
                                {
                                    // Command 9 is the Win32 restore command, which un-minimizes
                                    // the window before it is focused.
                                    ShowWindow(hWnd, 9);
                                    SetForegroundWindow(hWnd);
                                    break;
                                }
                            }
                            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { }
                        }
                    }
                    // Releases the gate before exiting.
                    instance.Dispose();
                    Exit();
                }
            }
            else
            {
                window = new MainWindow();
                window.Closed += (_, _) => { instance.Dispose(); };
                window.Activate();
            }
        }
    }
}
