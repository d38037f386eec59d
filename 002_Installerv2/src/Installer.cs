/*
 * Installs a redirected-port printer on top of InstallerCommon, one step at a time and in a fixed
 * order. It makes sure the spooler is running, then registers a print monitor and writes a port
 * for that monitor straight into the registry. It then restarts the spooler, adds a
 * PostScript-based driver and finally creates the printer bound to that driver and port. Each step
 * first asks InstallerCommon whether its object already exists and skips it if so, so running
 * Install again only fills in what is missing. All four object names come from the base class
 * fields built from one basename.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.IO;
using System.Collections.Specialized;

namespace Installerv2
{
    /*
     * Class Installer
     * Organise and manage Installation / Uninstallation of printer
     * Argument for installer :
     * --path : where executable are stored
     * --uninstall : uninstall the printer
     */
    class Installer : InstallerCommon
    {
        #region exceptions
        /// <summary>
        /// Raised when AddMonitor reports failure. The parameterless Win32Exception reads the
        /// calling thread's last Win32 error, so this must be constructed right after the failing
        /// call, before another native call replaces that error.
        /// </summary>
        public class CannotInstallMonitorException : Exception
        {
            private int m_errCode;
            private string m_message;
            public CannotInstallMonitorException(int errCode)
            {
                m_errCode = errCode;
                System.ComponentModel.Win32Exception e = new System.ComponentModel.Win32Exception();
                m_message = e.Message;
            }

            /// <summary>
            /// Joins the system text captured at construction with the code passed in, for example
            /// the message followed by "(0)" when the code is 0.
            /// </summary>
            public override string Message
            {
                get
                {
                    return m_message + "(" + m_errCode.ToString() + ")";
                }
            }
        }
        #endregion

        #region privates members
        /// <summary>
        /// Decides the port's RunUser registry value: 1 when true, 0 when false.
        /// </summary>
        private bool m_runAsUser;
        /// <summary>
        /// Joined with the printer name plus "spooler.exe" to form the port's Command value.
        /// </summary>
        private string m_installPath;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="basename">Base name of the printer</param>
        /// <param name="installPath">Installation path of executables</param>
        /// <param name="runAsUser">Run the port command as the user</param>
        public Installer(string basename,
                         string installPath,
                         bool runAsUser)
            :
            base(basename)
        {
            m_installPath = installPath;
            m_runAsUser = runAsUser;
        }

        /// <summary>
        /// Start installation
        /// </summary>
        public void Install()
        {
            // The monitor, port and printer queries below need a running spooler. This waits up to
            // about 15 seconds but never throws if the service does not start.
            EnsureSpoolerServiceRunning();

            // Installation of monitor
            InstallPrintMonitor();

            // Installation of port
            InstallPort();

            // Restart spooler
            RestartSpoolerService();

            // Install driver
            InstallDriver();

            // Installation printer
            InstallPrinter();
        }

        /// <summary>
        /// Installation of monitor
        /// </summary>
        private void InstallPrintMonitor()
        {
            if (!IsPrintMonitorInstalled())
            {
                int installMonitorSuccess;
                MONITOR_INFO_2 monitorInfo = new MONITOR_INFO_2();

                monitorInfo.pName = m_monitorName;
                monitorInfo.pEnvironment = "";
                monitorInfo.pDLLName = "redmonnt.dll";

                // AddMonitor returns non-zero on success. The level-2 struct is passed by
                // reference, so its three string fields are marshaled in declaration order.
                installMonitorSuccess = AddMonitor("", PRINTER_LEVEL2, ref monitorInfo);

                if (installMonitorSuccess != 0)
                {
                    int nWaiting = 0;
                    // Polls once a second for at most 10 seconds until the monitor appears in the
                    // enumeration. If it never does, the method still returns normally and Install
                    // carries on.
                    while (!IsPrintMonitorInstalled() && nWaiting < 10)
                    {
                        // attente de la fin de l'installation
                        Thread.Sleep(1000);
                        nWaiting++;
                    }
                }
                else
                {
                    // Built immediately after AddMonitor so that the exception's Win32Exception
                    // still sees AddMonitor's last error.
                    throw new CannotInstallMonitorException(installMonitorSuccess);
                }
            }
        }

        private void InstallPort()
        {
            // Skipped when a port of the same name, compared case-insensitively, is already in the
            // spooler's port list.
            if (!IsPrinterPortInstalled())
            {
                // Opened writable. If the Monitors key cannot be opened, the method does nothing
                // and reports nothing.
                RegistryKey monitorsRegKey =
                    Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Print\Monitors", true);

                if (monitorsRegKey != null)
                {
                    // Creates or opens Monitors\<monitor>\Ports\<port>; for basename "Foo" this is
                    // MFoo\Ports\PFoo:. The parent is closed at once because the new subkey handle
                    // stays usable on its own.
                    RegistryKey newPortKey = monitorsRegKey.CreateSubKey(m_monitorName + @"\Ports\" + m_portName);
                    monitorsRegKey.Close();

                    // For installPath C:\App and printer Foo, Command becomes
                    // C:\App\Foospooler.exe.
                    newPortKey.SetValue("Command",
                                        Path.Combine(m_installPath, m_printerName + "spooler.exe"),
                                        RegistryValueKind.String);
                    newPortKey.SetValue("Delay",
                                        300,
                                        RegistryValueKind.DWord);
                    newPortKey.SetValue("Description",
                                        "Redirected Port",
                                        RegistryValueKind.String);
                    newPortKey.SetValue("LogFileDebug",
                                        0,
                                        RegistryValueKind.DWord);
                    newPortKey.SetValue("LogFileName",
                                        string.Empty,
                                        RegistryValueKind.String);
                    newPortKey.SetValue("LogFileUse",
                                        0,
                                        RegistryValueKind.DWord);
                    newPortKey.SetValue("Output",
                                        0,
                                        RegistryValueKind.DWord);
                    newPortKey.SetValue("Printer",
                                        m_printerName,
                                        RegistryValueKind.String);
                    newPortKey.SetValue("PrintError",
                                        0,
                                        RegistryValueKind.DWord);
                    if (!m_runAsUser)
                        newPortKey.SetValue("RunUser",
                                              0,
                                              RegistryValueKind.DWord);
                    else
                        newPortKey.SetValue("RunUser",
                                              1,
                                              RegistryValueKind.DWord);
                    newPortKey.SetValue("ShowWindow",
                                        0,
                                        RegistryValueKind.DWord);
                    newPortKey.Close();

                    // Checks the result by enumerating the spooler's ports. A missing port only
                    // prints a message and does not throw, so Install continues to the restart and
                    // driver steps.
                    StringCollection availablePorts = GetAvailablePorts();
                    if (!availablePorts.Contains(m_portName))
                        Console.Out.WriteLine("Port creation failed");
                }
            }
        }

        /// <summary>
        /// Ajoute le driver PostScript dans l'environnement d'impression
        /// </summary>
        private void InstallDriver()
        {
            DRIVER_INFO_3 drivInfo = new DRIVER_INFO_3();
            int dError;

            string pathDriver;
            // GetWindowsArchitecture returns "64" when a SysWOW64 folder exists, which selects the
            // x64 driver directory; otherwise w32x86 is used. The driver files are not copied
            // here, so they must already be in that directory.
            if (GetWindowsArchitecture().Equals("64"))
                pathDriver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\drivers\x64");
            else
                pathDriver = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\drivers\w32x86");

            if (!IsPrintDriverInstalled())
            {
                drivInfo.pName = m_driverName;
                // Version 3 together with the level-3 AddPrinterDriver call fixes which structure
                // layout the spooler reads.
                drivInfo.cVersion = 3;
                drivInfo.pConfigFile = Path.Combine(pathDriver, "PS5UI.DLL");
                // The data file is named after the printer, for example Foo.PPD for basename Foo.
                drivInfo.pDataFile = Path.Combine(pathDriver, m_printerName + ".PPD");
                drivInfo.pDriverPath = Path.Combine(pathDriver, "PSCRIPT5.DLL");
                drivInfo.pEnvironment = null;
                drivInfo.pHelpFile = Path.Combine(pathDriver, "PSCRIPT.HLP");
                // pDependentFiles is a list of null-separated names ending in two nulls. The '\0'
                // appended here plus the terminator added by marshaling end this single-entry
                // list.
                drivInfo.pDependentFiles = Path.Combine(pathDriver, "PSCRIPT.NTF") + '\0';
                drivInfo.pMonitorName = m_monitorName;
                drivInfo.pDefaultDataType = "RAW";
                // AddPrinterDriver returns 0 on failure, which stops the installation.
                dError = AddPrinterDriver(null, 3, ref drivInfo);
                if (dError == 0)
                {
                    // Read straight after the call, because the import sets SetLastError = true
                    // and any later native call could overwrite the value.
                    int error = Marshal.GetLastWin32Error();
                    throw new Exception("Driver install failed with error " + error);
                }
            }
        }
        private void InstallPrinter()
        {
            // The printer name is matched case-insensitively among installed printers, and an
            // existing printer is left untouched.
            if (!IsPrinterInstalled(m_printerName))
            {
                IntPtr retPrinter;
                PRINTER_INFO_2 printerInfo = new PRINTER_INFO_2();
                
                printerInfo.pPrinterName = m_printerName;
                printerInfo.pDriverName = m_driverName;
                printerInfo.pPortName = m_portName;

                printerInfo.pServerName = "";
                printerInfo.pComment = m_printerName;
                printerInfo.pPrintProcessor = "WinPrint";
                printerInfo.Priority = 1;
                printerInfo.DefaultPriority = 1;
                printerInfo.pDatatype = "RAW";
                printerInfo.AveragePPM = 0;
                printerInfo.cJobs = 0;
                printerInfo.pDevMode = IntPtr.Zero;
                printerInfo.pLocation = "";
                printerInfo.pParameters = "";
                printerInfo.pSecurityDescriptor = IntPtr.Zero;
                printerInfo.pShareName = m_printerName;
                printerInfo.StartTime = 0;
                printerInfo.Status = 0;
                printerInfo.UntilTime = 0;

                // AddPrinter returns a printer handle on success and IntPtr.Zero on failure. The
                // handle is not needed afterwards, so it is closed at once.
                retPrinter = AddPrinter("", PRINTER_LEVEL2, ref printerInfo);
                if (retPrinter != IntPtr.Zero)
                {
                    ClosePrinter(retPrinter);
                }
                else
                {
                    throw new Exception("AddPrinter failed with error " + Marshal.GetLastWin32Error());
                }

            }
        }

    }
}
