using Go2PDFCommon;
using ResidentSpooler;

namespace StampPlugin
{
    /// <summary>
    /// Example add-in: stamps a line of text on the first page of each PDF, and has the resident
    /// program package and send the documents.
    /// </summary>
    public class StampPlugin : IPluginInterface
    {
        public void Initialize(IMainProgram mainWindow, string outputPath) { }
        public void FinalizePlugin() { }
        public string HandlePostscriptDocument(string filePath) { return filePath; }
        public bool NeedPdfConversion() { return true; }

        public DocumentInfo[] HandlePdfDocuments(DocumentInfo[] documents)
        {
            foreach (DocumentInfo document in documents)
                PdfManipulateur.TextTag(document.documentPath, 40, 40, "COPIE CONFORME");
            return documents;
        }

        public ETransfertMode ForceTransfertMode() { return ETransfertMode.ByResident; }
        public void StartNewDocument() { }
        public void EndDocument(bool cancelled) { }
        public bool NeedDataFilling() { return false; }
        public void FillData(DocumentInfo documentInfo) { }
    }
}
