/*
 * Shared helpers for the tests: the repository root, found by walking up to build.sh, fresh
 * temporary folders, runs of external programs with redirected streams, install folders made by
 * the make-install script, and polling until a condition holds. The assembly attribute turns off
 * parallel runs, since tests change static state such as MainProgram's instance and
 * modOptions.Options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Temporary folders, the built programs and install folders made by stubs/make-install.sh.
    /// </summary>
    static class Helpers
    {
        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static string Out { get { return Path.Combine(Root, "out"); } }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder at a time; trimming the trailing slash makes GetDirectoryName
            // return the parent instead of the same folder. With no build.sh above, the climb ends
            // in an exception instead of looping.
            while (!File.Exists(Path.Combine(dir, "build.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Lazy builds the folder at its first use, and the tests that use it then share it.
        /// </summary>
        static readonly Lazy<string> s_sharedInstall = new Lazy<string>(() => MakeInstall("[customer]\nAppName=Demo\n"));

        /// <summary>
        /// One install folder for the in-process tests; it holds gsdll64.dll and the 7-Zip link.
        /// </summary>
        public static string SharedInstall { get { return s_sharedInstall.Value; } }

        public static string TempDir()
        {
            // Each call makes a new folder under g2p-tests; the folders are not deleted here.
            string dir = Path.Combine(Path.GetTempPath(), "g2p-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs a program to its end; returns its exit code, its output in output.
        /// </summary>
        public static int Run(string file, string args, string home, byte[] stdin, out string output, int timeoutMs = 60000)
        {
            Process p = Start(file, args, home, stdin != null);
            if (stdin != null)
            {
                // The input is written whole and then closed, so the child sees the end of its
                // input.
                p.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                p.StandardInput.Close();
            }
            // Standard output is read to its end before waiting, so the child cannot block on a
            // full pipe.
            string o = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(timeoutMs), file + " did not end");
            // Standard error is appended after standard output, not interleaved with it.
            output = o + p.StandardError.ReadToEnd();
            return p.ExitCode;
        }

        public static Process Start(string file, string args, string home, bool redirectInput = false)
        {
            ProcessStartInfo si = new ProcessStartInfo(file, args);
            si.UseShellExecute = false;
            si.RedirectStandardInput = redirectInput;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            if (home != null)
                si.EnvironmentVariables["HOME"] = home;
            return Process.Start(si);
        }

        /// <summary>
        /// Makes an install folder (stubs/make-install.sh) with the given install.ini and, when
        /// given, plain transfer settings.
        /// </summary>
        public static string MakeInstall(string installIni, string transferIni = null)
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "install.ini"), installIni);
            // The script gets the install folder, the application name Demo and, when given, the
            // transfer.ini path.
            string args = "\"" + Path.Combine(Root, "stubs", "make-install.sh") + "\" \"" + dir + "\" Demo";
            if (transferIni != null)
            {
                string file = Path.Combine(TempDir(), "transfer.ini");
                File.WriteAllText(file, transferIni);
                args += " \"" + file + "\"";
            }
            string output;
            // A failing script fails the test and shows its output.
            Assert.True(Run("bash", args, null, null, out output) == 0, output);
            return dir;
        }

        /// <summary>
        /// Waits until the condition holds; false after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 60000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    // A condition that throws counts as not yet true.
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                }
                // Polls every 250 ms until the timeout.
                Thread.Sleep(250);
            }
            return false;
        }
    }
}
