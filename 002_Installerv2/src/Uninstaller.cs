/*
 * Removes what Installer created, in reverse order. It ends running processes named after the
 * printer plus "Resident", then deletes the printer, the driver, the port's registry key and
 * finally the print monitor, so each object goes before the one it depends on. Each step checks
 * through InstallerCommon that its object exists and skips it otherwise. Printer removal fails
 * silently, while driver and monitor failures throw exceptions carrying the Win32 error text and
 * code.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

namespace Installerv2
{
    /*
     * Class Uninstaller
     * 
     * Organise and manage Installation / Uninstallation of printer
     */
    class Uninstaller : InstallerCommon
    {
        #region exceptions
        /// <summary>
        /// Unlike the installer's exception, this formats the text from the error code passed in,
        /// giving for example "&lt;system text&gt;(5)" for code 5.
        /// </summary>
        public class CannotUninstallMonitorException : Exception
        {
            private int m_errCode;
            private string m_message;
            public CannotUninstallMonitorException(int errCode)
            {
                m_errCode = errCode;
                System.ComponentModel.Win32Exception e = new System.ComponentModel.Win32Exception(errCode);
                m_message = e.Message;
            }

            public override string Message
            {
                get
                {
                    return m_message + "(" + m_errCode.ToString() + ")";
                }
            }
        }

        public class CannotUninstallDriverException : Exception
        {
            private int m_errCode;
            private string m_message;
            public CannotUninstallDriverException(int errCode)
            {
                m_errCode = errCode;
                System.ComponentModel.Win32Exception e = new System.ComponentModel.Win32Exception(errCode);
                m_message = e.Message;
            }

            public override string Message
            {
                get
                {
                    return m_message + "(" + m_errCode.ToString() + ")";
                }
            }
        }
        #endregion

        public Uninstaller(string basename)
            : base(basename)
        {
        }

        /// <summary>
        /// Starting uninstallation
        /// </summary>
        public void Uninstall()
        {
            // Kill resident
            KillResident();

            // Delete printer
            UninstallPrinter();

            // Delete driver print
            UninstallDriver();

            // Delete port
            UninstallPort();

            // Delete print monitor
            UninstallPrintMonitor();
        }

        /// <summary>
        /// Uninstall print monitor
        /// </summary>
        private void UninstallPrintMonitor()
        {
            if (IsPrintMonitorInstalled())
            {
                // The restart runs only when the monitor exists. In the worst case it takes about
                // 101 seconds (40 + 1 + 60) before DeleteMonitor is called.
                RestartSpoolerService();
                int dError = DeleteMonitor("",
                                           "",
                                           m_monitorName);
                if (dError == 0)
                {
                    int error = Marshal.GetLastWin32Error();
                    // Error 1722 is tolerated and the uninstall ends normally; any other error is
                    // thrown.
                    if (error != 1722)
                        throw new CannotUninstallMonitorException(error);
                }
            }
        }

        private void UninstallDriver()
        {
            if (IsPrintDriverInstalled())
            {
                int dError = DeletePrinterDriver("", "", m_driverName);
                if (dError == 0)
                {
                    // The last error is read straight after DeletePrinterDriver so that no other
                    // native call can replace it.
                    throw new CannotUninstallDriverException(Marshal.GetLastWin32Error());
                }
            }
        }

        private void UninstallPrinter()
        {
            IntPtr hPrinter ;
            PRINTER_DEFAULTS prtDefaults = new PRINTER_DEFAULTS();

            if (IsPrinterInstalled(m_printerName))
            {
                prtDefaults.pDevMode = IntPtr.Zero;
                prtDefaults.pDatatype = "RAW";
                prtDefaults.DesiredAccess = PRINTER_ALL_ACCESS;

                // OpenPrinter returns non-zero on success. If it fails, the printer is left in
                // place and no exception is raised. DeletePrinter's result is ignored, and the
                // handle is closed either way.
                if (OpenPrinter(m_printerName, out hPrinter, ref prtDefaults) != 0)
                {
                    if (hPrinter != IntPtr.Zero)
                        DeletePrinter(hPrinter);
                    ClosePrinter(hPrinter);
                }
            }
        }

        /// <summary>
        /// Delete port
        /// </summary>
        private void UninstallPort()
        {
            if (IsPrinterPortInstalled())
            {
                RegistryKey monitorsRegKey =
                    Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Print\Monitors", true);

                if (monitorsRegKey != null)
                {
                    // CreateSubKey opens the existing Ports key or creates it. DeleteSubKey throws
                    // if the port's subkey is absent, which stops the uninstall before the monitor
                    // step.
                    RegistryKey monitorPortsKey = monitorsRegKey.CreateSubKey(m_monitorName + @"\Ports");
                    monitorPortsKey.DeleteSubKey(m_portName);
                    monitorPortsKey.Close();

                    monitorsRegKey.Close();
                }
                GetAvailablePorts();
            }
        }

        private void KillResident()
        {
            String pName = m_printerName + "Resident";
            Process[] procs = Process.GetProcesses();
            foreach(Process process in procs)
            {
                // ProcessName has no ".exe" extension, and the comparison is case-sensitive. Kill
                // returns without waiting for the process to exit.
                if (process.ProcessName == pName)
                    process.Kill();
            }
        }
    }
}
