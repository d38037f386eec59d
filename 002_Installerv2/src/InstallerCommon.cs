/* Nom : InstallerCommon
 * But : Classe de base des outils d'installation / désinstallation
 * Entrées : Rien
 * Sorties : Rien
 * Notes   : Recherche des driver spooler, ports et moniteur installés
 *           Relance du service d'impression
 */

using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Drawing.Printing;

namespace Installerv2
{
    /// <summary>
    /// Shared base of Installer and Uninstaller. It derives the four object names from one
    /// basename, declares the winspool.drv imports, checks whether the monitor, driver, port and
    /// printer exist by enumerating them, and starts or restarts the Spooler service.
    /// </summary>
    class InstallerCommon
    {
        #region protected constants
        protected const int STANDARD_RIGHTS_REQUIRED = 0x000f0000;
        protected const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
        protected const int PRINTER_ACCESS_USE = 0x00000008;
        /// <summary>
        /// Combined access mask: 0x000F0000 | 0x4 | 0x8 = 0x000F000C. Uninstaller requests it when
        /// opening a printer to delete it.
        /// </summary>
        protected const int PRINTER_ALL_ACCESS = (
            STANDARD_RIGHTS_REQUIRED |
            PRINTER_ACCESS_ADMINISTER |
            PRINTER_ACCESS_USE);
        /// <summary>
        /// Information levels for the enumeration and add calls. Each level must match the
        /// structure whose memory is read or written, for example level 1 with MONITOR_INFO_1 and
        /// level 2 with PORT_INFO_2.
        /// </summary>
        protected const int PRINTER_LEVEL1 = 1;
        protected const int PRINTER_LEVEL2 = 2;
        protected const int PRINTER_LEVEL4 = 4;
        #endregion

        #region protected structure
        /// <summary>
        /// Only the name is read from each level-1 driver entry. Marshal.SizeOf of this one-field
        /// struct is the stride used to step through the returned array.
        /// </summary>
        protected struct DRIVER_INFO_1
        {
            public string pName;
        }

        /// <summary>
        /// A C# struct is laid out sequentially by default. This field order must follow the native
        /// level-3 driver record, because AddPrinterDriver receives the struct by reference.
        /// </summary>
        protected struct DRIVER_INFO_3
        {
            public uint cVersion;
            public string pName;
            public string pEnvironment;
            public string pDriverPath;
            public string pDataFile;
            public string pConfigFile;
            public string pHelpFile;
            public string pDependentFiles;
            public string pMonitorName;
            public string pDefaultDataType;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITOR_INFO_1
        {
            public string pName;
        }

        /// <summary>
        /// Passed to AddMonitor at level 2. Name, environment and DLL name must stay in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }

        /// <summary>
        /// Read from EnumPorts at level 2. Only pPortName is used, but every field must be declared
        /// so that Marshal.SizeOf gives the correct stride between entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PORT_INFO_2
        {
            public string pPortName;
            public string pMonitorName;
            public string pDescription;
            public UInt32 fPortType;
            public UInt32 Reserved;
        }

        /// <summary>
        /// Supplied to OpenPrinter; DesiredAccess holds the access mask requested for the returned
        /// handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public String pDatatype;
            public IntPtr pDevMode;
            public UInt32 DesiredAccess;
        }

        /// <summary>
        /// This structure is used by the Win32 function AddPrinter().
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct PRINTER_INFO_2
        {
            /// <summary>
            /// Field order mirrors the native level-2 printer record. Fields Installer leaves
            /// unset, such as pSepFile and Attributes, are sent as null and 0.
            /// </summary>
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public UInt32 Attributes;
            public UInt32 Priority;
            public UInt32 DefaultPriority;
            public UInt32 StartTime;
            public UInt32 UntilTime;
            public UInt32 Status;
            public UInt32 cJobs;
            public UInt32 AveragePPM;
        };
        #endregion

        # region protected Dll imports
        /// <summary>
        /// Structure associated with the EnumMonitors Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int EnumMonitors(
            string pName, int level,
            IntPtr pMonitors, int cdBuf,
            out int bytesNeeded, out int pcReturned);

