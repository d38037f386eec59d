using System;
using System.IO;

namespace Go2PDFCommon
{
    /// <summary>
    /// Application-wide names, and the job numbers of an output folder.
    /// </summary>
    public static class modDoc2Post
    {
        /// <summary>
        /// Set by the programs from install.ini.
        /// </summary>
        public static string AppName;

        public static string Uninstall_GUID;

        public static string ComputerName
        {
            get { return Environment.MachineName; }
        }

        public static string ServeurName
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// Returns the next job number of the folder (1, 2, 3...), kept in Doc2PostLim.lst there.
        /// </summary>
        public static string Findfilemsn(string folder)
        {
            string counterFile = Path.Combine(folder, "Doc2PostLim.lst");
            lock (typeof(modDoc2Post))
            {
                int last = 0;
                if (File.Exists(counterFile))
                    int.TryParse(File.ReadAllText(counterFile).Trim(), out last);
                last++;
                File.WriteAllText(counterFile, last.ToString());
                return last.ToString();
            }
        }
    }
}
