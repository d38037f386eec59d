using System;
using System.IO;

namespace Installerv2
{
    /*
     * Class Installer
     * Organise and manage Installation / Uninstallation of printer
     * Argument for installer :
     * --path : where executable are stored
     * --uninstall : uninstall the printer
     */
    class Program
    {
        #region Exceptions
        /// <summary>
        /// Parse errors print only the message and set exit code -1.
        /// </summary>
        private class InvalidArgumentsException : Exception
        {
            public InvalidArgumentsException(string message)
                : base(message)
            {
            }
        }
        #endregion

        #region protected members
        /// <summary>
        /// Install path
        /// </summary>
        protected string m_pathInstall;
        /// <summary>
        /// Uninstall
        /// </summary>
        protected bool m_uninstall;
        /// <summary>
        /// Application name
        /// </summary>
        protected string m_appName;
        #endregion

        #region private members
        private bool m_runAsUser;
        #endregion
        /// <summary>
        /// Any other exception prints its stack trace and sets exit code -1. Failures inside
        /// Install or Uninstall are caught in Start, which prints them and sets the same code.
        /// </summary>
        static void Main(string[] args)
        {
            Program prog = new Program();
            try
            {
                prog.ParseArguments(args);
                prog.Start();
            }
            catch (InvalidArgumentsException e)
            {
                Console.Out.WriteLine(e.Message);
                Environment.ExitCode = -1;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
                Environment.ExitCode = -1;
            }
        }
        /// <summary>
        /// Parsing of parameters
        /// </summary>
        /// <param name="args">Parameters</param>
        protected void ParseArguments(string[] args)
        {
            m_uninstall = false;
            // Default: the port command runs as the user unless --norunasuser is given.
            m_runAsUser = true;

            if (args.Length > 0)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].StartsWith("--"))
                    {
                        string arg = args[i].Substring(2);
                        if (arg == "path")
                        {
                            // The path must name an existing directory, otherwise parsing stops
                            // with an error.
                            if (i + 1 < args.Length && Directory.Exists(args[i + 1]))
                            {
                                m_pathInstall = args[i + 1];
                                i++;
                            }
                            else
                            {
                                throw new InvalidArgumentsException("Chemin incorrect");
                            }
                        }
                        else
                            if (arg == "uninstall")
                            {
                                m_uninstall = true;
                            }
                            else
                                if (arg == "name" && args.Length > i + 1)
                                {
                                    m_appName = args[i + 1];
                                    i++;
                                }
                                else
                                    if (arg == "norunasuser")
                                    {
                                        m_runAsUser = false;
                                    }
                    }
                }
            }
        }
        /// <summary>
        /// Start Installer : install or uninstall
        /// </summary>
        protected void Start()
        {
            // Intentionally empty: configuration is read from nothing here.
            ReadConfiguration();

            if (m_uninstall)
            {
                Uninstaller uninstaller = new Uninstaller(m_appName);
                try
                {
                    uninstaller.Uninstall();
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e.Message);
                    Environment.ExitCode = -1;
                }
            }
            else
            {
                Installer installer = new Installer(m_appName, m_pathInstall, m_runAsUser);
                try
                {
                    installer.Install();
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e.Message);
                    Console.Out.WriteLine(e.StackTrace);
                    Environment.ExitCode = -1;
                }
            }
        }
        protected void ReadConfiguration()
        {
        }
    }
}
