/*
 * Tests for the PdfManipulateur page and drawing operations, each on a fresh PDF. Pdf renders a
 * PostScript job whose page n shows "Page n" into a PDF through Ghostscript. Text extracts the
 * text again with gs txtwrite, and Pages reduces it to the page numbers in reading order, so a
 * page reordering shows up as a string such as "1,2,3,3". Most operations change the PDF in place
 * and return the new page count, which the tests compare with NombreDePages.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Go2PDFCommon;
using ResidentSpooler;
using Xunit;

namespace Tests
{
    public class PdfManipulateurTests
    {
        /// <summary>
        /// A PDF of the given pages, each showing "Page n", made by Ghostscript.
        /// </summary>
        internal static string Pdf(int pages, string name = "doc")
        {
            string dir = Helpers.TempDir();
            string ps = Path.Combine(dir, name + ".ps");
            // Every page draws one "Page n" line at 72,700, which is what Pages later matches.
            File.WriteAllText(ps, Resident.Job("Test", Enumerable.Range(1, pages).Select(n => Resident.Line(72, 700, "Page " + n)).ToArray()));
            // The options are shared static state; the Ghostscript folder is set before each
            // conversion.
            modOptions.Options.DirectoryGhostscriptBinaries = Helpers.SharedInstall;
            modGhostScript.CallGScript(ps, Path.Combine(dir, name + ".pdf"), modOptions.Options, modGhostScript.tGhostscriptDevice.PDF);
            return Path.Combine(dir, name + ".pdf");
        }

        internal static string Text(string pdf)
        {
            string output;
            // -q keeps Ghostscript's banner out of the output, and the exit code must be 0 for the
            // text to count.
            Assert.Equal(0, Helpers.Run("gs", "-q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=txtwrite -sOutputFile=- \"" + pdf + "\"", null, null, out output));
            return output;
        }

        static string Pages(string pdf)
        {
            // Example: a 3-page PDF whose last page was doubled reads "Page 1 … Page 2 … Page 3 …
            // Page 3" and gives "1,2,3,3".
            return string.Join(",", Regex.Matches(Text(pdf), "Page ([0-9]+)").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void DupliquerPageExRepeatsPagesInPlaceOrAsABlock()
        {
            string ungrouped = Pdf(6);
            // Negative indices count from the end: of 6 pages, -3 is page 4 and -2 is page 5;
            // ungrouped, each is repeated in place 2 times, so 6 + 2 = 8 pages.
            Assert.Equal(8, PdfManipulateur.DupliquerPageEx(ungrouped, -3, -2, false, 2));
            Assert.Equal("1,2,3,4,4,5,5,6", Pages(ungrouped));

            string grouped = Pdf(6);
            // Grouped, pages 2 to -4 (page 3) repeat as the block "2,3", 3 times in all, so 6 + 4
            // = 10 pages.
            Assert.Equal(10, PdfManipulateur.DupliquerPageEx(grouped, 2, -4, true, 3));
            Assert.Equal("1,2,3,2,3,2,3,4,5,6", Pages(grouped));
        }

        [Fact]
        public void DupliquerPageAndEnleverPage()
        {
            string pdf = Pdf(3);
            PdfManipulateur.DupliquerPage(pdf, -1, 2);
            Assert.Equal("1,2,3,3", Pages(pdf));
            PdfManipulateur.EnleverPage(pdf, 1);
            Assert.Equal("2,3,3", Pages(pdf));
        }

        [Fact]
        public void AddBlankPagesExCountsThePagesItMade()
        {
            string single = Pdf(1);
            // One page is padded to two; a document already even stays at 2.
            Assert.Equal(2, PdfManipulateur.AddBlankPagesEx(single, true));
            Assert.Equal(2, PdfManipulateur.NombreDePages(single));

            string even = Pdf(2);
            Assert.Equal(2, PdfManipulateur.AddBlankPagesEx(even, true));

            string recto = Pdf(3);
            // Without the first flag, 3 pages become 6, one added page for each page.
            Assert.Equal(6, PdfManipulateur.AddBlankPagesEx(recto, false));
            Assert.Equal(6, PdfManipulateur.NombreDePages(recto));
        }

        [Fact]
        public void ConcatenerPdfsWithOneAndWithThreeFiles()
        {
            string alone = Pdf(2);
            // A single file is left as it is and its own count is returned.
            Assert.Equal(2, PdfManipulateur.ConcatenerPdfs(new StringCollection { alone }));
            Assert.Equal(2, PdfManipulateur.NombreDePages(alone));

            string first = Pdf(2, "a"), second = Pdf(1, "b"), third = Pdf(3, "c");
            // The pages are appended to the first file in list order, 2 + 1 + 3 = 6, and the other
            // files are removed.
            Assert.Equal(6, PdfManipulateur.ConcatenerPdfs(new StringCollection { first, second, third }));
            Assert.Equal("1,2,1,1,2,3", Pages(first));
            Assert.False(File.Exists(second) || File.Exists(third));
            Assert.Equal(7, PdfManipulateur.ConcatenerPdf(first, Pdf(1)));
        }

        [Fact]
        public void DuplicateDocumentCopiesARange()
        {
            string pdf = Pdf(5);

            // 0,0 is the whole document; 2,-2 is pages 2 to 4 of 5; -1,0 is the last page only.
            Assert.Equal("1,2,3,4,5", Pages(PdfManipulateur.DuplicateDocument(pdf, 0, 0)));
            Assert.Equal("2,3,4", Pages(PdfManipulateur.DuplicateDocument(pdf, 2, -2)));
            string last = PdfManipulateur.DuplicateDocument(pdf, -1, 0);
            Assert.Equal("5", Pages(last));
            Assert.EndsWith("doc_4.pdf", last);
        }

        [Fact]
        public void StampedTextIsReadBack()
        {
            string pdf = Pdf(2);
            PdfManipulateur.TextTag(pdf, 40, 40, "COPIE CONFORME");
            // The test expects the address line's doubled spaces to read back as single spaces in
            // the extracted text.
            PdfManipulateur.SurchargerPaveAdresse(pdf, new[] { "M.  Paul  Roux", "75001 PARIS" }, new PdfManipulateur.PositionPaveAdresse(2, 300, 600, 12));
            PdfManipulateur.TextStructure paragraph = new PdfManipulateur.TextStructure();
            paragraph.text = "Paragraphe ajouté";
            paragraph.style = new PdfManipulateur.TextStyle("helvetica", "normal", "bold", false, 11, "blue", "left", 1.2f);
            PdfManipulateur.EcrireParagraphe(pdf, 1, 72, 300, 100, 400, paragraph);

            string text = Text(pdf);
            Assert.Contains("COPIE CONFORME", text);
            Assert.Contains("M. Paul Roux", text);
            Assert.Contains("Paragraphe", text);
            // Stamping text adds no page.
            Assert.Equal(2, PdfManipulateur.NombreDePages(pdf));
        }

        [Fact]
        public void DrawingCallsDrawOnThePage()
        {
            string pdf = Pdf(1);
            string image = Path.Combine(Helpers.TempDir(), "logo.png");
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(20, 10))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            long before = new FileInfo(pdf).Length;

            PdfManipulateur.ImageTag(pdf, 1, 400, 750, 20, 40, image);
            PdfManipulateur.DrawLine(pdf, 1, 72, 690, 300, 690, "red");
            PdfManipulateur.DrawBox(pdf, 1, 70, 680, 100, 40, "black", "light-gray");
            PdfManipulateur.BlanchirPosition(pdf, 1, 70, 695, 100, 20);

            Assert.True(new FileInfo(pdf).Length > before);
            // Code page 28591 maps each byte to one character, so the binary PDF reads without
            // loss and the /Image token can be found.
            Assert.Contains("/Image", File.ReadAllText(pdf, System.Text.Encoding.GetEncoding(28591)));
            Assert.Equal(1, PdfManipulateur.NombreDePages(pdf));
        }
    }
}
