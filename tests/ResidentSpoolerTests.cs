/*
 * These tests run the resident spooler through the Resident helper and check what it does on
 * start: how it treats files already in the output folder, when it quits, and how it finds a
 * configuration folder through a URL. The third test serves a small text file over local HTTP with
 * Python's http.server. It then checks that the program's log appears under the application name
 * taken from that remote configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using Xunit;

namespace Tests
{
    public class ResidentSpoolerTests
    {
        [Fact]
        public void StartUpLogsAndCleansTheOutputFolder()
        {
            using (Resident r = Resident.ResidentMode())
            {
                r.Dispose();
                // This file is given a write time four days back, so start-up is expected to
                // delete it.
                string old = Path.Combine(r.Output, "old.lgd");
                File.WriteAllText(old, "x");
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
                // Doc2PostLim.lst is just as old but must survive start-up with its content "7"
                // unchanged.
                File.WriteAllText(Path.Combine(r.Output, "Doc2PostLim.lst"), "7");
                File.SetLastWriteTime(Path.Combine(r.Output, "Doc2PostLim.lst"), DateTime.Now.AddDays(-4));

                r.Start();

                Assert.True(Directory.Exists(r.Watched));
                Assert.False(File.Exists(old));
                Assert.Equal("7", File.ReadAllText(Path.Combine(r.Output, "Doc2PostLim.lst")));
                // The process is still running after start-up.
                Assert.False(r.Process.HasExited);
            }
        }

        [Fact]
        public void MonitorProcessNamingNoRunningProcessMakesItQuit()
        {
            // MonitorProcess names no running program, so the process is expected to end by itself
            // within 30 seconds.
            using (Resident r = new Resident("[customer]\nAppName=Demo\nMonitorProcess=no-such-program\n"))
            {
                Assert.True(r.Process.WaitForExit(30000));
            }
        }

        [Fact]
        public void ExternalConfigDirectoryUrlNamesTheConfigurationFolder()
        {
            string config = Helpers.TempDir();
            string served = Helpers.TempDir();
            // The first line of config.txt is the path of the configuration folder; the second
            // line is there to show that only the first is used.
            File.WriteAllText(Path.Combine(served, "config.txt"), config + "\nignored\n");
            using (Resident r = new Resident("[customer]\nAppName=Demo\n", null, false))
            {
                File.Copy(Path.Combine(r.Install, "ini_resident.cry"), Path.Combine(config, "ini_resident.cry"));
                File.WriteAllText(Path.Combine(config, "install.ini"), "[customer]\nAppName=Remote\n");
                int port = NetUploadTests.FreePort();
                Process server = NetUploadTests.Server("/usr/bin/python3", "-m http.server --bind 127.0.0.1 --directory " + served + " " + port, port);
                try
                {
                    // The setting is appended to install.ini before Launch, so the program reads
                    // it at start.
                    File.AppendAllText(Path.Combine(r.Install, "install.ini"), "ExternalConfigDirectory=http://127.0.0.1:" + port + "/config.txt\n");
                    r.Launch();

                    // "Remote" is the AppName in the fetched folder's install.ini, not the local
                    // "Demo".
                    string remote = Path.Combine(r.Home, "AppData", "Temp", "Remote", "working", "error.log");
                    Assert.True(Helpers.WaitFor(() => File.ReadAllText(remote).Contains("Program started"), 30000));
                }
                finally
                {
                    NetUploadTests.Stop(server);
                }
            }
        }
    }
}
