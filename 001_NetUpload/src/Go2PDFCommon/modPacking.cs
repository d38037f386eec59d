/*
 * Runs a command-line archiver from the install directory to pack the given files into one
 * archive, and returns the archive's path. The archive goes next to the first file and takes that
 * file's name with the ".lgd" extension: for C:\out\doc.pdf and C:\out\doc.xml it is
 * C:\out\doc.lgd. The call blocks until the process exits.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;


namespace Go2PDFCommon
{
    public class modPacking
    {
        string m_pathInstall;

        public modPacking(string pathInstall)
        {
            m_pathInstall = pathInstall;
        }

        public string Pack(params string[] files)
        {
            if (files == null)
                throw new ArgumentException("files must not be null");
            if (files.Length == 0)
                throw new ArgumentException("files must not be empty");

            string dir = Path.GetDirectoryName(files[0]);
            string zipName = Path.GetFileNameWithoutExtension(files[0]);

            string tmp = Path.Combine(dir, zipName + ".lgd");
            ProcessStartInfo processInfo = new ProcessStartInfo();
            StringBuilder args = new StringBuilder();
            args.Append("a -pARCHIVE_PASSWORD_PLACEHOLDER ");
            args.Append("\"");
            args.Append(tmp);
            args.Append("\"");

            // Each path is wrapped in double quotes, so a path containing spaces stays a single
            // argument.
            foreach (string f in files)
            {
                args.Append(" \"");
                args.Append(f);
                args.Append("\"");
            }

            processInfo.Arguments = args.ToString();
            // The executable name is modDoc2Post.AppName followed by "_7za.exe", inside the
            // install directory.
            processInfo.FileName = Path.Combine(m_pathInstall, modDoc2Post.AppName + "_7za.exe");
            // The archiver starts directly, without the shell, and runs with no window.
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;
            processInfo.LoadUserProfile = false;
            
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(processInfo))
            {
                p.WaitForExit();
                // Any exit code but 0 (1 is a warning, such as a locked file left out) means the
                // archive is missing or incomplete.
                if (p.ExitCode != 0)
                    throw new ApplicationException("Packing failed with exit code " + p.ExitCode);
            }

            return tmp;
        }
    }
}
