/*
 * Checks PSExtractor's text search on PostScript pages made by Resident.Job, and the mail-merge
 * split done by a running Resident. Extract points Ghostscript at the shared install before
 * parsing, so it depends on that static setting. Letter lays out one page: the separator at the
 * top, address lines from y 700 down in 14-point steps at x 300, then the greeting. Adresses
 * unpacks each package, reads its job options and sorts them by first address line.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Go2PDFCommon;
using ResidentSpooler;
using Xunit;

namespace Tests
{
    public class MailMergeTests
    {
        static PSExtractor Extract(params string[] pages)
        {
            // PSExtractor runs Ghostscript with this static setting, so it is set before every
            // extraction.
            modOptions.Options.DirectoryGhostscriptBinaries = Helpers.SharedInstall;
            string ps = Path.Combine(Helpers.TempDir(), "job.ps");
            File.WriteAllText(ps, Resident.Job("Essai", pages));
            return new PSExtractor(ps);
        }

        /// <summary>
        /// Positions are in PostScript points, with y counted up from the bottom of the page.
        /// </summary>
        static readonly string[] TwoPages = {
            Resident.Line(72, 700, "Alpha beta") + Resident.Line(72, 686, "Gamma") + Resident.Line(300, 686, "Right side") + Resident.Line(72, 60, "End of page one"),
            Resident.Line(72, 800, "Top two") + Resident.Line(72, 785, "Start of page two") + Resident.Line(72, 700, "Alpha again")
        };

        [Fact]
        public void ExtractorFindsLinesWordsAndCounts()
        {
            PSExtractor extractor = Extract(TwoPages);

            Assert.Equal(2, extractor.NbPages);
            // 842 points is the height of an A4 page.
            Assert.Equal(842, extractor.PageSizeY);
            // The box is page, x, y, width, height: x 60 to 260 and y 680 to 710 hold both left
            // lines but not "Right side" at x 300.
            Assert.Equal(new[] { "Alpha beta", "Gamma" }, extractor.GetTextInBox(new PSExtractor.BoundingBox(1, 60, 680, 200, 30)));
            PSExtractor.BoundingBox gamma = extractor.FindInBox(new PSExtractor.BoundingBox(1, 0, 0, 595, 842), "gamma", StringComparison.OrdinalIgnoreCase);
            // Positions are compared rounded to whole points.
            Assert.Equal(72, gamma.xPosition, 0);
            Assert.Equal(686, gamma.yPosition, 0);
            // A failed search returns the shared EmptyBox instance itself, not a new empty box.
            Assert.Same(PSExtractor.EmptyBox, extractor.FindInBox(new PSExtractor.BoundingBox(1, 0, 0, 595, 842), "Missing", StringComparison.Ordinal));
            // Gamma is only on page one, so a search limited to page two fails.
            Assert.Same(PSExtractor.EmptyBox, extractor.FindInBox(new PSExtractor.BoundingBox(2, 0, 0, 595, 842), "Gamma", StringComparison.Ordinal));
            Assert.Equal(1, extractor.NbOccurrencesInBox(new PSExtractor.BoundingBox(2, 0, 0, 595, 842), "Alpha", StringComparison.Ordinal));
            // Y 600 to 800 on page one holds "Alpha beta", "Gamma" and "Right side"; ordinal "a"
            // skips the capital A, giving 1 + 1 + 2 + 0 = 4.
            Assert.Equal(4, extractor.NbOccurrencesInBox(new PSExtractor.BoundingBox(1, 0, 600, 595, 200), "a", StringComparison.Ordinal));
        }

        [Fact]
        public void SectionBoxRunsOverThePageEnd()
        {
            PSExtractor extractor = Extract(TwoPages);
            extractor.HeightHeader = 50;
            extractor.HeightFooter = 50;
            PSSection section = new PSSection();
            section._extractor = extractor;
            section.pageStart = 1;
            section.positionYStart = 110;
            section.pageEnd = 2;
            // The section runs from y 110 on page one to y 50 on page two.
            section.positionYEnd = 50;

            // Page 0 makes the box relative to the section; "Top two" at y 800 lies in the top 50
            // points set as header and is left out.
            Assert.Equal(new[] { "End of page one", "Start of page two" }, section.GetTextInBox(new PSExtractor.BoundingBox(0, 60, 70, 300, 40)));
            // The box found carries the real page number, 2, not a position inside the section.
            Assert.Equal(2, section.FindInSection("Start", StringComparison.Ordinal).page);
        }

        internal static string Letter(string separator, params string[] address)
        {
            string page = Resident.Line(72, 780, separator);
            for (int i = 0; i < address.Length; i++)
                page += Resident.Line(300, 700 - 14 * i, address[i]);
            return page + Resident.Line(72, 500, "Madame, Monsieur,");
        }

        /// <summary>
        /// The address box starts at x 290 and is 280 points wide, so the letters' lines at x 300
        /// fall inside it.
        /// </summary>
        internal const string Publipostage = "[publipostage]\nSeparateur=COURRIER\nAdresseX=290\nAdresseY=130\nAdresseLargeur=280\nAdresseHauteur=100\n";

        internal static XmlElement[] Adresses(Resident r, int count)
        {
            // Waits for the given number of packages; the sort by first address line makes their
            // order match the expected array.
            return r.Packages(count).Select(p =>
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Directory.GetFiles(Resident.Unpack(p), "*.xml").Single());
                return (XmlElement)doc.SelectSingleNode("/job/document/options");
            }).OrderBy(o => ((XmlElement)o.SelectSingleNode("adresse")).GetAttribute("ligne1")).ToArray();
        }

        [Fact]
        public void ThreeLettersGiveThreePackagesWithTheirAddresses()
        {
            using (Resident r = new Resident(string.Format(Resident.Ini, 0, Helpers.TempDir(), 0), null, false))
            {
                // The plugin settings are written before Start, as in the dialog test.
                File.WriteAllText(Path.Combine(r.Install, "plugins", "publipostage.ini"), Publipostage);
                r.Start();
                // One job of three pages, each beginning with its separator, split into one
                // package per letter.
                r.Drop("letters.tm", Resident.Job("Courriers",
                    Letter("COURRIER 1", "A. Martin", "3 rue Haute", "69001 LYON"),
                    Letter("COURRIER 2", "B. Durand", "Batiment C", "8 avenue Foch", "75016 PARIS"),
                    Letter("COURRIER 3", "C. Petit", "13001 MARSEILLE")));

                XmlElement[] options = Adresses(r, 3);

                // The first seven values are ligne1 to ligne7; the eighth is the ZipCode taken
                // from the postcode line.
                string[][] expected = {
                    new[] { "A. Martin", "3 rue Haute", "", "", "", "69001 LYON", "", "69001" },
                    new[] { "B. Durand", "Batiment C", "8 avenue Foch", "", "", "75016 PARIS", "", "75016" },
                    new[] { "C. Petit", "", "", "", "", "13001 MARSEILLE", "", "13001" } };
                for (int i = 0; i < 3; i++)
                {
                    XmlElement adresse = (XmlElement)options[i].SelectSingleNode("adresse");
                    Assert.Equal(expected[i].Take(7), Enumerable.Range(1, 7).Select(n => adresse.GetAttribute("ligne" + n)));
                    Assert.Equal(expected[i][7], options[i].GetAttribute("ZipCode"));
                    // Each package holds one page, its own letter.
                    Assert.Equal("1", ((XmlElement)options[i].ParentNode).GetAttribute("NbPages"));
                }
            }
        }
    }
}
