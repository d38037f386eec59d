/*
 * A test add-in that decides every callback from the text of mode.txt, read again and trimmed at
 * each use, so a test can change the behaviour between documents without restarting. Modes not
 * named in a method leave its default behaviour in place: the path goes back unchanged, the
 * documents pass through and the transfer mode is ByDriver.
 */
using System;
using System.IO;
using Go2PDFCommon;
using ResidentSpooler;

namespace TestPlugins
{
    /// <summary>
    /// Test add-in: does what plugins/mode.txt says at each document: a transfer mode to ask for,
    /// an exception to throw (Cancel, Stopped, Analysis; Init at start), Callback, Hold (keeps
    /// back the PDF it gets) or Fill (sets the dates of the document's data).
    /// </summary>
    public class ModePlugin : IPluginInterface
    {
        IMainProgram m_main;

        string Mode
        {
            // The file is read on every access; a missing mode.txt makes the call throw.
            get { return File.ReadAllText(Path.Combine(m_main.PluginsConfigurationPath, "mode.txt")).Trim(); }
        }

        public void Initialize(IMainProgram mainWindow, string outputPath)
        {
            m_main = mainWindow;
            // Initialize needs to be called before any other member, because Mode reads its path
            // from m_main.
            if (Mode == "Init")
                throw new PluginInitializationException("Licence du module absente");
        }

        public string HandlePostscriptDocument(string filePath)
        {
            switch (Mode)
            {
                case "Cancel": throw new PluginCancelProcessingException();
                case "Stopped": throw new PluginStoppedProcessingException("Document refusé");
                case "Analysis": throw new PluginFileAnalysisException();
                case "Callback":
                    // The copy sits next to the incoming file and overwrites any earlier
                    // rappel.ps, so the document passed to the callback stays separate from
                    // filePath.
                    string own = Path.Combine(Path.GetDirectoryName(filePath), "rappel.ps");
                    File.Copy(filePath, own, true);
                    MainProgram.CallbackForDocument(own, "Rappel");
                    break;
            }
            return filePath;
        }

        public ETransfertMode ForceTransfertMode()
        {
            ETransfertMode mode;
            // A text that names no ETransfertMode member, such as "Hold", falls back to ByDriver.
            return Enum.TryParse(Mode, out mode) ? mode : ETransfertMode.ByDriver;
        }

        public void FinalizePlugin() { }
        public DocumentInfo[] HandlePdfDocuments(DocumentInfo[] documents) { return Mode == "Hold" ? new DocumentInfo[0] : documents; }
        public bool NeedPdfConversion() { return Mode == "Hold"; }
        public void StartNewDocument() { }
        public void EndDocument(bool cancelled) { }
        public bool NeedDataFilling() { return Mode == "Fill"; }

        public void FillData(DocumentInfo documentInfo)
        {
            // The dates are fixed, so a test can compare them exactly: latest on 31 January at
            // 18:00, shortest on 15 January at 09:30.
            documentInfo.documentData.options.LatestDate = new DateTime(2027, 1, 31, 18, 0, 0);
            documentInfo.documentData.options.ShortestDate = new DateTime(2027, 1, 15, 9, 30, 0);
        }
    }
}
