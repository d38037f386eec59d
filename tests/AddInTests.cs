/*
 * Runs the resident program with one add-in DLL copied into its plugins folder and drops print
 * jobs into it. A mode word written to plugins/mode.txt selects how the test add-in behaves, and
 * Mode rewrites it between drops, so each job in one run can meet a different behaviour. The
 * checks read the packages, XML, PDFs and dialogs that result.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    public class AddInTests
    {
        static Resident WithAddIn(string dll, string mode, string transferIni = null)
        {
            // The add-in is enabled under its file name without extension: TestPlugins.dll gives
            // the key TestPlugins=1.
            Resident r = new Resident("[customer]\nAppName=Demo\nNotifyUploadQueueEmpty=0\n[plugins]\nDriverLight=1\n" + Path.GetFileNameWithoutExtension(dll) + "=1\n", transferIni, false);
            File.Copy(dll, Path.Combine(r.Install, "plugins", Path.GetFileName(dll)));
            File.WriteAllText(Path.Combine(r.Install, "plugins", "mode.txt"), mode);
            return r;
        }

        static string ModePlugin { get { return Path.Combine(Helpers.Out, "tests", "plugins", "TestPlugins.dll"); } }

        static void Mode(Resident r, string mode)
        {
            File.WriteAllText(Path.Combine(r.Install, "plugins", "mode.txt"), mode);
        }

        [Fact]
        public void TheExampleAddInStampsTheUploadedPdf()
        {
            using (Resident r = WithAddIn(Path.Combine(Helpers.Out, "examples", "StampPlugin.dll"), ""))
            {
                r.Start();
                r.Drop("job.tm", Resident.Job("Exemple", Resident.Line(72, 700, "Texte")));

                string dir = Resident.Unpack(r.Packages(1).Single());
                string pdf = Path.Combine(dir, "doc.pdf");
                string output;
                // The .cry file is decrypted with gpg, using the install folder as its home
                // directory, into doc.pdf; exit code 0 is required before the stamp text is looked
                // for in the PDF.
                Assert.Equal(0, Helpers.Run("gpg", "--homedir \"" + r.Install + "\" --batch -o \"" + pdf + "\" -d \"" + Directory.GetFiles(dir, "*.cry").Single() + "\"", null, null, out output));
                Assert.Contains("COPIE CONFORME", PdfManipulateurTests.Text(pdf));
            }
        }

        [Fact]
        public void PluginInitializationExceptionStopsTheStart()
        {
            using (Resident r = WithAddIn(ModePlugin, "Init"))
            {
                // The answer is registered before Launch so that the error dialog shown while the
                // program starts is closed with Return; message.Result then asserts that the
                // dialog appeared.
                var message = Dialogs.Answer("Demo : Erreur", "Return");
                r.Launch();

                Assert.True(message.Result);
                Assert.True(r.Process.WaitForExit(20000));
                // The program must exit within 20 seconds and leave no error.log in the output
                // folder.
                Assert.False(File.Exists(Path.Combine(r.Output, "error.log")));
            }
        }

        [Fact]
        public void TransferModesAndProcessingExceptions()
        {
            using (Resident r = WithAddIn(ModePlugin, "ByResidentWithoutXml"))
            {
                r.Start();
                r.Drop("sans-xml.tm", Resident.Job("Sans XML", Resident.Line(72, 700, "Un")));
                string package = r.Packages(1).Single();
                // The name is digits, then the machine name, then the job's base name, for example
                // 12345 + machine + "sans-xml.lgd".
                Assert.Matches("^[0-9]+" + System.Environment.MachineName + "sans-xml\\.lgd$", Path.GetFileName(package));
                // In this mode the package holds only the .cry file and no .xml.
                Assert.Equal(new[] { ".cry" }, Directory.GetFiles(Resident.Unpack(package)).Select(Path.GetExtension));

                // The dates this add-in fills stay when DriverLight fills the name after it.
                Mode(r, "Fill");
                r.Drop("dates.tm", Resident.Job("Dates", Resident.Line(72, 700, "Dates")));
                XmlDocument xml = new XmlDocument();
                // Two packages now exist; the one that differs from the first package belongs to
                // the "Dates" job.
                xml.Load(Directory.GetFiles(Resident.Unpack(r.Packages(2).Single(p => p != package)), "*.xml").Single());
                XmlElement options = (XmlElement)xml.SelectSingleNode("/job/document/options");
                // Dates are compared as day/month/year text.
                Assert.Equal("31/01/2027 18:00:00", options.GetAttribute("LatestDate"));
                Assert.Equal("15/01/2027 09:30:00", options.GetAttribute("ShortestDate"));

                Mode(r, "CreateXmlOnly");
                r.Drop("xml-seul.tm", Resident.Job("XML seul", Resident.Line(72, 700, "Deux")));
                Assert.True(Helpers.WaitFor(() => Directory.GetFiles(r.Output, "*xml-seul.xml").Length == 1));
                Assert.True(File.Exists(Directory.GetFiles(r.Output, "*xml-seul.xml").Single().Replace(".xml", ".pdf")));

                // Each pair is a mode and the title of the dialog it must raise; the title also
                // serves as the assertion message.
                foreach (string[] exception in new[] { new[] { "Cancel", "Demo : Annulation" }, new[] { "Stopped", "Traitement interrompu" }, new[] { "Analysis", "Erreur" } })
                {
                    Mode(r, exception[0]);
                    var message = Dialogs.Answer(exception[1], "Return");
                    r.Drop(exception[0] + ".tm", Resident.Job(exception[0], Resident.Line(72, 700, "Trois")));
                    Assert.True(message.Result, exception[1]);
                }

                // An add-in that returns fewer PDFs than it got: the one it kept back is removed.
                Mode(r, "Hold");
                r.Drop("retenu.tm", Resident.Job("Retenu", Resident.Line(72, 700, "Cinq")));
                // The job counts as removed once neither the dropped .tm nor its copies in the
                // output folder remain.
                Assert.True(Helpers.WaitFor(() => !new[] { Path.Combine(r.Watched, "retenu.tm"), Path.Combine(r.Output, "retenu.tm"), Path.Combine(r.Output, "retenu.pdf") }.Any(File.Exists)));

                Mode(r, "Nothing");
                r.Drop("rien.tm", Resident.Job("Rien", Resident.Line(72, 700, "Quatre")));
                Assert.True(Helpers.WaitFor(() => File.Exists(Path.Combine(r.Output, "rien.pdf"))));
                // After a two-second pause exactly two .lgd files must be in Transferts, so no
                // later job in this run may add one there.
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(2, Directory.GetFiles(r.Transferts, "*.lgd").Length);
            }
        }

        [Fact]
        public void CallbackForDocumentPackagesAndUploadsTheAddInsDocument()
        {
            using (Resident r = WithAddIn(ModePlugin, "Callback"))
            {
                r.Start();
                r.Drop("job.tm", Resident.Job("Principal", Resident.Line(72, 700, "Principal")));

                // The main job and the add-in's extra job each give a package; the one with
                // "rappel" in its name must hold an XML whose JobPath ends in rappel.ps and
                // exactly one .cry file.
                string[] packages = r.Packages(2);
                string callback = packages.Single(p => p.Contains("rappel"));
                string dir = Resident.Unpack(callback);
                XmlDocument xml = new XmlDocument();
                xml.Load(Directory.GetFiles(dir, "*.xml").Single());
                Assert.EndsWith("rappel.ps", xml.DocumentElement.GetAttribute("JobPath"));
                Assert.Single(Directory.GetFiles(dir, "*.cry"));
            }
        }
    }
}
