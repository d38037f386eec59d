/*
 * Runs MiniSpooler.exe and Installerv2.exe under mono as separate processes and checks their
 * effects on disk and in their output. Spool writes install.ini into a temporary folder, sends the
 * job on standard input with HOME set to that folder, and either passes the folder with the
 * -PATHINSTALL switch or runs a copy of the program placed there. The spooler tests then look for
 * the single outfile_*.tm it wrote, a second copy in double-run mode, byte-for-byte copies in
 * binary mode, and log lines for refused jobs. The installer tests check the refusal of a bad path
 * and which step ran.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class MiniSpoolerTests
    {
        /// <summary>
        /// The %%For line gives the user name, alice, that replaces %username%.
        /// </summary>
        static readonly byte[] Job = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\n%%For: alice\n%%Title: (Lettre)\nshowpage\n");

        /// <summary>
        /// Returns the exit code.
        /// </summary>
        static int Spool(string installDir, string installIni, byte[] job, string home, bool withSwitch = true)
        {
            File.WriteAllText(Path.Combine(installDir, "install.ini"), installIni);
            // Without the switch the program must sit in the install folder, so a copy there is
            // run.
            string exe = withSwitch ? Path.Combine(Helpers.Out, "MiniSpooler.exe") : Path.Combine(installDir, "MiniSpooler.exe");
            string output;
            // The folder follows the switch directly, in quotes, with no space between them.
            return Helpers.Run("mono", "\"" + exe + "\"" + (withSwitch ? " -PATHINSTALL\"" + installDir + "\"" : ""), home, job, out output);
        }

        static string SingleJobFile(string folder)
        {
            // A job writes exactly one file named outfile_*.tm.
            string[] files = Directory.GetFiles(folder, "outfile_*.tm");
            Assert.Single(files);
            return files[0];
        }

        [Fact]
        public void TextModeWritesTheJobIntoTheUsersFolder()
        {
            string dir = Helpers.TempDir();
            Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "/out/%username%\n", Job, dir);

            // In text mode this job is written unchanged into the folder named after its user.
            Assert.Equal(Job, File.ReadAllBytes(SingleJobFile(Path.Combine(dir, "out", "alice"))));
        }

        [Fact]
        public void DoubleRunWritesASecondCopy()
        {
            string dir = Helpers.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "a"));
            Directory.CreateDirectory(Path.Combine(dir, "b"));
            // DoubleRun writes the same job a second time, into DoubleRunOutputPath.
            Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "/a\nDoubleRun=1\nDoubleRunOutputPath=" + dir + "/b\n", Job, dir);

            Assert.Equal(Job, File.ReadAllBytes(SingleJobFile(Path.Combine(dir, "a"))));
            Assert.Equal(Job, File.ReadAllBytes(SingleJobFile(Path.Combine(dir, "b"))));
        }

        [Fact]
        public void AMissingDoubleRunFolderFailsTheJobWithoutLeavingAFileAndIsLogged()
        {
            // Both text and binary mode must behave the same.
            foreach (string binary in new[] { "0", "1" })
            {
                string dir = Helpers.TempDir();
                Directory.CreateDirectory(Path.Combine(dir, "a"));
                int code = Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "/a\nBinary=" + binary + "\nDoubleRun=1\nDoubleRunOutputPath=" + dir + "/missing\n", Job, dir);

                Assert.NotEqual(0, code);
                Assert.Empty(Directory.GetFiles(Path.Combine(dir, "a"), "outfile_*"));
                // With no LogFilePath, the log goes to logs/spooler.log under CreationPath.
                Assert.Contains("Win32Exception", File.ReadAllText(Path.Combine(dir, "a", "logs", "spooler.log")));
            }
        }

        [Fact]
        public void BinaryModeCopiesBytesAsTheyAre()
        {
            string dir = Helpers.TempDir();
            // Since 7 shares no factor with 256, the 20000 bytes take every value from 0 to 255,
            // line ends and zero included.
            byte[] job = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7)).ToArray();
            Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "\nBinary=1\n", job, dir);

            Assert.Equal(job, File.ReadAllBytes(SingleJobFile(dir)));
        }

        [Fact]
        public void UserNameWithAPathSeparatorIsRefusedAndLogged()
        {
            string dir = Helpers.TempDir();
            // "../evil" holds a path separator; read as a folder, out/../evil would point outside
            // the out folder.
            byte[] job = Encoding.ASCII.GetBytes("%!PS\n%%For: ../evil\nshowpage\n");
            int code = Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "/out/%username%\nLogFilePath=" + dir + "/spool.log\n", job, dir);

            Assert.NotEqual(0, code);
            Assert.Contains("invalid user name", File.ReadAllText(Path.Combine(dir, "spool.log")));
            // out/../evil would be dir/evil, so that folder must not exist.
            Assert.False(Directory.Exists(Path.Combine(dir, "evil")));
        }

        [Fact]
        public void WithoutSwitchTheProgramFolderInstallIniIsUsedForTheLog()
        {
            string dir = Helpers.TempDir();
            // Copies every built file so that the program runs from the install folder and finds
            // install.ini beside it.
            foreach (string file in Directory.GetFiles(Helpers.Out))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            byte[] job = Encoding.ASCII.GetBytes("%!PS\n%%For: a/b\nshowpage\n");
            Spool(dir, "[customer]\nAppName=Demo\nCreationPath=" + dir + "/%username%\nLogFilePath=" + dir + "/port.log\n", job, dir, false);

            // The log is written to the LogFilePath of the install.ini in the program's folder.
            Assert.Contains("invalid user name", File.ReadAllText(Path.Combine(dir, "port.log")));
        }

        [Fact]
        public void WithoutCreationPathTheJobGoesToThePerUserTemporaryFolder()
        {
            string dir = Helpers.TempDir();
            // With no CreationPath the job goes under HOME, in AppData/Temp and a folder named
            // after AppName.
            Spool(dir, "[customer]\nAppName=Demo\n", Job, dir);

            Assert.Equal(Job, File.ReadAllBytes(SingleJobFile(Path.Combine(dir, "AppData", "Temp", "Demo"))));
        }

        [Fact]
        public void InstallerRefusesAPathThatIsNoFolder()
        {
            string output;
            int code = Helpers.Run("mono", "\"" + Path.Combine(Helpers.Out, "Installerv2.exe") + "\" --path /no/such/folder --name Demo", null, null, out output);

            Assert.NotEqual(0, code);
            // The installer's refusal message is in French.
            Assert.Contains("Chemin incorrect", output);
        }

        /// <summary>
        /// Mono has no print spooler, so each step fails at its first Windows call, with a
        /// failure exit code; the stack trace shows which step ran.
        /// </summary>
        [Fact]
        public void InstallerRunsTheAskedStepAndReportsItsFailure()
        {
            string output;
            string installer = "\"" + Path.Combine(Helpers.Out, "Installerv2.exe") + "\"";

            // The install step's failure trace names Installer.Install.
            Assert.NotEqual(0, Helpers.Run("mono", installer + " --path " + Helpers.TempDir() + " --name Demo", null, null, out output));
            Assert.Contains("Installer.Install", output);

            Assert.NotEqual(0, Helpers.Run("mono", installer + " --uninstall", null, null, out output));
            // Uninstall runs another step, so that frame is absent.
            Assert.DoesNotContain("Installer.Install", output);
        }
    }
}
