/*
 * Edits PDF files in place with iTextSharp: it pads with blank pages, duplicates or removes pages,
 * concatenates files, copies a page range to a new file, and stamps addresses, text, images,
 * paragraphs, lines and boxes onto pages. Each public static operation wraps a private worker in a
 * catch. When a FileNotFoundException (or, for some operations, any exception) has a message
 * mentioning itextsharp, the catch returns quietly; otherwise it rethrows. Workers write their
 * result to the document path plus an underscore, close their readers, then swap that file over
 * the original, mostly through ReplaceFile. Drawing operations go through an instance whose
 * constructor opens a reader and a stamper on that temporary file; callers draw, call End to close
 * both and get the temporary path, and only then replace the original.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text;
using System.Threading;
using System.Collections.Specialized;


namespace ResidentSpooler
{
    /// <summary>
    /// Exception carrying the address lines judged invalid; ToString prints a fixed French heading
    /// followed by each stored line, one per line.
    /// </summary>
    class InvalidAdressException : Exception
    {
        /// <summary>
        /// Kept exactly as passed; when null, ToString prints only the heading.
        /// </summary>
        public string[] m_lines;

        public InvalidAdressException(string[] lines)
        {
            m_lines = lines;
        }

        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();
            buffer.AppendLine("Adresse invalide");
            if (m_lines != null)
            {
                foreach (string line in m_lines)
                    buffer.AppendLine(line);
            }
            return buffer.ToString();
        }
    }

    public class PdfManipulateur
    {
        /// <summary>
        /// Where an address block is stamped: the 1-based page, the x and y anchor in PDF user
        /// units, and the vertical gap between lines, as read by SurchargerPaveAdresse.
        /// </summary>
        public class PositionPaveAdresse
        {
            public int pageNumber;
            public float positionXAdresse;
            public float positionYAdresse;
            public float interligne;

            public PositionPaveAdresse(int pageN, float xAddr, float yAddr, float inter)
            {
                this.pageNumber = pageN;
                this.positionXAdresse = xAddr;
                this.positionYAdresse = yAddr;
                this.interligne = inter;
            }

            /// <summary>
            /// Overload for double inputs; each value is narrowed to float, so precision beyond
            /// float is dropped.
            /// </summary>
            public PositionPaveAdresse(int pageN, double xAddr, double yAddr, double inter)
            {
                this.pageNumber = pageN;
                this.positionXAdresse = (float)xAddr;
                this.positionYAdresse = (float)yAddr;
                this.interligne = (float)inter;
            }
        }


        /// <summary>
        /// Path of the document being edited and of its temporary output, which is always that path
        /// plus an underscore; End returns the second one.
        /// </summary>
        private string _pdfPath;
        private string _newPdfPath;
        /// <summary>
        /// Reader on the original and stamper writing to the temporary file, both opened by the
        /// constructor and closed only by End. Every instance drawing method writes through the
        /// stamper, so none of them can be used after End.
        /// </summary>
        PdfReader _reader;
        PdfStamper _stamper;


        // documentPath is a path to a pdf file
        // it adds a blank page at end if necessary to match recto verso
        // must be used before digital tags so it does not erase them
        public static void AddBlankPages(string documentPath, bool rectoVerso)
        {
            try
            {
                _AddBlankPages(documentPath, rectoVerso);
            }
            catch (FileNotFoundException ex)
            {
                // A FileNotFoundException naming itextsharp, such as the library itself failing to
                // load, makes the call return with the file untouched; a missing document or any
                // other missing file is rethrown.
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        // documentPath is a path to a pdf file
        // it adds a blank page at end if necessary to match recto verso
        // must be used before digital tags so it does not erase them
        public static int AddBlankPagesEx(string documentPath, bool rectoVerso)
        {
            try
            {
                return _AddBlankPages(documentPath, rectoVerso);
            }
            catch (FileNotFoundException ex)
            {
                // Same filter as AddBlankPages, but it reports 0 pages when the library is
                // unavailable, so a 0 return means nothing was done.
                if (ex.Message.Contains("itextsharp"))
                {
                    return 0;
                }

                throw;
            }
        }

        /// <summary>
        /// Writes the padded copy to documentPath plus an underscore through a stamper, then
        /// replaces the original and returns the resulting page count.
        /// </summary>
        private static int _AddBlankPages(string documentPath, bool rectoVerso)
        {
            int nbPages;

            PdfReader reader = new PdfReader(documentPath);
            // Counted before the stamper inserts pages, which it adds to the reader's count.
            int pagesBefore = reader.NumberOfPages;
            try
            {
                // The stamper writes to documentPath plus an underscore while the reader still
                // reads the original file.
                PdfStamper stamper = new PdfStamper(reader,
                    new FileStream(documentPath + "_", FileMode.Create));

                if (rectoVerso)
                {
                    // Recto-verso only pads an odd count: 5 pages gain one blank A4 page at
                    // position 6 and 6 is returned; 4 pages stay as they are, though the file is
                    // still rewritten.
                    if (pagesBefore % 2 == 1)
                    {
                        stamper.InsertPage(pagesBefore + 1, iTextSharp.text.PageSize.A4);
                        nbPages = pagesBefore + 1;
                    }
                    else
                    {
                        nbPages = pagesBefore;
                    }
                }
                else
                {
                    // Single-sided output gets a blank A4 page after every page. Walking from the
                    // last page down keeps the positions of pages not yet handled unchanged: with
                    // 3 pages, blanks go in at 4, then 3, then 2, giving P1 B P2 B P3 B and a
                    // count of 6.
                    for (int n = pagesBefore; n >= 1; n--)
                    {
                        stamper.InsertPage(n + 1, iTextSharp.text.PageSize.A4);
                    }

                    nbPages = 2 * pagesBefore;
                }

                // Closing the stamper finishes the temporary file; it has to happen before the
                // reader closes and before ReplaceFile moves the file.
                stamper.Close();
            }
            finally
            {
                reader.Close();
            }

            ReplaceFile(documentPath + "_", documentPath);

            return nbPages;
        }

        // return the page number of the file
        private static int _NombreDePages(string filePath)
        {
            // Opens the file only to read its page count and closes the reader before returning.
            PdfReader reader = new PdfReader(filePath);
            int nbPages = reader.NumberOfPages;
            reader.Close();
            return nbPages;
        }

        /// <summary>
        /// Returns 0 instead of throwing when the itextsharp library cannot be found.
        /// </summary>
        public static int NombreDePages(string filePath)
        {
            try
            {
                return _NombreDePages(filePath);
            }
            catch (FileNotFoundException ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return 0;
                }

                throw;
            }
        } 


        /// <summary>
        /// Builds a sibling name that does not exist yet by appending _2, _3 and so on: for
        /// dir/doc.pdf it tries dir/doc_2.pdf first, then doc_3.pdf while that exists. The
        /// extension is always .pdf, whatever the input's was, and the name is only known to be
        /// free at the moment of the check.
        /// </summary>
        public static string GetNewFileName(string fileName)
        {
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            string folder = Path.GetDirectoryName(fileName);

            int index = 2;
            string newFileName = Path.Combine(folder, fileNameWithoutExt + "_" + index + ".pdf");
            while (File.Exists(newFileName))
            {
                index++;
                newFileName = Path.Combine(folder, fileNameWithoutExt + "_" + index + ".pdf");
            }

            return newFileName;
        }

        /// <summary>
        /// Duplique une page d'un document
        /// </summary>
        /// <param name="documentPath">path du document, est remplacé par le nouveau</param>
        /// <param name="pageIndex">index de la page, commence à 1, si negatif, il est compté depuis la fin</param>
        /// <param name="nbExemplaires"></param>
        public static void DupliquerPage(string documentPath, int pageIndex, int nbExemplaires)
        {
            // Returns silently when itextsharp cannot be loaded; other missing files are rethrown.
            try
            {
                _DupliquerPage(documentPath, pageIndex, nbExemplaires);
            }
            catch (FileNotFoundException ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Range version of DupliquerPage; returns the new page count, or 0 when itextsharp cannot
        /// be loaded.
        /// </summary>
        public static int DupliquerPageEx(string documentPath, int minPage, int maxPage, bool group, int nbExemplaires)
        {
            try
            {
                return _DupliquerPageEx(documentPath, minPage, maxPage, group, nbExemplaires);
            }
            catch (FileNotFoundException ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return 0;
                }

                throw;
            }
        }

        /// <summary>
        /// Duplique les pages d'un document
        /// </summary>
        /// <param name="documentPath">path du document, est remplacé par le nouveau</param>
        /// <param name="minPage">si < 0, c'est une position depuis la fn, -1 = dernière
        /// si 0, pas de condition sur le début
        /// </param>
        /// <param name="maxPage">si < 0, c'est une position depuis la fin, -1 = dernière
        /// si 0, pas de condition sur la fin
        /// </param>
        /// <param name="nbExemplaires"></param>
        private static int _DupliquerPageEx(string documentPath, int minPage, int maxPage, bool group, int nbExemplaires)
        {
            // Bounds are resolved against the current page count: with 10 pages, minPage -1
            // becomes 10 and -3 becomes 8, minPage 0 becomes 1, and maxPage 0 becomes 10.
            PdfReader reader = new PdfReader(documentPath);
            int oldNbPages = reader.NumberOfPages;

            if (minPage < 0)
                minPage = reader.NumberOfPages + minPage + 1;
            else if (minPage == 0)
                minPage = 1;

            if (maxPage < 0)
                maxPage = reader.NumberOfPages + maxPage + 1;

            if (maxPage == 0)
                maxPage = reader.NumberOfPages;

            try
            {
                // The output document takes the size of the first page; PdfCopy writes the rebuilt
                // page list to the underscore-suffixed temporary file.
                Document document = new Document(reader.GetPageSizeWithRotation(1));
                PdfCopy writer = new PdfCopy(document,
                    new FileStream(documentPath + "_", FileMode.Create));
                document.Open();

                PdfImportedPage page;

                for (int i = 1; i <= reader.NumberOfPages; i++)
                {

                    // Ungrouped, each page in the range is repeated in place: pages 1 to 5 with
                    // range 2 to 3 and 2 copies give 1 2 2 3 3 4 5.
                    if (!group)
                    {
                        page = writer.GetImportedPage(reader, i);

                        if (i >= minPage && i <= maxPage)
                        {
                            for (int j = 0; j < nbExemplaires; j++)
                                writer.AddPage(page);
                        }
                        else
                            writer.AddPage(page);
                    }
                    else
                    {
                        // Grouped, the whole range is emitted as a block nbExemplaires times when
                        // the loop reaches minPage, so the same example gives 1 2 3 2 3 4 5.
                        // Setting i to maxPage makes the loop resume after the range, so its pages
                        // are not added again.
                        if (i == minPage)
                        {
                            for (int j = 0; j < nbExemplaires; j++)
                            {
                                for (int n = i; n <= maxPage; n++)
                                {
                                    page = writer.GetImportedPage(reader, n);
                                    writer.AddPage(page);
                                }
                            }
                            i = maxPage;
                        }
                        else
                        {
                            page = writer.GetImportedPage(reader, i);
                            writer.AddPage(page);
                        }
                    }
                }

                // The document has to be closed before ReplaceFile so the temporary file is
                // complete and released.
                document.Close();
                reader.Close();

                ReplaceFile(documentPath + "_", documentPath);
            }
            finally
            {
                reader.Close();
            }

            // The count is computed rather than read back: 5 pages plus (2 - 1) extra copies of a
            // 2-page range gives 7. With nbExemplaires 0 the range is removed, and the formula
            // subtracts its length.
            return oldNbPages + (nbExemplaires - 1) * (maxPage - minPage + 1);
        }

        /// <summary>
        /// Duplique une page d'un document
        /// </summary>
        /// <param name="documentPath">path du document, est remplacé par le nouveau</param>
        /// <param name="pageIndex">index de la page, commence à 1, si negatif, il est compté depuis la fin</param>
        /// <param name="nbExemplaires"></param>
        private static void _DupliquerPage(string documentPath, int pageIndex, int nbExemplaires)
        {
            // One copy is the document as it already is, so no file is written at all.
            if (nbExemplaires == 1)
                return;

            PdfReader reader = new PdfReader(documentPath);
            try
            {
                Document document = new Document(reader.GetPageSizeWithRotation(1));

                int indexToDuplicate;

                // Negative indexes count from the end: with 8 pages, -1 is page 8 and -2 is page
                // 7.
                if (pageIndex > 0)
                    indexToDuplicate = pageIndex;
                else
                    indexToDuplicate = reader.NumberOfPages + pageIndex + 1;

                PdfCopy writer = new PdfCopy(document,
                    new FileStream(documentPath + "_", FileMode.Create));
                document.Open();

                PdfImportedPage page;

                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    page = writer.GetImportedPage(reader, i);

                    // The selected page is added nbExemplaires times; 0 leaves it out, which is
                    // how EnleverPage removes a page.
                    if (i == indexToDuplicate)
                    {
                        for (int j = 0; j < nbExemplaires; j++)
                            writer.AddPage(page);
                    }
                    else
                        writer.AddPage(page);
                }

                document.Close();
                reader.Close();

                ReplaceFile(documentPath + "_", documentPath);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Enlève une page du document
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="pageIndex">index de la page à enlever, commence à 1, si negatif, il est compté depuis la fin</param>
        public static void EnleverPage(string documentPath, int pageIndex)
        {
            // Zero copies of the page means it is left out of the rebuilt document.
            DupliquerPage(documentPath, pageIndex, 0);
        }

        /// <summary>
        /// Opens an instance on the file, stamps the address, closes it with End and moves the
        /// result over the original.
        /// </summary>
        private static void _SurchargerPaveAdresse(string documentPath, string[] adresse, PositionPaveAdresse position)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.SurchargerPaveAdresse(adresse, position);
            ReplaceFile(pdf.End(), documentPath);
        }

        public static void SurchargerPaveAdresse(string documentPath, string[] adresse, PositionPaveAdresse position)
        {
            try
            {
                // Collapses every run of spaces to a single space in each line before stamping;
                // the caller's array is changed in place.
                for (int i = 0; i < adresse.Length; i++)
                {
                    while (adresse[i].IndexOf("  ") >= 0)
                        adresse[i] = adresse[i].Replace("  ", " ");
                }
                _SurchargerPaveAdresse(documentPath, adresse, position);
            }
            catch (FileNotFoundException ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Same open, draw, End and replace sequence as _SurchargerPaveAdresse, here masking a
        /// rectangle.
        /// </summary>
        private static void _BlanchirPosition(string documentPath, int page, float x, float y, float w, float h)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.BlanchirPosition(page, x, y, w, h);
            ReplaceFile(pdf.End(), documentPath);
        }

        public static void BlanchirPosition(string documentPath, int page, float x, float y, float w, float h)
        {
            try
            {
                _BlanchirPosition(documentPath, page, x, y, w, h);
            }
            catch (FileNotFoundException ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Ajoute a la fin de 'documentPath' le contenu du document 'otherDocument'
        /// </summary>
        /// <param name="documentPath"></param>
        /// <param name="otherDocumentPath"></param>
        /// <returns>le nombre de page du pdf résultant</returns>
        public static int ConcatenerPdf(string documentPath, string otherDocumentPath)
        {
            try
            {
                return _ConcatenerPdf(documentPath, otherDocumentPath);
            }
            catch (FileNotFoundException ex)
            {
                // Returns 0 pages when itextsharp cannot be loaded, leaving both files as they
                // were.
                if (ex.Message.Contains("itextsharp"))
                {
                    return 0;
                }

                throw;
            }
        }

        /// <summary>
        /// Copies every page of documentPath and then every page of otherDocumentPath into a
        /// temporary file, and returns the sum of both page counts. The nested finally blocks close
        /// the other reader, the output document and the first reader, in that order, even when
        /// copying fails.
        /// </summary>
        private static int _ConcatenerPdf(string documentPath, string otherDocumentPath)
        {
            int nbPages = 0;

            PdfReader reader = new PdfReader(documentPath);
            try
            {
                Document document = new Document(reader.GetPageSizeWithRotation(1));
                PdfCopy writer = new PdfCopy(document,
                    new FileStream(documentPath + "_", FileMode.Create));
                document.Open();
                try
                {
                    PdfReader otherReader = new PdfReader(otherDocumentPath);
                    try
                    {

                        for (int i = 1; i <= reader.NumberOfPages; i++)
                            writer.AddPage(writer.GetImportedPage(reader, i));

                        for (int i = 1; i <= otherReader.NumberOfPages; i++)
                            writer.AddPage(writer.GetImportedPage(otherReader, i));

                        nbPages = reader.NumberOfPages + otherReader.NumberOfPages;
                    }
                    finally
                    {
                        otherReader.Close();
                    }
                }
                finally
                {
                    document.Close();
                }
            }
            finally
            {
                reader.Close();
            }

            // The swap is done here with a plain delete and move, without the retries that
            // ReplaceFile performs.
            File.Delete(documentPath);
            File.Move(documentPath + "_", documentPath);

            return nbPages;
        }

        /// <summary>
        /// Concatenates the supplied documents in the order in which they are found in the collection.
        /// </summary>
        /// <param name="pdfs">documents to concatenate. The first document in the collection is the one that will have its file name changed.</param>
        /// <returns>The number of pages in the new document.</returns>
        public static int ConcatenerPdfs(StringCollection pdfs)
        {
            // Unlike most wrappers, this one swallows any exception type whose message mentions
            // itextsharp and returns 0.
            try
            {
                return _ConcatenerPdfs(pdfs);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return 0;
                }

                throw;
            }
        }

        /// <summary>
        /// Concatenates the supplied documents in the order in which they are found in the collection.
        /// </summary>
        /// <param name="pdfs">documents to concatenate. The first document in the collection is the one that will have its file name changed.</param>
        /// <returns>The number of pages in the new document.</returns>
        private static int _ConcatenerPdfs(StringCollection pdfs)
        {
            // An empty collection is rejected with an ArgumentException.
            if (pdfs.Count == 0)
                throw new ArgumentException("Collection size must be one or more");

            // With one document, the file is not changed; its page count is returned.
            if (pdfs.Count == 1) //nothing needs to be done as there is only one document to concatenate
                return _NombreDePages(pdfs[0]);

            int nbPages = 0;
            // The first file's reader sets the output page size, and its pages come first in the
            // merged output.
            PdfReader reader = new PdfReader(pdfs[0]);
            try
            {
                Document document = new Document(reader.GetPageSizeWithRotation(1));
                PdfCopy writer = new PdfCopy(document,
                    new FileStream(pdfs[0] + "_", FileMode.Create));
                document.Open();
                try
                {
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                        writer.AddPage(writer.GetImportedPage(reader, i));

                    nbPages = reader.NumberOfPages;

                    // append the current pdf (soon to be deleted and renamed) with the others
                    for (int j = 1; j < pdfs.Count; j++)
                    {
                        // Each further file is opened, copied in full and closed before the next
                        // one, so at most two readers are open at once.
                        PdfReader otherReader = new PdfReader(pdfs[j]);
                        try
                        {
                            for (int i = 1; i <= otherReader.NumberOfPages; i++)
                                writer.AddPage(writer.GetImportedPage(otherReader, i));

                            nbPages += otherReader.NumberOfPages;
                        }
                        finally
                        {
                            otherReader.Close();
                        }
                    }


                }
                finally
                {
                    document.Close();
                }
            }
            finally
            {
                reader.Close();
            }


            // delete the merged documents
            for (int i = 0; i < pdfs.Count; i++)
            {
                File.Delete(pdfs[i]);
            }

            // After all inputs, the first included, are deleted, the merged temporary file takes
            // the first input's name; the other input names no longer exist afterwards.
            File.Move(pdfs[0] + "_", pdfs[0]);

            return nbPages;
        }

        /// <summary>
        /// Ajoute une image sur une page du document
        /// </summary>
        /// <param name="document">chemin du document pdf</param>
        /// <param name="pageNumber">numéro de la page (commençant à 1)</param>
        /// <param name="xPos">position x</param>
        /// <param name="yPos">position y</param>
        /// <param name="height">hauteur de l'image, utiliser 0 pour ne pas l'adapter</param>
        /// <param name="width">largeur de l'image, utiliser 0 pour ne pas l'adapter</param>
        /// <param name="image">chemin de l'image</param>
        public static void ImageTag(string documentPath, int pageNumber, float xPos, float yPos, float height, float width, string imagePath)
        {
            try
            {
                _ImageTag(documentPath, pageNumber, xPos, yPos, height, width, imagePath);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Opens an instance, places the image, then End and ReplaceFile swap the stamped file in.
        /// </summary>
        private static void _ImageTag(string documentPath, int pageNumber, float xPos, float yPos, float height, float width, string imagePath)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.ImageTag(pageNumber, xPos, yPos, height, width, imagePath);
            ReplaceFile(pdf.End(), documentPath);
        }

        /// <summary>
        /// Duplique un document
        /// </summary>
        /// <param name="documentPath">chemin du document pdf</param>
        /// <param name="minPage">si < 0, c'est une position depuis la fn, -1 = dernière
        /// si 0, pas de condition sur le début
        /// </param>
        /// <param name="maxPage">si < 0, c'est une position depuis la fin, -1 = dernière
        /// si 0, pas de condition sur la fin
        /// </param>
        /// <remarks>
        /// <br>minPage = 0 et maxPage = 0 -> duplique le document à la main</br>
        /// </remarks>
        /// <returns>le chemin complet du nouveau document</returns>
        public static string DuplicateDocument(string documentPath, int minPage, int maxPage)
        {
            try
            {
                return _DuplicateDocument(documentPath, minPage, maxPage);
            }
            catch (Exception ex)
            {
                // When itextsharp cannot be loaded, the original path is returned, so callers
                // continue with the source instead of a copy.
                if (ex.Message.Contains("itextsharp"))
                {
                    return documentPath;
                }

                throw;
            }
        }

        private static string _DuplicateDocument(string documentPath, int minPage, int maxPage)
        {
            // The new name is chosen first, so both the plain copy and the page-range copy write
            // to a name that did not exist when checked.
            string newDocPath = GetNewFileName(documentPath);

            int firstPage = 0;
            int lastPage = 0;

            // With both bounds 0, the file is copied byte for byte without being opened as a PDF.
            if (minPage == 0 && maxPage == 0)
                File.Copy(documentPath, newDocPath);
            else
            {
                PdfReader reader = new PdfReader(documentPath);
                try
                {
                    // The same bound rules as _DupliquerPageEx. Positive is absolute, 0 is first
                    // or last, and negative counts from the end. Only pages from firstPage to lastPage
                    // are copied to the new file. The source file is left unchanged.
                    if (minPage > 0)
                        firstPage = minPage;
                    else if (minPage == 0)
                        firstPage = 1;
                    else
                        firstPage = reader.NumberOfPages + minPage + 1;

                    if (maxPage > 0)
                        lastPage = maxPage;
                    else if (maxPage == 0)
                        lastPage = reader.NumberOfPages;
                    else
                        lastPage = reader.NumberOfPages + maxPage + 1;

                    Document document = new Document(reader.GetPageSizeWithRotation(1));
                    PdfCopy writer = new PdfCopy(document,
                        new FileStream(newDocPath, FileMode.Create));
                    document.Open();

                    PdfImportedPage page;

                    // Pages are copied in ascending order from firstPage to lastPage; with 10
                    // pages, minPage -2 and maxPage 0 copy pages 9 and 10.
                    for (int i = firstPage; i <= lastPage; i++)
                    {
                        page = writer.GetImportedPage(reader, i);
                        writer.AddPage(page);
                    }

                    document.Close();
                }
                finally
                {
                    reader.Close();
                }
            }

            return newDocPath;
        }

        /// <summary>
        /// Ajoute du texte à la première page du document
        /// </summary>
        /// <param name="document">chemin du document pdf</param>
        /// <param name="xPos">position x</param>
        /// <param name="yPos">position y</param>
        /// <param name="text">texte</param>
        public static void TextTag(string documentPath, float xPos, float yPos, string text)
        {
            try
            {
                _TextTag(documentPath, xPos, yPos, text);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Stamps one line of text on page 1 only, in 10-point Helvetica-Bold with CP1250 encoding
        /// and the font embedded, with xPos, yPos as the start of the text.
        /// </summary>
        private static void _TextTag(string documentPath, float xPos, float yPos, string text)
        {
            PdfReader reader = new PdfReader(documentPath);
            try
            {
                PdfStamper stamper = new PdfStamper(reader,
                    new FileStream(documentPath + "_", FileMode.Create));

                int page = 1;

                PdfContentByte content = stamper.GetOverContent(page);

                if (content != null)
                {
                    content.SetFontAndSize(BaseFont.CreateFont("Helvetica-Bold", BaseFont.CP1250, true), 10f);
                    content.BeginText();
                    content.MoveText(xPos, yPos);
                    content.ShowText(text);
                    content.EndText();
                }

                // After drawing, the loop requests the over-content of each following page until
                // the stamper returns null.
                while (content != null)
                {
                    page++;

                    content = stamper.GetOverContent(page);
                }

                stamper.Close();
            }
            finally
            {
                reader.Close();
            }

            ReplaceFile(documentPath + "_", documentPath);
        }

        public static void EcrireParagraphe(string documentPath, int pageNumber, float xPos, float yPos, float height, float width, PdfManipulateur.TextStructure text)
        {
            try
            {
                _EcrireParagraphe(documentPath, pageNumber, xPos, yPos, height, width, text);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Same open, draw, End and replace sequence, laying out the text tree inside the given box
        /// on pageNumber.
        /// </summary>
        private static void _EcrireParagraphe(string documentPath, int pageNumber, float xPos, float yPos, float height, float width, PdfManipulateur.TextStructure text)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.EcrireParagraphe(pageNumber, xPos, yPos, height, width, text);
            ReplaceFile(pdf.End(), documentPath);
        }

        public static void DrawLine(string documentPath, int pageNumber, float xPos, float yPos, float urx, float ury, string color)
        {
            try
            {
                _DrawLine(documentPath, pageNumber, xPos, yPos, urx, ury, color);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Same open, draw, End and replace sequence, stroking a single line.
        /// </summary>
        private static void _DrawLine(string documentPath, int pageNumber, float xPos, float yPos, float urx, float ury, string color)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.DrawLine(pageNumber, xPos, yPos, urx, ury, color);
            ReplaceFile(pdf.End(), documentPath);
        }

        public static void DrawBox(string documentPath, int pageNumber, float xPos, float yPos, float w, float h, string color, string fillColor)
        {
            try
            {
                _DrawBox(documentPath, pageNumber, xPos, yPos, w, h, color, fillColor);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("itextsharp"))
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Same open, draw, End and replace sequence, drawing one rectangle.
        /// </summary>
        private static void _DrawBox(string documentPath, int pageNumber, float xPos, float yPos, float w, float h, string color, string fillColor)
        {
            PdfManipulateur pdf = new PdfManipulateur(documentPath);
            pdf.DrawBox(pageNumber, xPos, yPos, w, h, color, fillColor);
            ReplaceFile(pdf.End(), documentPath);
        }

        /// <summary>
        /// Style applied to one node of a TextStructure tree; GetFont matches the family, style and
        /// weight strings case-insensitively, while GetColor matches textColor exactly.
        /// </summary>
        public struct TextStyle
        {/// <summary>font-style&font-weight&textDecoration=normal rappel : (italic/normal)  (bold/normal) (underline/none)</summary>	   

            public string fontFamily;
            public string fontStyle;
            public string fontWeight;
            public bool textUnderline;
            public float fontSize;
            public string textColor;
            /// <summary>
            /// Holds an iTextSharp Element alignment constant, parsed once by the constructor.
            /// </summary>
            public int alignment;
            /// <summary>
            /// Line spacing as a multiple of the font size: GetPhrases sets leading to interligne
            /// times fontSize, so 1.2 with a 10-point font gives 12.
            /// </summary>
            public float interligne;

            public TextStyle(string family, string style, string weight, bool underline, float size, string color, string align, float inter)
            {/// <summary>le style de texte du paragraphe</summary>/// FONT SIZE=12pt, DECOR=UNDERLINE,COLOR=green,ALIGN=center-left-right Interligne=14

                fontFamily = family;
                fontStyle = style;
                fontWeight = weight;
                textUnderline = underline;
                fontSize = size;
                textColor = color;

                // The alignment text is compared case-insensitively; anything other than right,
                // center or justify, null included, gives left alignment.
                if (string.Equals("right", align, StringComparison.InvariantCultureIgnoreCase))
                    alignment = Element.ALIGN_RIGHT;
                else if (string.Equals("center", align, StringComparison.InvariantCultureIgnoreCase))
                    alignment = Element.ALIGN_CENTER;
                else if (string.Equals("justify", align, StringComparison.InvariantCultureIgnoreCase))
                    alignment = Element.ALIGN_JUSTIFIED;
                else
                    alignment = Element.ALIGN_LEFT;

                interligne = inter;
            }
        }

        /// <summary>
        /// Node of a styled text tree: a node with non-empty text is a leaf and its children are
        /// ignored; otherwise its children are read in order.
        /// </summary>
        public class TextStructure
        {
            public string text = null;
            /// <summary>
            /// The default style has null strings and a font size of 0 unless the caller sets one.
            /// </summary>
            public PdfManipulateur.TextStyle style = new PdfManipulateur.TextStyle();
            public List<TextStructure> children = new List<TextStructure>();
        }



        /// <summary>
        /// Paints an opaque white rectangle over the page's existing content, with x, y as the
        /// lower-left corner and w, h as the size; the content underneath is hidden from view but
        /// stays in the file.
        /// </summary>
        public void BlanchirPosition(int page, float x, float y, float w, float h)
        {
            PdfContentByte cb = _stamper.GetOverContent(page);

            cb.SetRgbColorFillF(1f, 1f, 1f);
            cb.Rectangle(x, y, w, h);
            cb.Fill();
        }

        /// <summary>
        /// Draws each address line in 10-point black Helvetica, from the top down: line i sits at
        /// positionY plus (count - i) times interligne. With 3 lines, y 100 and interligne 12, the
        /// lines land at 136, 124 and 112, so the last line is one interligne above positionY.
        /// </summary>
        public void SurchargerPaveAdresse(string[] adresse, PositionPaveAdresse position)
        {
            PdfContentByte cb = _stamper.GetOverContent(position.pageNumber);

            cb.SetFontAndSize(BaseFont.
                CreateFont(BaseFont.HELVETICA, BaseFont.CP1250, true), 10);
            cb.SetRgbColorFillF(0, 0, 0);

            for (int i = 0; i < adresse.Length; i++)
            {
                cb.BeginText();
                cb.MoveText(position.positionXAdresse
                    , position.positionYAdresse + (adresse.Length - i) * position.interligne);
                cb.ShowText(adresse[i]);
                cb.EndText();
            }
        }

        /// <summary>
        /// Scales the image only when both height and width are non-zero, fitting it in that box
        /// while keeping its aspect ratio; xPos, yPos place the image's lower-left corner.
        /// </summary>
        public void ImageTag(int pageNumber, float xPos, float yPos, float height, float width, string imagePath)
        {
            PdfContentByte cb = _stamper.GetOverContent(pageNumber);

            iTextSharp.text.Image image = iTextSharp.text.Image.GetInstance(imagePath);
            if (height != 0 && width != 0)
                image.ScaleToFit(width, height);
            image.SetAbsolutePosition(xPos, yPos);

            cb.AddImage(image);
        }

        /// <summary>
        /// Closes the stamper first so the temporary file is written, then the reader; returns the
        /// temporary path for the caller to move over the original.
        /// </summary>
        public string End()
        {
            _stamper.Close();
            _reader.Close();

            return _newPdfPath;
        }


        /// <summary>
        /// Deletes the original, then moves the temporary file onto its name. A failed move is
        /// retried after a one-second pause, and the third failure is rethrown, so the wait lasts
        /// up to three seconds and the original is already gone by then. Nothing happens when both
        /// paths are equal.
        /// </summary>
        private static void ReplaceFile(string tempFilePath, string documentPath)
        {
            if (tempFilePath != documentPath)
            {

                File.Delete(documentPath);

                bool ok = false;
                int n = 0;

                while (!ok)
                {
                    try
                    {
                        File.Move(tempFilePath, documentPath);
                        ok = true;
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        n++;
                        if (n >= 3)
                            throw;
                    }//catch
                }//while
            }//if tempFilePath!=documentPath
        }

        /// <summary>
        /// Opens the source for reading and creates the underscore-suffixed output; any existing
        /// file of that name is overwritten.
        /// </summary>
        public PdfManipulateur(string pdf)
        {
            _pdfPath = pdf;
            _newPdfPath = pdf + "_";

            _reader = new PdfReader(pdf);
            _stamper = new PdfStamper(_reader,
                    new FileStream(_newPdfPath, FileMode.Create));
        }

        #region Paragraphe Section

        /// <summary>
        /// Flattens the text tree into phrases and flows them into a column whose top-left corner
        /// is xPos, yPos: the box spans from yPos - height to yPos and from xPos to xPos + width.
        /// Go is called once, so text that overflows the box is left out.
        /// </summary>
        public void EcrireParagraphe(int pageNumber, float xPos, float yPos, float height, float width, PdfManipulateur.TextStructure text)
        {
            List<Phrase> listePhrases = GetPhrases(text);//=> parcours de l'arbos de style avec création des Phrases

            PdfContentByte content = _stamper.GetOverContent(pageNumber); //recupere le contenue du stamper

            ColumnText column = new ColumnText(content);
            column.SetSimpleColumn(xPos, yPos - height, xPos + width, yPos);
            // Leading starts at -1 so the first phrase's leading always replaces it; the largest
            // phrase leading wins.
            column.Leading = -1;
            // Alignment comes from the root node's style only.
            column.Alignment = text.style.alignment;

            foreach (Phrase phrase in listePhrases)//assingne nouveau interligne
            {
                if (phrase.Leading > column.Leading)
                    column.Leading = phrase.Leading;
                column.AddText(phrase);
            }
            column.Go();//ecris le contenu
        }


        /// <summary>
        /// Maps family names case-insensitively to four standard iTextSharp families, defaulting to
        /// Helvetica, then adds the italic, bold and underline flags; for example, italic and bold
        /// gives Font.ITALIC plus Font.BOLD.
        /// </summary>
        private Font GetFont(PdfManipulateur.TextStyle style)
        {
            int baseFont = Font.HELVETICA;// = "helvetica" par défaut

            if (string.Equals(style.fontFamily, "courier", StringComparison.InvariantCultureIgnoreCase)) 
                baseFont = Font.COURIER;// = "courier"
            else if (string.Equals(style.fontFamily, "helvetica", StringComparison.InvariantCultureIgnoreCase))
                baseFont = Font.HELVETICA;// = "helvetica"
            else if (string.Equals(style.fontFamily, "symbol", StringComparison.InvariantCultureIgnoreCase))
                baseFont = Font.SYMBOL;// = "symbol"
            else if (string.Equals(style.fontFamily, "times-new-roman", StringComparison.InvariantCultureIgnoreCase))
                baseFont = Font.TIMES_ROMAN;
            else 
                baseFont = Font.HELVETICA;

            BaseColor color = GetColor(style.textColor);
            int iStyle = Font.NORMAL;

            if (string.Equals(style.fontStyle, "italic", StringComparison.InvariantCultureIgnoreCase))
                iStyle += Font.ITALIC;
            if (string.Equals(style.fontWeight, "bold", StringComparison.InvariantCultureIgnoreCase))
                iStyle += Font.BOLD;
            if (style.textUnderline)
                iStyle += Font.UNDERLINE;

            return new Font(baseFont, style.fontSize, iStyle, color);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null, "Black" or any unlisted name gives black.
        /// </summary>
        private BaseColor GetColor(string color)
        {
            BaseColor result = BaseColor.Black;

            switch (color)
            {
                case "black": result = BaseColor.Black; break;
                case "blue": result = BaseColor.Blue; break;
                case "cyan": result = BaseColor.Cyan; break;
                case "dark-gray": result = BaseColor.DarkGray; break;
                case "gray": result = BaseColor.Gray; break;
                case "green": result = BaseColor.Green; break;
                case "light-gray": result = BaseColor.LightGray; break;
                case "magenta": result = BaseColor.Magenta; break;
                case "orange": result = BaseColor.Orange; break;
                case "red": result = BaseColor.Red; break;
                case "yellow": result = BaseColor.Yellow; break;
                case "white": result = BaseColor.White; break;
            }
            return result;
        }

        /// <summary>
        /// Always returns a single phrase. A root with text becomes one phrase in its own font;
        /// otherwise the children are flattened into chunks that keep their own fonts, while the
        /// root style still sets the phrase's font and leading.
        /// </summary>
        private List<Phrase> GetPhrases(PdfManipulateur.TextStructure text)
        {
            /// <summary>Identification du style du texte du paragraphe /// FontFamily=(arial), FontSize=12pt, textDecoration=underline,textColor=green,textAlign=center,Interligne=14</summary>
            List<Phrase> listePhrases = new List<Phrase>();

            if (!string.IsNullOrEmpty(text.text))
            {
                Phrase unePhrase = new Phrase();
                unePhrase.Font = GetFont(text.style);

                unePhrase.Leading = text.style.interligne * unePhrase.Font.Size;

                unePhrase.Add(new Chunk(text.text));
                listePhrases.Add(unePhrase);          
                            }
            else
            {
                Phrase unePhrase = new Phrase();
                unePhrase.Font = GetFont(text.style);
                unePhrase.Leading = text.style.interligne * unePhrase.Font.Size;
                List<Chunk> LesChunks = new List<Chunk>();
                foreach (TextStructure child in text.children)
                {
                    LesChunks.AddRange(GetChunks(child));
                }

                foreach (Chunk chunk in LesChunks)
                {
                    unePhrase.Add(chunk);
                }
                listePhrases.Add(unePhrase);
            }

            return listePhrases;
        }

        /// <summary>
        /// Depth-first walk in child order: a node with non-empty text yields one chunk in its own
        /// style and its children are skipped, while an empty node contributes only its
        /// descendants.
        /// </summary>
        private List<Chunk> GetChunks(PdfManipulateur.TextStructure text)
        {
            List<Chunk> lesChunks = new List<Chunk>();
            if (!string.IsNullOrEmpty(text.text))
            {
                Chunk unChunk = new Chunk(text.text);
                unChunk.Font = GetFont(text.style);
                lesChunks.Add(unChunk);
            }
            else
            {
                foreach (TextStructure child in text.children)
                {
                    lesChunks.AddRange(GetChunks(child));
                }
            }

            return lesChunks;
        }
        #endregion
        #region Ligne Section

        /// <summary>
        /// Strokes a line of width 1 from xPos, yPos to urx, ury in the named color, or in black
        /// when the name is unknown.
        /// </summary>
        public void DrawLine(int pageNumber, float xPos, float yPos, float urx, float ury, string color)
        {
            PdfContentByte content = _stamper.GetOverContent(pageNumber);
            content.SetLineWidth(1F);
            content.SetColorStroke(GetColor(color));
            content.MoveTo(xPos, yPos);
            content.LineTo(urx, ury);
            content.Stroke();
        }

        /// <summary>
        /// Sets the outline color and a line width of 1; when fillColor is non-empty, the rectangle
        /// is filled in that color and outlined with FillStroke, otherwise it is only outlined. x,
        /// y is the lower-left corner.
        /// </summary>
        public void DrawBox(int pageNumber, float xPos, float yPos, float w, float h, string color, string fillColor)
        {
            PdfContentByte content = _stamper.GetOverContent(pageNumber);
            content.SetLineWidth(1F);
            content.SetColorStroke(GetColor(color));
            if (!string.IsNullOrEmpty(fillColor))
            {
                content.SetColorFill(GetColor(fillColor));
                content.Rectangle(xPos, yPos, w, h);
                content.FillStroke();
            }
            else
            {
                content.Rectangle(xPos, yPos, w, h);
                content.Stroke();
            }
        }

        #endregion

    }//class

        }//namespace
