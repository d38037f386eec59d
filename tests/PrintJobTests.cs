/*
 * End-to-end tests of the spooler programs run under mono through the Resident helper. Jobs are
 * written into the watched folder, or piped into MiniSpooler for the driver mode, and the tests
 * read back what lands in the output, archive and transfer folders. Packages are unpacked with 7za
 * and checked through the job XML inside them and the gpg-encrypted PDF. Expected message boxes
 * are answered by Dialogs.Answer tasks started before the action that opens them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace Tests
{
    public class PrintJobTests
    {
        static XmlElement JobXml(string folder)
        {
            XmlDocument doc = new XmlDocument();
            // Single throws unless the folder holds exactly one XML file.
            doc.Load(Directory.GetFiles(folder, "*.xml").Single());
            return doc.DocumentElement;
        }

        [Fact]
        public void DriverModeArchivesAndHandsTheJobToTheDriver()
        {
            string archive = Helpers.TempDir();
            using (Resident r = new Resident("[customer]\nAppName=Demo\n[transfert]\nArchiveDirectory=" + archive + "\n"))
            {
                string job = Resident.Job("Note", Resident.Line(72, 700, "Bonjour"));
                string output;
                // The PostScript job is fed to MiniSpooler as its input, as a print driver would
                // hand it over.
                Helpers.Run("mono", "\"" + Path.Combine(r.Install, "MiniSpooler.exe") + "\" -PATHINSTALL\"" + r.Install + "\"", r.Home, Encoding.ASCII.GetBytes(job), out output);

                // The PDF is read until it contains %%EOF, so the checks below run on a finished
                // file.
                Assert.True(Helpers.WaitFor(() => File.ReadAllText(Directory.GetFiles(r.Output, "outfile_*.pdf").Single()).Contains("%%EOF")), "no PDF from the driver");
                Assert.Equal(job, File.ReadAllText(Directory.GetFiles(archive, "outfile_*.tm").Single()));
                Assert.StartsWith("%PDF", File.ReadAllText(Directory.GetFiles(r.Output, "outfile_*.pdf").Single()));
                Assert.Empty(Directory.GetFiles(r.Watched));
                Assert.Equal(job, File.ReadAllText(Directory.GetFiles(r.Output, "outfile_*.tm").Single()));
            }
        }

        [Fact]
        public void ResidentModePacksXmlAndEncryptedPdfAndUploads()
        {
            using (Resident r = Resident.ResidentMode())
            {
                r.Drop("first.tm", Resident.Job("Facture 12", Resident.Line(72, 700, "Page une"), Resident.Line(72, 700, "Page deux")));
                // The first package is collected before the second job is dropped, so first[0] is
                // known to belong to job one.
                string[] first = r.Packages(1);
                r.Drop("second.tm", Resident.Job("Avoir", Resident.Line(72, 700, "Avoir")));
                string[] both = r.Packages(2);

                string dir = Resident.Unpack(first[0]);
                XmlElement job = JobXml(dir);
                Assert.Equal("1", job.GetAttribute("JobMsn"));
                XmlElement document = (XmlElement)job.SelectSingleNode("document");
                Assert.Equal("Facture 12", document.GetAttribute("DocName"));
                // DocName comes from the job's %%Title line, and NbPages from its two showpage
                // pages.
                Assert.Equal("2", document.GetAttribute("NbPages"));
                string output;
                string pdf = Path.Combine(dir, "doc.pdf");
                // gpg uses the install folder as its home, which holds the key for the .cry file,
                // and --batch keeps it from prompting.
                Assert.Equal(0, Helpers.Run("gpg", "--homedir \"" + r.Install + "\" --batch -o \"" + pdf + "\" -d \"" + Directory.GetFiles(dir, "*.cry").Single() + "\"", null, null, out output));
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));

                string second = both.Single(p => p != first[0]);
                // JobMsn counts the jobs, so the second package carries 2.
                Assert.Equal("2", JobXml(Resident.Unpack(second)).GetAttribute("JobMsn"));
            }
        }

        [Fact]
        public void AJobThatIsNotPostScriptIsCancelledAndTheNextGoesThrough()
        {
            using (Resident r = Resident.ResidentMode())
            {
                // Both typists run before the drop, since the conversion error and then the cancel
                // notice appear while the spooler handles the broken job.
                var conversion = Dialogs.Answer("Erreur", "Return");
                var cancel = Dialogs.Answer("Demo : Annulation", "Return");
                r.Drop("broken.tm", "this is no PostScript\n");
                Assert.True(conversion.Result);
                Assert.True(cancel.Result);

                r.Drop("good.tm", Resident.Job("Suite", Resident.Line(72, 700, "Suite")));

                // Exactly one package is expected here, so the broken job left none.
                Assert.Equal("Suite", ((XmlElement)JobXml(Resident.Unpack(r.Packages(1).Single())).SelectSingleNode("document")).GetAttribute("DocName"));
            }
        }

        [Fact]
        public void TheEndOfTheTransfersIsNotified()
        {
            string root = Helpers.TempDir();
            int port = NetUploadTests.FreePort();
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            var server = NetUploadTests.FtpsServer(root, port, out certificate);
            // The login and password are in the settings, so no credential dialog appears; an
            // empty FTPDESTPATH sends into the FTP user's home, the root folder.
            string ftp = "[GENERAL]\nMODE=FTP\n[FTP]\nFTPADR=127.0.0.1:" + port + "\nFTPLOGIN=user\nFTPMDP=secret\nFTPDESTPATH=\n";
            try
            {
                using (Resident r = new Resident("[customer]\nAppName=Demo\nProgressWindow=1\n[plugins]\nDriverLight=1\n", ftp, false))
                {
                    // The program's user trusts the server's certificate.
                    string output;
                    // The resident is built without starting, so the certificate is trusted for
                    // the user under r.Home before the program's first connection.
                    Assert.True(Helpers.Run("cert-sync", "--user " + root + "/cert.pem", r.Home, null, out output) == 0, output);
                    r.Start();
                    // ProgressWindow=1 makes the program show this notice once the transfer queue
                    // has run empty.
                    var done = Dialogs.Answer("Transferts terminés", "Return");
                    r.Drop("job.tm", Resident.Job("Lettre", Resident.Line(72, 700, "Lettre")));

                    Assert.True(done.Result);
                    Assert.Single(Directory.GetFiles(root, "*.lgd"));
                }
            }
            finally
            {
                NetUploadTests.Stop(server);
            }
        }
    }
}
