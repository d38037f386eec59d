/*
 * Runs the real ResidentSpooler under mono for the tests, with its own install folder and a fresh
 * home folder. Start launches it and waits for "Program started" in error.log; Drop then places
 * jobs in the watched folder, and Packages waits for the .lgd packages in the install folder's
 * transferts. Job and Line build the PostScript text the tests feed in. Dispose kills the process
 * and the gpg agent started for the install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One run of the real ResidentSpooler from an install folder, with HOME set to a temporary
    /// folder; stopped on Dispose.
    /// </summary>
    sealed class Resident : IDisposable
    {
        /// <summary>
        /// The install folder built by Helpers.MakeInstall from the install and transfer settings;
        /// it holds the programs and serves as gpg's home.
        /// </summary>
        public readonly string Install;
        public readonly string Home = Helpers.TempDir();
        /// <summary>
        /// Stays null until Launch.
        /// </summary>
        public Process Process;

        /// <summary>
        /// Format arguments: {0} Reprises, {1} MADoutputfilepath, {2} DriverLight.
        /// </summary>
        public const string Ini = "[customer]\nAppName=Demo\nNotifyUploadQueueEmpty=0\nReprises={0}\n[transfert]\nMADoutputfilepath={1}\n[plugins]\nDriverLight={2}\n";

        public Resident(string installIni, string transferIni = null, bool start = true)
        {
            Install = Helpers.MakeInstall(installIni, transferIni);
            if (start)
                Start();
        }

        public static Resident ResidentMode(bool reprises = false)
        {
            string target = Helpers.TempDir();
            return new Resident(string.Format(Ini, reprises ? 1 : 0, target, 1));
        }

        /// <summary>
        /// The watched folder lies under Home and ends in Demo, the AppName every settings text
        /// here uses.
        /// </summary>
        public string Watched { get { return Path.Combine(Home, "AppData", "Temp", "Demo"); } }
        public string Output { get { return Path.Combine(Watched, "working"); } }
        public string Transferts { get { return Path.Combine(Install, "transferts"); } }

        /// <summary>
        /// Starts the program without waiting for it.
        /// </summary>
        public void Launch()
        {
            Process = Helpers.Start("mono", "\"" + Path.Combine(Install, "ResidentSpooler.exe") + "\" -PATHINSTALL\"" + Install + "\"", Home);
        }

        public void Start()
        {
            Launch();
            // Waits up to 30 s for the start line, then 1.5 s more before the tests drop jobs.
            Assert.True(Helpers.WaitFor(() => File.ReadAllText(Path.Combine(Output, "error.log")).Contains("Program started"), 30000), "no start");
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Drops a job into the watched folder, as MiniSpooler does.
        /// </summary>
        public void Drop(string name, string content)
        {
            // The job is written under Home first and then moved, so the watched folder gets a
            // complete file in one step.
            string tmp = Path.Combine(Home, name);
            File.WriteAllText(tmp, content);
            File.Move(tmp, Path.Combine(Watched, name));
        }

        public static string Job(string title, params string[] pages)
        {
            // An A4 page (595 by 842 points); %%Title is the document name that ends up in the
            // package XML.
            string ps = "%!PS-Adobe-3.0\n%%Title: (" + title + ")\n%%BoundingBox: 0 0 595 842\n%%EndComments\n";
            foreach (string page in pages)
                ps += "/Helvetica findfont 12 scalefont setfont\n" + page + "showpage\n";
            return ps;
        }

        public static string Line(double x, double y, string text)
        {
            return x + " " + y + " moveto (" + text + ") show\n";
        }

        public string[] Packages(int count, int timeoutMs = 90000)
        {
            // Waits until at least count packages exist and then 500 ms more; all packages are
            // returned sorted by path, which may be more than count.
            Assert.True(Helpers.WaitFor(() => Directory.GetFiles(Transferts, "*.lgd").Length >= count, timeoutMs), "no package in " + Transferts);
            Thread.Sleep(500);
            string[] files = Directory.GetFiles(Transferts, "*.lgd");
            Array.Sort(files);
            return files;
        }

        /// <summary>
        /// Extracts a package with the code's password into a new folder.
        /// </summary>
        public static string Unpack(string package)
        {
            string dir = Helpers.TempDir();
            string output;
            Assert.Equal(0, Helpers.Run("7za", "x -y -pARCHIVE_PASSWORD_PLACEHOLDER -o\"" + dir + "\" \"" + package + "\"", null, null, out output));
            return dir;
        }

        public void Dispose()
        {
            try
            {
                // HasExited is checked so a process already ended by an earlier Dispose or a crash
                // is not killed again.
                if (Process != null && !Process.HasExited)
                {
                    Process.Kill();
                    Process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            string output;
            // The agent started by gpg for this homedir is stopped too, so it does not outlive the
            // run.
            Helpers.Run("gpgconf", "--homedir \"" + Install + "\" --kill gpg-agent", null, null, out output);
        }
    }
}