        /// <summary>
        /// Structure associated with the AddMonitor Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int AddMonitor(
            string pName, int level,
            ref MONITOR_INFO_2 pMonitor);

        /// <summary>
        /// Structure associated with the DeleteMonitor Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int DeleteMonitor(
            string pName,
            string pEnvironment,
            string pMonitorName);

        /// <summary>
        /// Structure associated with the EnumPrinterDrivers Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int EnumPrinterDrivers(
            string pName, string pEnvironment,
            int level, IntPtr pDrivers, int cdBuf,
            out int bytesNeeded, out int pcReturned);

        /// <summary>
        /// Structure associated with the DeletePrinterDriver Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int DeletePrinterDriver(
            string pName, string pEnvironment, string pDriverName);

        /// <summary>
        /// Structure associated with the OpenPrinter Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        /// <summary>
        /// Structure associated with the DeletePrinter Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int DeletePrinter(IntPtr hPrinter);

        /// <summary>
        /// Structure associated with the ClosePrinter Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Structure associated with the EnumPorts Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int EnumPorts(string pName,
                                              int level,
                                              IntPtr pPorts,
                                              int cdBuf,
                                              out int bytesNeeded,
                                              out int pcReturned);

        /// <summary>
        /// Structure associated with the DeletePort Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int DeletePort(
            string pName,
            IntPtr hWnd,
            string portName);

        /// <summary>
        /// Structure associated with the AddPrinterDriver Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern int AddPrinterDriver(string pName, int level, ref DRIVER_INFO_3 pDriverInfo);

        /// <summary>
        /// Structure associated with the AddPrinter Win32 function
        /// in the Winspool.drv file
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        protected static extern IntPtr AddPrinter(string pName, Int32 level, ref PRINTER_INFO_2 pPrinter);
        #endregion

        #region protected Members
        /// <summary>
        /// Set once in the constructor and used by every install and uninstall step, so both
        /// derived classes address the same objects.
        /// </summary>
        protected string m_monitorName;
        protected string m_printerName;
        protected string m_driverName;
        protected string m_portName;
        #endregion

        #region protected methods
        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="basename">Nom de base de l'outil</param>
        public InstallerCommon(string basename)
        {
            // For basename "Foo": monitor "MFoo", printer "Foo", port "PFoo:" (note the trailing
            // colon) and driver "DriverFoo".
            m_monitorName = "M" + basename;
            m_printerName = basename;
            m_portName = "P" + basename + ":";
            m_driverName = "Driver" + basename;
        }

        /// <summary>
        /// Redémarre le service de spooler d'impression
        /// </summary>
        protected void RestartSpoolerService()
        {
            ServiceController serviceController = new ServiceController();
            serviceController.ServiceName = "Spooler";
            int nWaiting = 0;

            // arret du service
            try
            {
                // Stop throws when the service is already stopped or cannot be stopped. The
                // exception is swallowed and the wait loop below decides what happens next.
                serviceController.Stop();
            }
            catch (Exception) { }

            // Polls once a second for at most 40 seconds. Refresh is needed because
            // ServiceController caches Status until it is refreshed. A timeout is not an error,
            // and the method goes on to start the service.
            while (serviceController.Status != ServiceControllerStatus.Stopped && nWaiting < 40)
            {
                Thread.Sleep(1000);
                nWaiting++;
                serviceController.Refresh();
            }

            // démarrage du service
            Thread.Sleep(1000);
            try
            {
                // Start failures are swallowed as well, for example when the service is already
                // running.
                serviceController.Start();
            }
            catch (Exception) { }

            nWaiting = 0;
            // Waits at most 60 seconds for Running and returns even if the service never reaches
            // it, so later spooler calls meet any failure themselves.
            while (serviceController.Status != ServiceControllerStatus.Running && nWaiting < 60)
            {
                Thread.Sleep(1000);
                nWaiting++;
                serviceController.Refresh();
            }
        }

        /// <summary>
        /// S'assure que le spooler soit démarré
        /// </summary>
        protected void EnsureSpoolerServiceRunning()
        {
            ServiceController serviceController = new ServiceController();
            serviceController.ServiceName = "Spooler";

            // Nothing is done when the service already runs, so the usual path costs one status
            // query.
            if (serviceController.Status != ServiceControllerStatus.Running)
            {
                try
                {
                    serviceController.Start();
                }
                catch (Exception) { }

                int nWaiting = 0;
                // Waits up to 15 seconds in one-second steps, refreshing the cached status each
                // time. A service that never starts raises no exception here.
                while (serviceController.Status != ServiceControllerStatus.Running && nWaiting < 15)
                {
                    Thread.Sleep(1000);
                    nWaiting++;
                    serviceController.Refresh();
                }
            }
        }

        /// <summary>
        /// Vérifie si le moniteur d'impression est installé
        /// </summary>
        /// <returns></returns>
        protected bool IsPrintMonitorInstalled()
        {
            StringCollection availableMonitors = GetAvailableMonitors();
            foreach (string monitorName in availableMonitors)
            {
                // Case-insensitive comparison in the current culture, so "mfoo" matches "MFoo".
                if (string.Compare(m_monitorName, monitorName, true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Récupère la liste des moniteurs
        /// </summary>
        /// <returns></returns>
        protected StringCollection GetAvailableMonitors()
        {
            StringCollection monitors = new StringCollection();

            int cbNeeded;
            int countMonitors;

            // The first call passes a null buffer of size 0 only to learn the required byte count
            // in cbNeeded; its return value is ignored.
            EnumMonitors("",
                         PRINTER_LEVEL1,
                         System.IntPtr.Zero,
                         0, out cbNeeded, out countMonitors);

            // When no bytes are needed, nothing is allocated and an empty collection is returned.
            if (cbNeeded > 0)
            {
                IntPtr pMonitors = Marshal.AllocHGlobal(cbNeeded);
                // The second call fills the buffer. If it fails, the collection stays empty, but
                // the buffer is still freed below.
                if (EnumMonitors("",
                              PRINTER_LEVEL1,
                        pMonitors, cbNeeded, out cbNeeded, out countMonitors) > 0)
                {
                    MONITOR_INFO_1 monInfo = new MONITOR_INFO_1();
                    // The buffer begins with an array of countMonitors fixed-size records whose
                    // string pointers refer to text stored later in the same buffer. Entry i sits
                    // at base + i * increment; with 8-byte records, for example, the third entry
                    // starts 16 bytes in.
                    long offset = pMonitors.ToInt64();
                    int increment = Marshal.SizeOf(monInfo);
                    for (int i = 0; i < countMonitors; i++)
                    {
                        // PtrToStructure copies each name into a managed string, which is why the
                        // buffer can be freed afterwards without invalidating the collection.
                        monInfo = (MONITOR_INFO_1)Marshal.PtrToStructure(new System.IntPtr(offset + i * increment),
                                                      typeof(MONITOR_INFO_1));
                        monitors.Add(monInfo.pName);
                    }
                }
                Marshal.FreeHGlobal(pMonitors);
            }

            return monitors;
        }

        /// <summary>
        /// Vérifie si le driver d'impression est installé
        /// </summary>
        /// <returns></returns>
        protected bool IsPrintDriverInstalled()
        {
            StringCollection availablePrintDrivers = GetAvailablePrintDrivers();
            foreach (string driver in availablePrintDrivers)
            {
                // Unlike the monitor, port and printer checks, this comparison is exact and
                // case-sensitive.
                if (driver == m_driverName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Récupère la liste des drivers d'impression
        /// </summary>
        /// <returns></returns>
        protected StringCollection GetAvailablePrintDrivers()
        {
            int bytesNeeded;
            int countDrivers;
            DRIVER_INFO_1 driverInfo = new DRIVER_INFO_1();
            StringCollection printDrivers = new StringCollection();

            // Same size-query-then-fill pattern as GetAvailableMonitors, here with empty server
            // and environment strings.
            EnumPrinterDrivers("", "", PRINTER_LEVEL1,
                                       System.IntPtr.Zero, 0,
                                       out bytesNeeded, out countDrivers);

            if (bytesNeeded > 0)
            {
                System.IntPtr pDrivers = Marshal.AllocHGlobal(bytesNeeded);
                // The entry count written by this call drives the loop below.
                EnumPrinterDrivers("", "", PRINTER_LEVEL1,
                                  pDrivers, bytesNeeded, out bytesNeeded, out countDrivers);
                long offset = pDrivers.ToInt64();
                int increment = Marshal.SizeOf(driverInfo);
                for (int i = 0; i < countDrivers; i++)
                {
                    driverInfo = (DRIVER_INFO_1)Marshal.PtrToStructure(new System.IntPtr(offset + i * increment),
                                                                  typeof(DRIVER_INFO_1));
                    printDrivers.Add(driverInfo.pName);
                }
                // Freed only after every name has been copied out.
                Marshal.FreeHGlobal(pDrivers);
            }

            return printDrivers;
        }

        /// <summary>
        /// Vérifie si l'imprimante est installée
        /// </summary>
        /// <param name="Printername">Nom de l'imprimante à rechercher</param>
        /// <returns></returns>
        protected bool IsPrinterInstalled(string Printername)
        {
            // Uses the System.Drawing list of installed printers instead of a winspool
            // enumeration, comparing case-insensitively in the current culture.
            foreach (String printerName in PrinterSettings.InstalledPrinters)
            {
                if (String.Equals(Printername, printerName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Vérifie si le port de l'imprimante est installé
        /// </summary>
        /// <returns></returns>
        protected bool IsPrinterPortInstalled()
        {
            StringCollection availablePorts = GetAvailablePorts();
            foreach (string port in availablePorts)
            {
                // Case-insensitive, so a port that differs only in letter case counts as installed
                // and InstallPort will not create another.
                if (String.Equals(m_portName, port, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Récupère la liste des ports installés
        /// </summary>
        /// <returns></returns>
        protected StringCollection GetAvailablePorts()
        {
            StringCollection ports = new StringCollection();

            int cbNeeded;
            int countPorts;
            PORT_INFO_2 portInfo = new PORT_INFO_2();

            // Level 2 asks for PORT_INFO_2 entries, using the same size-query-then-fill sequence
            // as the monitor enumeration.
            EnumPorts("",
                      PRINTER_LEVEL2,
                      System.IntPtr.Zero,
                      0, out cbNeeded, out countPorts);

            if (cbNeeded > 0)
            {
                IntPtr pPorts = Marshal.AllocHGlobal(cbNeeded);
                // Base address and stride are taken before the fill call. The buffer does not
                // move, so the values remain valid for the loop.
                long offset = pPorts.ToInt64();
                int increment = Marshal.SizeOf(portInfo);
                if (EnumPorts("",
                              PRINTER_LEVEL2,
                        pPorts, cbNeeded, out cbNeeded, out countPorts) > 0)
                {
                    // Only the port name of each entry is kept, for example "PFoo:" for basename
                    // Foo.
                    for (int i = 0; i < countPorts; i++)
                    {
                        portInfo = (PORT_INFO_2)Marshal.PtrToStructure(new System.IntPtr(offset + i * increment),
                                                      typeof(PORT_INFO_2));
                        ports.Add(portInfo.pPortName);
                    }
                }
                Marshal.FreeHGlobal(pPorts);
            }

            return ports;
        }

        /// <summary>
        /// Retourne l'architecture CPU
        /// </summary>
        /// <returns>Architecture (32 ou 64 bits)</returns>
        public string GetWindowsArchitecture()
        {
            // Environment.SystemDirectory is the System32 folder, so this tests for a sibling
            // SysWOW64 folder. It returns the string "64" or "32", which Installer compares with
            // Equals.
            if (Directory.Exists(Path.Combine(Environment.SystemDirectory, @"..\SysWOW64")))
                return "64";
            else
                return "32";
        }
        #endregion
    }
}
