/*
 * Stands in for the external driver by naming each print job itself. StartNewDocument clears the
 * stored name. HandlePostscriptDocument then takes the name from the job, passes it to the main
 * window and returns the path unchanged. FillData later copies that same name into the document's
 * data, so it must run after HandlePostscriptDocument to receive a name.
 */
using System;
using System.IO;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// Light replacement of the external driver: the resident program makes the document itself
    /// (PDF, XML data, package). Loaded when install.ini has [plugins] DriverLight=1.
    /// </summary>
    class DriverLightPlugin : IPluginInterface
    {
        private IMainProgram m_mainWindow;
        private string m_documentName;

        public void Initialize(IMainProgram mainWindow, string outputPath)
        {
            // outputPath is not stored; this plugin writes no files of its own.
            m_mainWindow = mainWindow;
        }

        public void FinalizePlugin()
        {
        }

        /// <summary>
        /// The document's name is the job's %%Title: comment, else the file name without extension.
        /// </summary>
        public string HandlePostscriptDocument(string filePath)
        {
            m_documentName = ReadTitle(filePath);
            if (string.IsNullOrEmpty(m_documentName))
                m_documentName = Path.GetFileNameWithoutExtension(filePath);
            m_mainWindow.SetDocumentTypeAsync(m_documentName);
            // The PostScript file is handed on unchanged; only the name is taken from it.
            return filePath;
        }

        private static string ReadTitle(string filePath)
        {
            using (StreamReader sr = new StreamReader(filePath, System.Text.Encoding.Default))
            {
                string line;
                // Only the header is scanned: reading stops at %%EndComments, so a title after
                // that line is ignored.
                while ((line = sr.ReadLine()) != null && !line.StartsWith("%%EndComments"))
                {
                    if (line.StartsWith("%%Title:"))
                        return line.Substring("%%Title:".Length).Trim().Trim('(', ')');
                }
            }
            return null;
        }

        public DocumentInfo[] HandlePdfDocuments(DocumentInfo[] documents)
        {
            return documents;
        }

        public bool NeedPdfConversion()
        {
            // Returning true asks the host for a PDF, since this plugin produces none itself.
            return true;
        }

        public ETransfertMode ForceTransfertMode()
        {
            return ETransfertMode.ByResident;
        }

        public void StartNewDocument()
        {
            m_documentName = null;
        }

        public void EndDocument(bool cancelled)
        {
        }

        public bool NeedDataFilling()
        {
            return true;
        }

        public void FillData(DocumentInfo documentInfo)
        {
            documentInfo.documentData.docInfo.DocName = m_documentName;
            // The stored name is used both as the document name and as the name shown to the user.
            documentInfo.documentData.displayName = m_documentName;
        }
    }
}
