using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// Built-in mail-merge add-in: splits a job into one document per letter, each letter starting
    /// with the separator text, and reads each letter's address. Active when publipostage.ini exists
    /// in the add-ins' configuration folder; otherwise it passes documents through.
    /// </summary>
    class PluginPublipostage : IPluginInterface
    {
        private IMainProgram m_mainWindow;
        private List<PSSection> m_letters = new List<PSSection>();
        private PSExtractor.BoundingBox m_addressBox;

        public void Initialize(IMainProgram mainWindow, string outputPath)
        {
            m_mainWindow = mainWindow;
        }

        public void FinalizePlugin()
        {
        }

        private string ConfigurationFile
        {
            get { return Path.Combine(m_mainWindow.PluginsConfigurationPath, "publipostage.ini"); }
        }

        private double ReadNumber(string key)
        {
            double value;
            string text = SP_FileIni.SP_FileIni_ReadString(ConfigurationFile, "publipostage", key);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// One section per occurrence of the separator, in page order, from its line down to just
        /// above the next occurrence (or the end of the page before it, when it is on a later page),
        /// the last one to the end of the document.
        /// </summary>
        public string HandlePostscriptDocument(string filePath)
        {
            m_letters.Clear();
            if (!File.Exists(ConfigurationFile))
                return filePath;

            string separator = SP_FileIni.SP_FileIni_ReadString(ConfigurationFile, "publipostage", "Separateur");
            m_addressBox = new PSExtractor.BoundingBox(0, ReadNumber("AdresseX"), ReadNumber("AdresseY"), ReadNumber("AdresseLargeur"), ReadNumber("AdresseHauteur"));
            if (string.IsNullOrEmpty(separator))
                return filePath;

            PSExtractor extractor = new PSExtractor(filePath);
            extractor.HeightHeader = ReadNumber("HauteurEntete");
            extractor.HeightFooter = ReadNumber("HauteurPied");

            List<PSExtractor.BoundingBox> found = new List<PSExtractor.BoundingBox>();
            for (int page = 1; page <= extractor.NbPages; page++)
            {
                double top = extractor.PageSizeY - extractor.HeightHeader;
                PSExtractor.BoundingBox box;
                while ((box = extractor.FindInBox(new PSExtractor.BoundingBox(page, 0, extractor.HeightFooter, extractor.PageSizeX, top - extractor.HeightFooter), separator, StringComparison.Ordinal)) != PSExtractor.EmptyBox)
                {
                    found.Add(box);
                    top = box.yPosition - 0.5;
                }
            }

            for (int i = 0; i < found.Count; i++)
            {
                PSSection letter = new PSSection();
                letter._extractor = extractor;
                letter.name = "Lettre " + (i + 1);
                letter.pageStart = found[i].page;
                letter.positionYStart = found[i].yPosition;
                if (i + 1 == found.Count)
                {
                    letter.pageEnd = extractor.NbPages;
                    letter.positionYEnd = extractor.HeightFooter;
                }
                else if (found[i + 1].page == found[i].page)
                {
                    letter.pageEnd = found[i].page;
                    letter.positionYEnd = found[i + 1].yPosition + 0.5;
                }
                else
                {
                    letter.pageEnd = found[i + 1].page - 1;
                    letter.positionYEnd = extractor.HeightFooter;
                }
                m_letters.Add(letter);
            }
            return filePath;
        }

        /// <summary>
        /// One PDF per letter; documentId is the letter's index.
        /// </summary>
        public DocumentInfo[] HandlePdfDocuments(DocumentInfo[] documents)
        {
            if (m_letters.Count == 0)
                return documents;

            DocumentInfo[] letters = new DocumentInfo[m_letters.Count];
            for (int i = 0; i < m_letters.Count; i++)
            {
                letters[i].documentId = i;
                letters[i].documentPath = PdfManipulateur.DuplicateDocument(documents[0].documentPath, m_letters[i].pageStart, m_letters[i].pageEnd);
            }
            return letters;
        }

        public bool NeedPdfConversion()
        {
            return m_letters.Count > 0;
        }

        public ETransfertMode ForceTransfertMode()
        {
            return m_letters.Count > 0 ? ETransfertMode.ByResident : ETransfertMode.ByDriver;
        }

        public void StartNewDocument()
        {
            m_letters.Clear();
        }

        public void EndDocument(bool cancelled)
        {
            m_letters.Clear();
        }

        public bool NeedDataFilling()
        {
            return m_letters.Count > 0;
        }

        /// <summary>
        /// The letter's address is read in the address box and checked (SaisieAdresse when invalid).
        /// </summary>
        public void FillData(DocumentInfo documentInfo)
        {
            PSSection letter = m_letters[documentInfo.documentId];
            MainProgram.AssignerAdresseDestinataireDepuisLignesAdresse(documentInfo.documentData.adresseDestinataire, letter.GetTextInBox(m_addressBox), false);
            documentInfo.documentData.docInfo.DocName = letter.Name;
            documentInfo.documentData.displayName = letter.Name;
        }
    }
}
