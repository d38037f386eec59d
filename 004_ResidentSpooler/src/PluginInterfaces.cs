using System.Xml.Serialization;
using System.Windows.Forms;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// A value type: arrays of it are copied element by element, and a copy passed as an argument
    /// does not write back into the array.
    /// </summary>
    public struct DocumentInfo
    {
        public int documentId;
        public string documentPath;
        public DocumentData documentData;
    }

    /// <summary>
    /// The declaration order matters: the manager keeps the highest numeric value any add-in
    /// requests.
    /// </summary>
    public enum ETransfertMode
    {
        ByDriver,
        ByResident,
        ByResidentWithoutXml,
        CreateXmlOnly,
        Nothing
    }

    public interface IPluginInterface
    {
        /*Initialisation du plugin*/
        void Initialize(IMainProgram mainWindow, string outputPath);
        void FinalizePlugin();

        //Permet de traiter le fichier de spool Postscript avant que GS ne le convertisse
        string HandlePostscriptDocument(string filePath);

        //permet de traiter les fichier pdf avant que le plugin générant les méta-données ne soit appelé
        DocumentInfo[] HandlePdfDocuments(DocumentInfo[] documents);
        //Est-il nécessaire de convertir le fichier du spooler en pdf avant de l'envoyer à ce plugin ?
        bool NeedPdfConversion();

        //Est-il nécessaire de passer les informations via un fichier XML (avec au moins les en-têtes rxd)
        ETransfertMode ForceTransfertMode();

        //Pour une génération des méta-données, peut-être intéressant d'avoir une information de nouveau document
        void StartNewDocument();
        /// <summary>
        /// The manager passes true when the PDF conversion failed and the document was cancelled.
        /// </summary>
        void EndDocument(bool cancelled);
        //Si le plugin renvoit true, FillData sera appelé pour chaque document indépendament
        bool NeedDataFilling();

        //Initialise les données de transfert généralement appelé par driver en parcourant les fichiers.
        //Chaque plugin doit remplir ce qui le concerne. DocInfo (Doc1) peut être déjà rempli, si d'autres plugins remplissent et le font passer
        void FillData(DocumentInfo documentInfo);
    }
}
