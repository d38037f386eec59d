/*
 * Runs a resident Windows Forms spooler that picks up files appearing in a watched temporary
 * directory, passes each one through plugins and hands the packed results to an upload thread.
 * Initialize reads install.ini settings, resolves the configuration and output directories, and
 * exits the process when they cannot be resolved. Main then starts three background threads:
 * FileWatcher polls the directory and checks a monitored process, ThreadTraitementDocuments
 * dequeues files and calls GererFluxStandard, and the upload thread sends packages. _fileQueue,
 * m_currentFile and m_processingDocument are shared under m_waitLock, and worker threads reach the
 * form through BeginInvoke or Invoke. Upload events come back through the Notify methods, which
 * update the file list, move failed files aside and report the count of transferred documents once
 * nothing is queued or being processed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32;
using System.Globalization;
using System.Net;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// Acts as both the hidden progress window and the process-wide singleton: Initialize stores
    /// this instance in s_instance, and the static members all read their state through that field.
    /// </summary>
    public class MainProgram : System.Windows.Forms.Form, IMainProgram
    {
        #region Fields

        /// <summary>
        /// Built in Initialize; Main runs its Start method on the upload thread, and documents
        /// reach it through EnqueueFile in LaunchUpload and GererReprises.
        /// </summary>
        private ThreadUpload m_threadUpload;

        // cached for performance optimization
        private string m_doc2PostPath;
        /// <summary>
        /// Holds one of three values: the ExternalConfigDirectory from the install-directory
        /// install.ini, the first line of the page fetched when that value starts with "http", or
        /// the install path itself.
        /// </summary>
        private string m_configurationPath;
        /// <summary>
        /// Resolved by GetOutputPath; error.log, the reprises folder and the three-day cleanup all
        /// live here.
        /// </summary>
        private string m_outputDirectoryPath;    // output path of documents
        /// <summary>
        /// Set from GetGo2PdfTemporaryDirectory(true); both FileWatcher's polling and the
        /// FileSystemWatcher built in Main read this path.
        /// </summary>
        private string m_directoryToWatch;       // input path of documents
        /// <summary>
        /// Read from [transfert] ArchiveDirectory; an empty value turns ArchiveProcessedFiles off.
        /// </summary>
        private string m_archivePath;            // If not empty, documents are archived here
        /// <summary>
        /// Comma-separated process names from MonitorProcess; when set, FileWatcher ends the
        /// application once none of them runs in this session.
        /// </summary>
        private string m_processToMonitor;

        /// <summary>
        /// Copied from modOptions.Options near the end of Initialize, after ReadOptions has been
        /// attempted.
        /// </summary>
        private Go2PDFCommon.modOptions.tOptions m_options;

        /// <summary>
        /// Created last in Initialize with this form as host; ApplyPlugins turns each input file
        /// into output files and a transfer mode.
        /// </summary>
        private PluginManager m_pluginManager;

        /// <summary>
        /// Guards _fileQueue and m_processingDocument, and is also the wait object the processing
        /// thread sleeps on; OnFileCreated, FileWatcher and the requeue path pulse it after
        /// enqueuing.
        /// </summary>
        private object m_waitLock = new object();

        /// <summary>
        /// Set under m_waitLock when a file is dequeued and cleared after it is handled;
        /// _NotifyUploadQueueEmpty reads it under the same lock before reporting.
        /// </summary>
        private bool m_processingDocument = false;   // true if a document is currently processed

        // Singleton pattern
        private static MainProgram s_instance;

        // Packing tool
        Go2PDFCommon.modPacking m_packer;

        /// <summary>
        /// True only when ProgressWindow is exactly "1"; otherwise GererFluxStandard does not show
        /// the form on its own.
        /// </summary>
        private bool m_windowVisible;    // True if progress window can be shown
        /// <summary>
        /// Read in Initialize; the processing thread checks it before asking for the end-of-queue
        /// notice.
        /// </summary>
        private bool m_showNotifyUploadQueueEmpty = true;    // False if NotifyUploadQueueEmpty=0

        /// <summary>
        /// Static and shared across threads: incremented with Interlocked in NotifyFileComplete and
        /// read-and-reset to zero in _NotifyUploadQueueEmpty, so a burst of completions is reported
        /// as one total.
        /// </summary>
        private static int m_nbOkDocuments = 0;                  // number of terminated documents in this session

        /// <summary>
        /// When true, failed uploads are moved into ReprisePath and Main offers them again at
        /// startup through GererReprises.
        /// </summary>
        bool m_reprises = false;    // True pour afficher l'écran de reprises de documents non transférés

        // Queue of file to be processed
        Queue<string> _fileQueue = new Queue<string>();

        // Current file
        private string m_currentFile = null;

        /// <summary>
        /// Designer container, disposed in Dispose when disposing is true.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        /// <summary>
        /// Creates the resident spooler window and initializes its configuration.
        /// </summary>
        public MainProgram()
        {
            // Runs before InitializeComponent because it sets s_instance and may end the process
            // before any control exists; the form title it sets survives because
            // InitializeComponent assigns no Text to the form.
            Initialize();

            this.InitializeComponent();

            // The string overload appends to error.log in the output directory, which Initialize
            // has resolved by this point.
            _LogError("Program started");
        }

        #region Properties

        /// <summary>
        /// Output directory path
        /// </summary>
        public string OutputDirectoryPath
        {
            get
            {
                return this.m_outputDirectoryPath;
            }
        }

        /// <summary>
        /// Output directory path
        /// </summary>
        public static string StaticOutputDirectoryPath
        {
            get
            {
                // Reads through s_instance, so it throws NullReferenceException if used before
                // Initialize has stored the singleton.
                return s_instance.m_outputDirectoryPath;
            }
        }

        /// <summary>
        /// Output directory of archived files
        /// </summary>
        public string ArchiveDirectory
        {
            get
            {
                return m_archivePath;
            }
        }

        #region IMainProgram Members

        /// <summary>
        /// Indicates wether to archive processed documents
        /// </summary>
        public bool ArchiveProcessedFiles
        {
            get
            {
                // A null or empty archive path means no copy is made; GererFluxStandard checks
                // this before every archive copy.
                return !String.IsNullOrEmpty(m_archivePath);
            }
        }

        /// <summary>
        /// Options (read from install.ini)
        /// </summary>
        public Go2PDFCommon.modOptions.tOptions Options
        {
            get
            {
                return m_options;
            }
        }


        /// <summary>
        /// Path to standart location of plugins binaries
        /// </summary>
        public string PluginsPath
        {
            get
            {
                // Resolved under the install directory, whereas PluginsConfigurationPath below is
                // resolved under the configuration directory; the two differ when
                // ExternalConfigDirectory is set.
                return Path.Combine(m_doc2PostPath, "plugins");
            }
        }


        /// <summary>
        /// Path to location of plugins configuration files
        /// </summary>
        public string PluginsConfigurationPath
        {
            get
            {
                // Follows m_configurationPath, so plugin settings move with an external
                // configuration directory.
                return Path.Combine(m_configurationPath, "plugins");
            }
        }

        /// <summary>
        /// Path to services used to transfer documents
        /// </summary>
        public string MainAppPath
        {
            get
            {
                // Same value as m_doc2PostPath: the PATHINSTALL switch, or the executable's folder
                // when that switch is empty.
                return m_doc2PostPath;
            }
        }
        #region static Configuration caracteristics
        /// <summary>
        /// Configuration path
        /// </summary>
        public static string ConfigurationPath
        {
            get
            {
                // Static access through the singleton, valid only after Initialize has run.
                return s_instance.m_configurationPath;
            }
        }

        /// <summary>
        /// Path to install.ini used for transfers
        /// </summary>
        public string InstallIniFilePath
        {
            get
            {
                // Points into the configuration directory, while Initialize reads
                // ExternalConfigDirectory from the install.ini in the install directory; with an
                // external configuration these are two separate files.
                return Path.Combine(m_configurationPath, "install.ini");
            }
        }
        #endregion

        /// <summary>
        /// True if upload queue empty is notified
        /// </summary>
        public bool ShowNotifyUploadQueueEmpty
        {
            get
            {
                // Fixed after Initialize; the processing thread reads it after each document.
                return m_showNotifyUploadQueueEmpty;
            }
        }
        #endregion


        #endregion

        #region Initialization


        /// <summary>
        /// Initialisation 
        /// </summary>
        public void Initialize ()
        {
            // Initialise l'accès préalable au singleton
            s_instance = this;

            // Retrieve path to installation
            this.m_doc2PostPath = modArguments.CommandSwitch("PATHINSTALL", true);
            // An empty or absent PATHINSTALL switch falls back to the folder holding the
            // executable.
            if (String.IsNullOrEmpty(this.m_doc2PostPath))
                this.m_doc2PostPath = Application.StartupPath;

            // Check if we are already running
            if (!CheckSingleInstance())
            {
                // Another process with the same executable name runs in this session; with the
                // RESTARTING switch set to "1" the new instance polls every second until the other
                // one is gone, otherwise it shows an error and exits with code 1.
                if (!ShouldWaitForOtherToTerminate)
                {
                    MessageBox.Show("Le spouleur résident est déjà en fonctionnement", modDoc2Post.AppName + " : Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Environment.Exit ends the process at once, so nothing after this line runs
                    // for a second instance.
                    Environment.Exit(1);
                }

                // We are waiting for other instance to close
                do
                    Thread.Sleep(1000);
                while (!CheckSingleInstance()); // we retry every second
            }
            // initialisation du tool de packing
            this.m_packer = new modPacking(MainAppPath);

            // Read configuration Path
            this.m_configurationPath = SP_FileIni.SP_FileIni_ReadString(Path.Combine(MainAppPath, "install.ini"), "customer", "ExternalConfigDirectory");
            // Tested against the ExternalConfigDirectory value read from the install-directory
            // install.ini.
            if (!String.IsNullOrEmpty(this.m_configurationPath))
            {
                // Get configuration path fron network location
                if (m_configurationPath.StartsWith("http")) // ma meth de checking
                {
                    // A value starting with "http" is treated as a URL whose response body carries
                    // the real configuration path on its first line.
                    WebRequest req = WebRequest.Create(m_configurationPath);
                    // Any network or HTTP failure here is not caught and propagates out of the
                    // constructor to the try block in Main.
                    WebResponse res = req.GetResponse();
                    TextReader sr = new StreamReader(res.GetResponseStream());
                    string all = sr.ReadToEnd();
                    res.Close();
                    // Splitting on both CR and LF characters means a body "X:\conf" followed by
                    // CRLF and more text still yields "X:\conf" as values[0]; only that first
                    // entry is used.
                    string[] values = all.Split(Environment.NewLine.ToCharArray());
                    if (values.Length >= 1)
                        m_configurationPath = values[0];
                    else
                    {
                        MessageBox.Show("Impossible de récupérer le chemin du fichier de configuration", modDoc2Post.AppName + " : Erreur", MessageBoxButtons.OK);
                        Environment.Exit(1);
                    }
                }
            }
            else
                // Use default configuration path
                this.m_configurationPath = this.m_doc2PostPath;

            // Wait a bit and exit if no configuration is available
            int count = 0;
            // Polls every 6 seconds, at most 10 times, so startup waits up to one minute for the
            // configuration directory to appear.
            while (!Directory.Exists(m_configurationPath) && count < 10)
            {
                Thread.Sleep(6000);
                count++;
            }
            // Still missing after the wait, the application shows an error and exits with code 1.
            if (!Directory.Exists(m_configurationPath))
            {
                MessageBox.Show("Le répertoire contenant la configuration n'est pas accessible. L'application va se fermer", modDoc2Post.AppName + " : Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }

            // Get application name
            modDoc2Post.AppName = SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "customer", "AppName");

            // Path to input directory
            m_directoryToWatch = modGeneral.GetGo2PdfTemporaryDirectory(true);

            // Path to output directory
            m_outputDirectoryPath = GetOutputPath(modDoc2Post.AppName);
            // Checked before use because error.log, cleanup and reprises all depend on this path.
            if (m_outputDirectoryPath == null)
            {
                MessageBox.Show("Impossible de déterminer l'output path, arrêt", modDoc2Post.AppName + " : Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(1);
            }
            // A failure in ReadOptions is swallowed, so m_options is taken from whatever
            // modOptions.Options holds afterwards.
            try
            {
            // Get header and trailer information
            modOptions.ReadOptions();
            }
            catch (Exception)
            {
            }
            // Get process depending on transfert progran
            m_processToMonitor = SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "Customer", "MonitorProcess");

            // Show countries
            if (File.Exists(Path.Combine(m_configurationPath, "countries.xml")))
                FillCountries(Path.Combine(m_configurationPath, "countries.xml"));

            modDoc2Post.Uninstall_GUID = modDoc2Post.AppName;
            // Taken after ReadOptions so that Options reflects the values it read.
            this.m_options = modOptions.Options;

            // Check if upload queue should show notification of upload complete
            if (SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "customer", "NotifyUploadQueueEmpty").Equals("0"))
            {
                // Only the exact string "0" disables the notice; any other value keeps the default
                // true.
                m_showNotifyUploadQueueEmpty = false;
            }

            // Only the exact string "1" enables reprises; any other value, including an empty one,
            // disables them.
            if (SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "customer", "Reprises").Equals("1"))
                this.m_reprises = true;
            else
                this.m_reprises = false;
          

            // A failure to build the upload thread or its uploader is logged and startup
            // continues.
            try
            {
                m_threadUpload = new ThreadUpload(this);
                // The uploader is chosen from ini_resident.cry in the configuration directory
                // together with the configuration install.ini.
                m_threadUpload.SetUploader(NetUpload.UploaderFactory.GetUploader(Path.Combine(m_configurationPath, "ini_resident.cry"), InstallIniFilePath));
            }
            catch (Exception e)
            {
                _LogError(e);
            }

            // Runs once the output path is known; it deletes output files older than three days.
            CleanUpOutputPath();

            // Archive path
            this.m_archivePath = SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "transfert", "ArchiveDirectory");

            // Show window progress
            m_windowVisible = SP_FileIni.SP_FileIni_ReadString(Path.Combine(m_configurationPath, "install.ini"), "Customer", "ProgressWindow") == "1";

            // Created last so that the paths and options it may read through IMainProgram are
            // already set.
            this.m_pluginManager = new PluginManager(this);

            // The window title becomes the AppName read from the configuration install.ini.
            this.Text = modDoc2Post.AppName;
        }


        #endregion

        #region Callbacks
        /// <summary>
        /// Document processing is initiated here. This method should return as fast as possible. Actual document treatment
        /// Should be done in a separate queue processing thread
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnFileCreated(Object source, FileSystemEventArgs e)
        {

            // Runs on a FileSystemWatcher event thread and only enqueues, so slow processing never
            // blocks event delivery; the Contains test collapses repeated events for one path into
            // a single queue entry.
            try
            {
                string filePath = e.FullPath;
                // Enqueue the file if it is not already enqueued
                Monitor.Enter(m_waitLock);

                // Unlike FileWatcher, this test does not exclude m_currentFile, so a file created
                // again under the name being processed is queued once more.
                if (!_fileQueue.Contains(filePath))
                    _fileQueue.Enqueue(filePath);


                // PulseAll wakes the processing thread if it is waiting on an empty queue.
                Monitor.PulseAll(m_waitLock);
                Monitor.Exit(m_waitLock);
            }
            catch (Exception f)
            {
                // Failures are shown and logged, and later events are still handled.
                ErrorMessage(f.StackTrace, string.Format(modDoc2Post.AppName + " : Erreur '{0}' à l'exécution", f.Message), MessageBoxButtons.OK, MessageBoxIcon.Error);

                _LogError(f);
            }
        }

        /// <summary>
        /// Thread callback for document process
        /// </summary>
        private static void ThreadTraitementDocuments()
        {
            // Never leaves the loop; the thread ends only when Main aborts it or the process
            // exits, since it is a background thread.
            while (true)
            {
                try
                {
                    Monitor.Enter(s_instance.m_waitLock);

                    bool go = true;
                    // Waits only when the queue is empty; Monitor.Wait releases m_waitLock while
                    // asleep and takes it back before returning.
                    if (s_instance._fileQueue.Count == 0)
                        go = Monitor.Wait(s_instance.m_waitLock);

                    // The count is tested again after waking, because a pulse does not guarantee
                    // that an item is still there.
                    if (go && s_instance._fileQueue.Count > 0)
                    {
                        s_instance.m_processingDocument = true;
                        // m_currentFile is set under the lock so that FileWatcher's check skips
                        // the file while it is being processed.
                        string filePath = s_instance._fileQueue.Dequeue();
                        s_instance.m_currentFile = filePath;
                        // The lock is released before the slow processing so producers can keep
                        // enqueuing in the meantime.
                        Monitor.Exit(s_instance.m_waitLock);

                        try
                        {
                            // Opening with FileShare.None fails while any other process still
                            // holds the file, for instance while it is still being written; the
                            // stream is closed at once and only serves as that test.
                            FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                         
                            fs.Close();
                            s_instance.GererFluxStandard(filePath);
                        }
                        catch (FileNotFoundException)
                        {
                            // Ignorer les fichiers non trouvés
                        }
                        catch (Exception)
                        {
                            // Opening a directory path throws as well; directories are dropped,
                            // while a file that could not be opened is put back in the queue and
                            // the thread sleeps one second before trying again.
                            if (Directory.Exists(filePath))
                            {
                                // Nothing to do. This is a directory, it is not part of the process
                            }
                            else
                            {
                                // This is a file that is already opened (being copied ?). We put it back in the queue but we
                                // wait some seconds
                                Monitor.Enter(s_instance.m_waitLock);

                                if (!s_instance._fileQueue.Contains(filePath))
                                    s_instance._fileQueue.Enqueue(filePath);

                                Monitor.PulseAll(s_instance.m_waitLock);
                                Monitor.Exit(s_instance.m_waitLock);

                                Thread.Sleep(1000);
                            }
                        }
                        // Reset after every attempt, whether the file was processed, ignored or
                        // requeued.
                        s_instance.m_currentFile = null;
                        s_instance.m_processingDocument = false;
                        // Uploads that ended while the document was still processed skipped their
                        // notice, which waits for the processing to be over: it is given now.
                        if (m_nbOkDocuments > 0 && s_instance.ShowNotifyUploadQueueEmpty)
                            s_instance.NotifyUploadQueueEmpty();
                    }
                    else
                        Monitor.Exit(s_instance.m_waitLock);
                }
                catch (Exception e)
                {
                    // ShowMessageBox waits until the box is dismissed; the loop then continues
                    // with the next file.
                    MainProgram.ShowMessageBox(e.Message, "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogError(e);
                }
            }
        }

        #region Message display
        /// <summary>
        /// Signature matching ErrorMessage so it can be posted with BeginInvoke.
        /// </summary>
        private delegate void ErrorMessageDelegate(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon);
        /// <summary>
        /// Must run on the UI thread; the form is shown and brought to the foreground through the
        /// user32 calls so the message box opens over other windows, even when the progress window
        /// is disabled.
        /// </summary>
        private void ErrorMessage(string message, string title, System.Windows.Forms.MessageBoxButtons buttons, System.Windows.Forms.MessageBoxIcon icon)
        {
            this.Show();
            SetForegroundWindow(this.Handle);
            SetActiveWindow(this.Handle);
            MessageBox.Show(message, title, buttons, icon);
        }

        /// <summary>
        /// Static interface to message box display
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="buttons"></param>
        /// <param name="icon"></param>
        /// <param name="wait"></param>
        public static void ShowMessageBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, bool wait)
        {
            // BeginInvoke needs the form's window handle, which Main forces into existence with
            // Show and Hide before any thread starts.
            IAsyncResult ar = s_instance.BeginInvoke(new ErrorMessageDelegate(s_instance.ErrorMessage), message, title, buttons, icon);

            if (wait)
            {
                // With wait true the caller blocks until the posted ErrorMessage returns, that is
                // until the user closes the box; called with wait from the UI thread itself, the
                // wait could not end because the posted call would never run.
                ar.AsyncWaitHandle.WaitOne();
            }
        }

        /// <summary>
        /// Static interface to message box display
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="buttons"></param>
        /// <param name="icon"></param>
        public static void ShowMessageBox(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // This overload always waits for the user to close the box.
            ShowMessageBox(message, title, buttons, icon, true);
        }
        #endregion
        #endregion

        #region Interface de progression (thread-save)
        /// <summary>
        /// Affiche l'interface de progression de manière asynchrone
        /// </summary>
        public void ShowAsync()
        {
            // Posted through s_instance, which is this same form, so Show runs on the UI thread.
            s_instance.BeginInvoke(new ShowAsyncDelegate(this.Show));
        }

        private delegate void ShowAsyncDelegate();

        private delegate void SetStepDelegate(string step, int percentage);
        /// <summary>
        /// Effectue une mise à jour asynchrone de la position dans le document
        /// </summary>
        /// <param name="step"></param>
        /// <param name="percentage"></param>
        public void SetStepAsync(string step, int percentage)
        {
            SetStepDelegate d = new SetStepDelegate(SetStep);
            // Returns at once; updates run on the UI thread in the order they were posted.
            this.BeginInvoke(d, step, percentage);
        }
        private delegate void SetDocumentTypeDelegate(string documentType);
        /// <summary>
        /// Met à jour le type du document
        /// </summary>
        /// <param name="documentType"></param>
        public void SetDocumentTypeAsync(string documentType)
        {
            SetDocumentTypeDelegate d = new SetDocumentTypeDelegate(SetDocumentType);
            this.BeginInvoke(d, documentType);
        }

        private void SetDocumentType(string documentType)
        {
            // Runs on the UI thread only, through SetDocumentTypeAsync.
            this.m_labelDocument.Text = documentType;
        }

        private void SetStep(string value, int percentage)
        {
            this.m_labelEtape.Text = value;
            // The progress bar keeps its default 0 to 100 range; callers pass 0, 10 or 90, and a
            // value outside the range would throw ArgumentOutOfRangeException.
            this.m_documentProgress.Value = percentage;
        }
        #endregion
        /// <summary>
        /// Traitement du document si le mode est un mode standard
        /// </summary>
        /// <param name="fileCreatedPath"></param>
        private void GererFluxStandard(string fileCreatedPath)
        {
            // Runs on the processing thread in a fixed order: show the progress window, archive a
            // copy, apply plugins, then for each output file rename it or write its XML, encrypt
            // and pack, delete the temporary files and queue the upload. Each plugin exception
            // type maps to its own message, and only unexpected exceptions are logged.
            try
            {
                if (s_instance.m_windowVisible)
                    s_instance.ShowAsync();
                // Archive le document s'il n'est pas verrouillé
                if (!File.Exists(fileCreatedPath))
                {
                    // Le document a été consommé par un autre programme
                    return;
                }

                // The archive copy overwrites any earlier archived file of the same name.
                if (ArchiveProcessedFiles)
                {
                    string p = Path.Combine(ArchiveDirectory, Path.GetFileName(fileCreatedPath));
                    File.Copy(fileCreatedPath, p, true);
                }


                // Traitement du document par l'application de base
                SetStepAsync("Reconnaissance du document", 10);

                // The result carries a transfer mode plus outFilePathes and outFileDatas, two
                // arrays read with the same index.
                PluginManager.PluginApplicationResult res = m_pluginManager.ApplyPlugins(fileCreatedPath);

                SetStepAsync("Transfert du document", 90);
                // In ByDriver mode each output file is handed to the external driver, one after
                // another, and nothing is packed here.
                if (res.TransfertMode == ETransfertMode.ByDriver)
                {
                    // We start the Driver process for each file that was created
                    foreach(string outFile in res.outFilePathes)
                        LancerDriver(outFile);
                }
                else if (res.TransfertMode != ETransfertMode.Nothing)
                {
                    // The loop runs over outFileDatas, so outFilePathes must have at least as many
                    // entries.
                    for (int i = 0; i < res.outFileDatas.Length; i++)
                    {
                        string xmlFilename = null;
                        // Generate XML file
                        if (res.outFileDatas[i] != null && res.TransfertMode != ETransfertMode.ByResidentWithoutXml)
                        {
                            // GenerateXmlFile renames the document and writes the new path back
                            // into the array through ref; the returned value is the XML file
                            // beside it.
                            xmlFilename = GenerateXmlFile(res.outFileDatas[i], ref res.outFilePathes[i]);

                        }
                        else
                        {                           
                            // Without XML data, a prefix from Findfilemsn and the computer name
                            // are put in front of the file name; for instance "C:\out\doc.pdf"
                            // with prefix "12" and computer "PC1" becomes "C:\out\12PC1doc.pdf".
                            string path = res.outFilePathes[i];
                            string prefix = modDoc2Post.Findfilemsn(OutputDirectoryPath);
                            string newpath = Path.Combine(Path.GetDirectoryName(path), prefix + modDoc2Post.ComputerName + Path.GetFileName(path));
                            // File.Move throws if a file with the new name already exists.
                            File.Move(path, newpath);
                            res.outFilePathes[i] = newpath;
                        }

                        // Package document and XML Data
                        if (res.TransfertMode == ETransfertMode.ByResident || res.TransfertMode == ETransfertMode.ByResidentWithoutXml)
                        {
                            // do the cryptage :
                            string cryptfilepath = modcryptage.CryptFileWithGnuPG(res.outFilePathes[i], m_doc2PostPath);
                            string packedFilePath;

                            // With XML the package holds both the XML and the encrypted document;
                            // otherwise only the encrypted document.
                            if (xmlFilename != null)
                                packedFilePath = m_packer.Pack(xmlFilename,cryptfilepath);

                            else
                                packedFilePath = m_packer.Pack(cryptfilepath);

                            // On essaye de supprimer les fichiers temporaires. On les efface dans tous les cas. Au pire cela chgera de nom la prochaine fois.

                            bool suppr = false; int nb = 0;
                            // The deletes are tried up to ten times, half a second apart; files
                            // still there after that are left behind.
                            while (suppr == false && nb < 10)
                            {
                                // File.Delete does not throw for a file that is already gone, so a
                                // retry after a partial success only repeats the deletes that
                                // failed.
                                try
                                {
                                    File.Delete(res.outFilePathes[i]);
                                    // When Pack returned the encrypted file's own path, that file
                                    // is the package and is kept.
                                    if (packedFilePath != cryptfilepath)
                                        File.Delete(cryptfilepath);
                                    if (xmlFilename != null)
                                        File.Delete(xmlFilename);
                                    suppr = true;
                                }
                                catch (Exception)
                                {
                                    nb++;
                                    Thread.Sleep(500);
                                }
                            }
                            // The display name defaults to the package file name and is replaced
                            // by the plugin's displayName when one is given.
                            string displayName = Path.GetFileName(packedFilePath);
                            if (res.outFileDatas[i] != null && !String.IsNullOrEmpty(res.outFileDatas[i].displayName))
                                displayName = res.outFileDatas[i].displayName;
                            // Plugin upload options are passed only when the plugin returned data
                            // for this index.
                            if (res.outFileDatas[i] != null)
                                LaunchUpload(packedFilePath, displayName, res.outFileDatas[i].uploadInfo);
                            else
                                LaunchUpload(packedFilePath, displayName);
                        }
                    }
                }
            }
            catch (PluginCancelProcessingException)
            {
                // Each of these messages waits for the user before processing goes on.
                ShowMessageBox("Le traitement du document a été annulé", modDoc2Post.AppName + " : Annulation", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (PluginStoppedProcessingException  fe) // the message is given in the exception
            {
                ShowMessageBox(fe.Message, "Traitement interrompu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (PluginFileAnalysisException)
            {
                ShowMessageBox("Une erreur a eu lieu lors de l'analyse du document", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // Only unexpected exceptions reach error.log; plugin exceptions are only shown.
                ShowMessageBox("Une erreur de type '" + e.Message + "' est survenue", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LogError(e);
            }

            // Reached after the catch blocks too, so the progress display is cleared after errors;
            // the early return for a vanished file skips this reset.
            SetStepAsync("", 0);
            SetDocumentTypeAsync("");
        }


        /// <summary>
        /// Starts AppName followed by "Driver.exe" from the install directory and waits for it to
        /// exit, so the processing thread handles no other file until the driver is done.
        /// </summary>
        private void LancerDriver(string fileCreatedPath)
        {
            ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo();
            si.FileName = Path.Combine(m_doc2PostPath, modDoc2Post.AppName + "Driver.exe");
            // used to be -PTMUB only
            si.Arguments = "-PDoc2PostOptionsPrinter -OUTPATH\"" + m_outputDirectoryPath + "\" -EXTPDF -IF\"" + Path.Combine(modGeneral.GetGo2PdfTemporaryDirectory(false),fileCreatedPath) + "\" -PATHINSTALL\"" + m_doc2PostPath + "\" -OPTIONPUB" + Path.GetDirectoryName(Application.ExecutablePath);
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            si.UseShellExecute = false;

            // Adds each entry of the current process's StartInfo environment that the new
            // StartInfo does not already hold; keys already present keep their values.
            foreach (DictionaryEntry de in Process.GetCurrentProcess().StartInfo.EnvironmentVariables)
            {
                string key = (string)de.Key;
                if (!si.EnvironmentVariables.ContainsKey(key))
                    si.EnvironmentVariables.Add(key, (string)de.Value);
            }
            // The using block releases the Process handle once WaitForExit returns.
            using (Process p = System.Diagnostics.Process.Start(si))
                p.WaitForExit();
        }

        /// <summary>
        /// Reads OutputPath from HKLM\SOFTWARE\Velvilia-Solutions\&lt;appName&gt;, replacing
        /// %username% with the current user name and creating the folder; any failure, including a
        /// missing key, falls back to a "working" subfolder of the temporary directory.
        /// </summary>
        private static string GetOutputPath(string appName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE"))
                using (RegistryKey sub = key.OpenSubKey("Velvilia-Solutions"))
                using (RegistryKey doc = sub.OpenSubKey(appName))
                {
                    string path = doc.GetValue("OutputPath").ToString();
                    
                    if (path.IndexOf("%username%") >= 0)
                    {
                         
                        path = path.Replace("%username%", System.Environment.UserName);
                        
                    }
                    
                    // CreateDirectory also creates any missing parent folders.
                    if (!Directory.Exists(path))
                        Directory.CreateDirectory(path);
                    return path;
                }
            }
            catch (Exception)
            {
                // si on arrive pas à determiner un répertoire de sortie, on utilise le répertoire temporaire "working"

                string path = Path.Combine(modGeneral.GetGo2PdfTemporaryDirectory(true),"working");

                // The fallback folder is created too, so the caller always receives an existing
                // directory.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                return path;
            }
        }


        /// <summary>
        /// Looks for other processes with the same executable name; processes in other logon
        /// sessions are ignored, so each session can run its own spooler.
        /// </summary>
        private bool CheckSingleInstance()
        {
            string procName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);

            Process[] processes = Process.GetProcessesByName(procName);
            Process currentProcess = Process.GetCurrentProcess();
            int currentProcessId = currentProcess.Id;

            int curSessionId = currentProcess.SessionId;

            foreach (Process process in processes)
            {
                // Returns false as soon as one other process of this name is found in the current
                // session.
                if (process.Id != currentProcessId && process.SessionId == curSessionId)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Renames the document to JobMsn plus computer name plus its old name, then writes an XML
        /// file with the same base name beside it and returns that XML path; "C:\o\a.pdf" with
        /// JobMsn 42 and computer "PC1" gives "C:\o\42PC1a.pdf" and "C:\o\42PC1a.xml". The adresse
        /// and notification elements are both nested inside options.
        /// </summary>
        private string GenerateXmlFile(DocumentData data, ref string baseFilePath)
        {
            string fromPath = baseFilePath;
            string toPath = Path.Combine(Path.GetDirectoryName(fromPath), data.jobInfo.JobMsn + modDoc2Post.ComputerName + Path.GetFileName(fromPath));
            // File.Move throws if the renamed target already exists.
            File.Move(fromPath, toPath);
            // data keeps the full new path, while the JobPath attribute written below holds only
            // the file name.
            data.jobInfo.JobPath = toPath;
            baseFilePath = toPath;

            string filename = Path.GetFileName(toPath);

            string file = Path.GetFileNameWithoutExtension(filename);
            file = Path.Combine(Path.GetDirectoryName(toPath),file+".xml");

            using (XmlTextWriter xwd = new XmlTextWriter(file, Encoding.UTF8))
            {
                xwd.Formatting = Formatting.Indented;
                xwd.WriteStartElement("job");

                xwd.WriteAttributeString("JobMsn", data.jobInfo.JobMsn.ToString());
                xwd.WriteAttributeString("JobPath", filename);
                xwd.WriteAttributeString("ServerName", data.jobInfo.ServerName);
                // Dates are written day first with a 24-hour clock and the invariant culture, so
                // the output does not vary with the machine's regional settings.
                xwd.WriteAttributeString("JobDate", data.jobInfo.JobDate.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                xwd.WriteAttributeString("Type", data.jobInfo.JobType);
                xwd.WriteAttributeString("Version", data.jobInfo.XmlVersion);
                // Each key of additionalInformation becomes an extra attribute after the fixed
                // ones, in the collection's order; the same pattern repeats for document and
                // options.
                foreach (string att in data.jobInfo.additionalInformation)
                {
                    xwd.WriteAttributeString(att, data.jobInfo.additionalInformation[att]);
                }

                xwd.WriteStartElement("document");
                xwd.WriteAttributeString("IdDoc", data.docInfo.IdDoc);
                xwd.WriteAttributeString("Modele_Name", data.docInfo.Modele_Name);
                xwd.WriteAttributeString("IdDest", data.docInfo.IdDest);
                xwd.WriteAttributeString("DocName", data.docInfo.DocName);
                xwd.WriteAttributeString("DocMsn", data.docInfo.DocMsn);
                xwd.WriteAttributeString("ComputerName", data.docInfo.ComputerName);
                // Size is the length in bytes of the renamed document.
                xwd.WriteAttributeString("Size", new FileInfo(toPath).Length.ToString());
                try
                {
                    // The page count is read from the PDF itself; if that fails, the count the
                    // plugin supplied is kept.
                    data.docInfo.NbPages = PdfManipulateur.NombreDePages(toPath);
                }
                catch (Exception)
                {
                    // if this is inaccurate, we keep the old value
                }
                xwd.WriteAttributeString("NbPages", data.docInfo.NbPages.ToString());
                xwd.WriteAttributeString("Company", data.docInfo.Company);
                xwd.WriteAttributeString("Creator", data.docInfo.Creator);
                xwd.WriteAttributeString("IdService", data.docInfo.IdService);
                foreach (string att in data.docInfo.additionalInformation)
                {
                    xwd.WriteAttributeString(att, data.docInfo.additionalInformation[att]);
                }

                xwd.WriteStartElement("options");
                xwd.WriteAttributeString("Filiere", data.options.Filiere);
                xwd.WriteAttributeString("Urgency", data.options.Urgency);
                xwd.WriteAttributeString("Workflow", data.options.Workflow);
                xwd.WriteAttributeString("Recto", data.options.RectoVerso ? "RV" : "R");
                xwd.WriteAttributeString("Color", data.options.Color ? "1" : "0");
                xwd.WriteAttributeString("Wrap", data.options.Wrap);
                xwd.WriteAttributeString("FDP", data.options.FDP);
                xwd.WriteAttributeString("Archiving", data.options.Archiving ? "1" : "0");
                // If no zipCode, deduce it from destination address if possible
                if (String.IsNullOrEmpty(data.options.ZipCode))
                {
                    // When no zip code is set, the first five characters of ligne6 are used if
                    // they are digits: "12345 TOWN" gives "12345"; the value is also written back
                    // into data.options.
                    if (!String.IsNullOrEmpty(data.adresseDestinataire.ligne6) &&
                        Regex.IsMatch(data.adresseDestinataire.ligne6, "^[0-9][0-9][0-9][0-9][0-9]"))
                        data.options.ZipCode = data.adresseDestinataire.ligne6.Substring(0, 5);
                }
                xwd.WriteAttributeString("ZipCode", data.options.ZipCode);
                // A missing country code defaults to "FR" and is stored back into data.options.
                if (String.IsNullOrEmpty(data.options.CountryCode))
                    data.options.CountryCode = "FR";
                xwd.WriteAttributeString("CountryCode", data.options.CountryCode);
                // An absent date becomes an empty attribute rather than a missing one.
                xwd.WriteAttributeString("LatestDate", data.options.LatestDate.HasValue ? data.options.LatestDate.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty);
                xwd.WriteAttributeString("ShortestDate", data.options.ShortestDate.HasValue ? data.options.ShortestDate.Value.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : string.Empty);
                xwd.WriteAttributeString("Filler1", data.options.Filler1);
                xwd.WriteAttributeString("Filler2", data.options.Filler2);
                xwd.WriteAttributeString("Filler3", data.options.Filler3);
                xwd.WriteAttributeString("Filler4", data.options.Filler4);
                xwd.WriteAttributeString("Filler5", data.options.Filler5);
                foreach (string att in data.options.additionalInformation)
                {
                    xwd.WriteAttributeString(att, data.options.additionalInformation[att]);
                }

                xwd.WriteStartElement("adresse");
                xwd.WriteAttributeString("ligne1", data.adresseDestinataire.ligne1);
                xwd.WriteAttributeString("ligne2", data.adresseDestinataire.ligne2);
                xwd.WriteAttributeString("ligne3", data.adresseDestinataire.ligne3);
                xwd.WriteAttributeString("ligne4", data.adresseDestinataire.ligne4);
                xwd.WriteAttributeString("ligne5", data.adresseDestinataire.ligne5);
                xwd.WriteAttributeString("ligne6", data.adresseDestinataire.ligne6);
                xwd.WriteAttributeString("ligne7", data.adresseDestinataire.ligne7);
                // Closes adresse, so notification becomes its sibling inside options.
                xwd.WriteEndElement();


                xwd.WriteStartElement("notification");
                xwd.WriteAttributeString("Step", "Transféré");
                xwd.WriteEndElement();
                // These three ends close options, document and job; leaving the using block then
                // closes the file.
                xwd.WriteEndElement();
                xwd.WriteEndElement();
                xwd.WriteEndElement();
            }
            return file;
        }


        private void LaunchUpload(string filePath, string displayName)
        {
            // Only queues the package on the upload thread and returns at once.
            m_threadUpload.EnqueueFile(filePath, displayName);
        }

        private void LaunchUpload(string filePath, string displayName, Dictionary<string, string> options)
        {
            m_threadUpload.EnqueueFile(filePath, displayName, options);
        }

        /// <summary>
        /// Runs every 5 seconds: enqueues files in the watched directory that have not been written
        /// for at least 10 seconds, then, if MonitorProcess is set, checks that one of the listed
        /// processes still runs in this session. This polling also picks up files whose Created
        /// event was missed or that arrived by rename.
        /// </summary>
        private static void FileWatcher()
        {
            bool bMonitoredProcessIsOver = false;
            while (!bMonitoredProcessIsOver)
            {
                // Traitement des fichiers déjà présents.
                // Ils sont potentiellement verrouillés, on envoie donc les fichiers qui n'ont pas été modifiés depuis au moins 10 secondes
                string[] filenames=null;
                try
                {
                    // GetFiles lists only the top level of the directory, so subfolders are not
                    // scanned.
                    filenames = Directory.GetFiles(s_instance.m_directoryToWatch);

                    if (filenames.Length > 0)
                    {
                        // Enqueue the file if it is not already enqueued
                        for (int i = 0; i < filenames.Length; i++)
                        {
                            // Il faut contrôler si le document a été modifié récemment
                            FileInfo fi = new FileInfo(filenames[i]);

                            // A file last written at 12:00:00 becomes eligible on the first scan
                            // after 12:00:10; files still being written keep a recent time and
                            // wait for a later scan.
                            if (fi.LastWriteTime < DateTime.Now.AddSeconds(-10)) // Le fichier est donc pas verrouillé
                            {
                                Monitor.Enter(s_instance.m_waitLock);

                                // The file being processed is skipped here, so a long-running
                                // document is not queued a second time.
                                if (!s_instance._fileQueue.Contains(filenames[i]) && filenames[i] != s_instance.m_currentFile)
                                    s_instance._fileQueue.Enqueue(filenames[i]);

                                // Pulse wakes one waiter, which is enough since only the
                                // processing thread waits on this lock.
                                Monitor.Pulse(s_instance.m_waitLock);
                                Monitor.Exit(s_instance.m_waitLock);
                            }
                        }
                    }
                }
                catch
                {
                }

                // Errors in the scan, such as a missing directory, are ignored, and the scan is
                // retried after this pause.
                Thread.Sleep(5000);

                // With MonitorProcess empty the loop never ends, and the application then runs
                // until the process is ended by other means.
                if (!String.IsNullOrEmpty(s_instance.m_processToMonitor))
                {
                    // Note: Utilisation du nom du processus contenu dans le fichier ini
                    string[] processNames = s_instance.m_processToMonitor.Split(',');
                    // The monitored program counts as alive if any listed name has a process in
                    // this session; names are not trimmed, so "a, b" looks for " b".
                    bool bIsAlive = false;
                    foreach (string procName in processNames)
                    {
                        int curSessionId = Process.GetCurrentProcess().SessionId;
                        Process[] processes = Process.GetProcessesByName(procName);
                        foreach(Process process in processes)
                        {
                            // current process should be in same session
                            if (process.SessionId == curSessionId)
                            {
                                bIsAlive = true;
                            }
                        }
                    }
                    // No listed process remains, so this pass is the last one and Application.Exit
                    // is posted below.
                    if (!bIsAlive) // process crashed or was stopped from task manager, we have to close resident spooler
                    {
                        lock (typeof(MainProgram))
                        {
                            bMonitoredProcessIsOver = true;
                        }
                    }
                }
            }

            // Run on the form's thread: Mono ends only the message loop of the thread that calls
            // Application.Exit.
            s_instance.BeginInvoke(new MethodInvoker(Application.Exit));
        }



        /// <summary>
        /// True only when the RESTARTING switch is exactly "1", telling a new instance to wait for
        /// the old one instead of exiting.
        /// </summary>
        private bool ShouldWaitForOtherToTerminate
        {
            get
            {
                string switchValue = modArguments.CommandSwitch("RESTARTING", false);
                return switchValue == "1";
            }
        }

        /// <summary>
        /// Deletes top-level files in the output directory whose last write is more than three days
        /// old, except Doc2PostLim.lst compared without case; a file written four days ago is
        /// removed, one written two days ago is kept. Errors on single files or on the listing are
        /// ignored.
        /// </summary>
        private void CleanUpOutputPath()
        {
            try
            {
                string[] fileList = Directory.GetFiles(this.OutputDirectoryPath);

                foreach (string file in fileList)
                {
                    if (String.Compare(Path.GetFileName(file), "Doc2PostLim.lst", true) != 0)
                    {
                        try
                        {
                            FileInfo fi = new FileInfo(file);
                            if (fi.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-3))
                                File.Delete(file);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region Gestion des adresses
        #region Redressement d'adresse
        /// <summary>
        /// Builds the address dialog with the country table and shows it modally only when IsValid
        /// is false; closing it without OK throws InvalidAdressException carrying the original
        /// lines, otherwise the possibly corrected lines are returned.
        /// </summary>
        public static string[] RedresserAdresse(string[] lignesAdresse)
        {
            SaisieAdresse sa = new SaisieAdresse(lignesAdresse, s_instance.GetCountries());

            if (!sa.IsValid())
            {
                DialogResult dr = sa.ShowDialog();
                if (dr != DialogResult.OK)
                    throw new InvalidAdressException(lignesAdresse);
            }

            return sa.LignesAdresse;
        }
        #endregion


        /// <summary>
        /// Same check as RedresserAdresse, skipped when skipVerification is true; LignesAdresse
        /// must hold at least seven entries, else the copies below throw IndexOutOfRangeException.
        /// </summary>
        public static void AssignerAdresseDestinataireDepuisLignesAdresse(DocumentData.Adresse adresseDestinataire, string[] lignesAdresse, bool skipVerification)
        {
            SaisieAdresse sa = new SaisieAdresse(lignesAdresse, s_instance.GetCountries());

            if (!skipVerification && !sa.IsValid())
            {
                DialogResult dr = sa.ShowDialog();
                if (dr != DialogResult.OK)
                    throw new InvalidAdressException(lignesAdresse);
            }
            
            adresseDestinataire.ligne1 = sa.LignesAdresse[0];
            adresseDestinataire.ligne2 = sa.LignesAdresse[1];
            adresseDestinataire.ligne3 = sa.LignesAdresse[2];
            adresseDestinataire.ligne4 = sa.LignesAdresse[3];
            adresseDestinataire.ligne5 = sa.LignesAdresse[4];
            adresseDestinataire.ligne6 = sa.LignesAdresse[5];
            adresseDestinataire.ligne7 = sa.LignesAdresse[6];
        }

        #region Country
        /// <summary>
        /// Maps an accent-free country name to its code; stays empty unless countries.xml exists in
        /// the configuration directory.
        /// </summary>
        private Dictionary<string, string> m_countries = new Dictionary<string, string>();

        /// <summary>
        /// Reads only the direct children of the root element named "country"; a country element
        /// missing its name or code attribute throws NullReferenceException, which Initialize does
        /// not catch.
        /// </summary>
        private void FillCountries(string filePath)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement elt = node as XmlElement;
                if (elt != null && elt.Name == "country")
                {
                    // l'encoding du fichier xml est forcé sur iso-8859-15, pour éviter les problèmes d'accents. il est nécessaire de reconvertir
                    // The accents are dropped ("RÉUNION" gives "REUNION"); a name met twice keeps
                    // its last code.
                    string sName = Regex.Replace(elt.Attributes["name"].Value.Normalize(NormalizationForm.FormD), @"\p{Mn}", "");
                    // The indexer assignment means that when a name occurs twice, the later code
                    // replaces the earlier one without error.
                    m_countries[sName] = elt.Attributes["code"].Value;
                }
            }
        }

        /// <summary>
        /// An empty table accepts every name; otherwise the lookup is exact and case-sensitive
        /// against accent-free keys, so callers must pass names in that stripped form.
        /// </summary>
        public static bool IsValidCountry(string countryName)
        {
            if (s_instance.m_countries.Count == 0)
                return true;
            else
                return s_instance.m_countries.ContainsKey(countryName);

        }

        #region IMainProgram Members
        /// <summary>
        /// Get countries with their codes
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, string> GetCountries()
        {
            return m_countries;
        }

        /// <summary>
        /// Get country code depending on country
        /// </summary>
        /// <param name="country"></param>
        /// <returns></returns>
        public string GetCountryCode(string country)
        {
            // The dictionary indexer throws KeyNotFoundException for a country not in the table.
            return this.m_countries[country];        
        }

        #endregion


        #endregion
        #endregion

        #region Gestion des reprises
        /// <summary>
        /// Moves the file into the reprises folder under the output directory, creating that folder
        /// first; File.Move throws if a file of the same name is already there.
        /// </summary>
        public void MoveIntoReprises(string filePath)
        {
            string repriseDirectory = this.ReprisePath;
            if (!Directory.Exists(repriseDirectory))
                Directory.CreateDirectory(repriseDirectory);
            string tmpFile = Path.Combine(repriseDirectory, Path.GetFileName(filePath));
            File.Move(filePath, tmpFile);
        }

        public string ReprisePath
        {
            get
            {
                // Lives under the output directory, so it follows the registry OutputPath or the
                // temporary fallback.
                return Path.Combine(m_outputDirectoryPath, "reprises");
            }
        }

        /// <summary>
        /// Opens the RepriseTransfert dialog when the folder holds files to offer; on OK,
        /// unselected files are deleted and selected ones are moved back into the output directory
        /// and queued for upload, with failures on single files ignored. It is also called after
        /// every completed upload, whatever m_reprises holds, and does nothing unless the folder
        /// exists.
        /// </summary>
        private void GererReprises()
        {
            // Collecte les fichiers en erreurs à la fin de la dernière exécution, et les reprends (on trie par date descendante)
            // Affiche une interface de choix
            if (Directory.Exists(ReprisePath))
            {
                RepriseTransfert rt = new RepriseTransfert(ReprisePath);
                if (rt.ReprisesDispo)
                {
                    DialogResult dr = rt.ShowDialog();

                    if (dr == DialogResult.OK)
                    {
                        // Déplacer dans le répertoire d'upload
                        foreach (string s in rt.UnselectedFiles)
                        {
                            File.Delete(s);
                        }

                        foreach (string s in rt.SelectedFiles)
                        {
                            try
                            {
                                string newPath = Path.Combine(this.OutputDirectoryPath, Path.GetFileName(s));
                                File.Move(s, newPath);

                                // The display name is the file name without its extension, since
                                // no plugin data survives for a resumed file.
                                m_threadUpload.EnqueueFile(newPath, Path.GetFileNameWithoutExtension(newPath));
                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The window is shown so the resumed uploads can be followed in the list.
                        Show();
                    }
                }
            }
        }
        #endregion

        #region Callbacks
        /// <summary>
        /// Callback for DocumentHandler
        /// </summary>
        /// <param name="docPath"></param>
        /// <param name="displayName"></param>
        public static void CallbackForDocument(string docPath, string displayName)
        {
            // Fill document information with default values
            DocumentData docData = PluginManager.FillStandardData();

            // Construct DocumentInfo
            DocumentInfo docInfo = new DocumentInfo();
            // Follows the ByResident path of GererFluxStandard with the standard data from
            // FillStandardData: write the XML, encrypt, pack, delete the inputs and queue the
            // upload, without the retry loop around the deletes.
            docInfo.documentData = docData;
            docInfo.documentPath = docPath;
            docInfo.documentId = 0;

            // Generate XML data based on documentData

            string xmlFilename = s_instance.GenerateXmlFile(docInfo.documentData, ref docPath);


            // cryptage du fichier
            string cryptfilepath = modcryptage.CryptFileWithGnuPG(docPath, s_instance.MainAppPath);



            string packedFilePath = s_instance.m_packer.Pack(xmlFilename, cryptfilepath);

            // On efface les deux fichiers d'origine
            File.Delete(xmlFilename);
            // docPath was rewritten through ref by GenerateXmlFile, so this deletes the renamed
            // document.
            File.Delete(docPath);
            File.Delete(cryptfilepath);

            // Upload package
            s_instance.LaunchUpload(packedFilePath, displayName);
        }

        #region IMainProgram Members

        public void NotifyFileAdded(string file, String displayName)
        {
            // Called from the upload thread; the list update is posted to the UI thread and this
            // method returns at once.
            this.BeginInvoke(new _NotifyFileAddedDelegate(_NotifyFileAdded), file, displayName);
        }

        public void NotifyFileComplete(string file)
        {
            // Counted atomically on the calling thread before marshalling; the total is read and
            // reset in _NotifyUploadQueueEmpty on the UI thread.
            Interlocked.Increment(ref m_nbOkDocuments);
            this.BeginInvoke(new _NotifyFileOperationDelegate(_NotifyFileComplete), file);
        }

        public void NotifyFileStarted(string file)
        {
            // Posted to the UI thread to mark the row as in progress.
            this.BeginInvoke(new _NotifyFileOperationDelegate(_NotifyFileStarted), file);
        }

        public void NotifyFileError(string file)
        {
            // Posted so that the move into reprises and the error box happen on the UI thread.
            this.BeginInvoke(new _NotifyFileOperationDelegate(_NotifyFileError), file);
        }

        public void NotifyUploadQueueEmpty()
        {
            // Only posts the request; whether anything is reported is decided on the UI thread
            // under m_waitLock.
            this.BeginInvoke(new _NotifyUploadQueueEmptyDelegate(_NotifyUploadQueueEmpty));
        }

        private delegate void _NotifyFileAddedDelegate(string file, String displayName);
        private void _NotifyFileAdded(string file, String displayName)
        {
           
            // The third sub-item holds the file name used to find the row later; the list has only
            // two columns, so that value is not displayed. Rows are matched by name alone, so
            // files sharing a name update together.
            m_filelist.Items.Add(new ListViewItem(new string[] { displayName, "Not Started" ,Path.GetFileName(file)}));
            
        }

        private delegate void _NotifyFileOperationDelegate(string file);
        private void _NotifyFileComplete(string file)
        {
            string filename = Path.GetFileName(file);
            for (int i = 0; i < m_filelist.Items.Count; i++)
            {
                // Every row with a matching file name is updated, not only the first.
                if (m_filelist.Items[i].SubItems[2].Text == filename)
                    m_filelist.Items[i].SubItems[1].Text = "Transféré";
            }
            // Called after each completion, so the reprises dialog can open while uploads are
            // still running.
            GererReprises();
        }

        private void _NotifyFileStarted(string file)
        {
            string filename = Path.GetFileName(file);
            for (int i = 0; i < m_filelist.Items.Count; i++)
            {
                if (m_filelist.Items[i].SubItems[2].Text == filename)
                    m_filelist.Items[i].SubItems[1].Text = "En cours";
            }
        }

        private delegate void _NotifyUploadQueueEmptyDelegate();
        /// <summary>
        /// Reports only when nothing is queued and no document is being processed; otherwise the
        /// processing thread asks again after its current file. Exchange reads the total and resets
        /// it at once, so three uploads finished during one document produce a single "3 documents
        /// transférés." The lock is released before the modal box so worker threads are not
        /// blocked.
        /// </summary>
        private void _NotifyUploadQueueEmpty()
        {
            Monitor.Enter(s_instance.m_waitLock);

            // confirmation that processing is over
            if (_fileQueue.Count == 0 && !m_processingDocument)
            {
                int nbOk = Interlocked.Exchange(ref m_nbOkDocuments, 0);
                Monitor.Exit(s_instance.m_waitLock);
                if (nbOk > 0)
                    ErrorMessage(string.Format("{0} documents transférés.", nbOk), "Transferts terminés", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The window is hidden whether or not a message was shown.
                Hide();
            }
            else
                Monitor.Exit(s_instance.m_waitLock);
        }

        private void _NotifyFileError(string file)
        {
            string filename = Path.GetFileName(file);
            for (int i = 0; i < m_filelist.Items.Count; i++)
            {
                if (m_filelist.Items[i].SubItems[2].Text == filename)
                    m_filelist.Items[i].SubItems[1].Text = "En erreur";
            }

            // With reprises enabled the failed file is moved aside before the message, so a later
            // GererReprises can offer it again.
            if (m_reprises) MoveIntoReprises(file);

            // Shown modally on the UI thread for each failed file.
            ErrorMessage("Erreur lors du transfert du document", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void MainProgram_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close is turned into a hide; only Application.Exit or a Windows shutdown
            // really closes the form, which keeps the handle that BeginInvoke and Invoke rely on.
            if (e.CloseReason != CloseReason.ApplicationExitCall && e.CloseReason != CloseReason.WindowsShutDown)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        #endregion
        #endregion

        #region Log

        private delegate void LogErrorDelegate(Exception e);
        public static void LogError(Exception e)
        {
            // Invoke blocks the calling thread until the entry has been written on the UI thread.
            s_instance.Invoke(new LogErrorDelegate(_LogError), e);
        }

        /// <summary>
        /// Appends the message, the stack trace and a separator to error.log in the output
        /// directory; FileMode.Append creates the file if it is missing, and any failure is shown
        /// in a message box instead.
        /// </summary>
        private static void _LogError(Exception e)
        {
            try
            {
                string file = Path.Combine(s_instance.OutputDirectoryPath, "error.log");
                using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write))
                {
                    // Closing the writer flushes its buffer before the stream is disposed, so the
                    // entry reaches the file.
                    TextWriter tw = new StreamWriter(fs);
                    tw.WriteLine(e.Message);
                    tw.WriteLine(e.StackTrace);
                    tw.WriteLine("----------------------------------------------------------");
                    tw.Close();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                s_instance.ErrorMessage(ex.StackTrace, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Same as the exception overload but writes a single message line before the separator.
        /// </summary>
        private void _LogError(String mess)
        {
            try
            {
                string file = Path.Combine(s_instance.OutputDirectoryPath, "error.log");
                using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write))
                {
                    TextWriter tw = new StreamWriter(fs);
                    tw.WriteLine(mess);
                    tw.WriteLine("----------------------------------------------------------");
                    tw.Close();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                s_instance.ErrorMessage(ex.StackTrace, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        #endregion

        public object ShowWindow(Delegate d, params object[] args)
        {
            // Runs the delegate synchronously on the UI thread and hands its return value back to
            // the calling thread.
            return this.Invoke(d, args);
        }

        /// <summary>
        /// Used by ErrorMessage to bring the form to the front before a message box opens.
        /// </summary>
        [DllImport("User32.dll")]
        static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll")]
        static extern int SetActiveWindow(IntPtr hWnd);

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar m_documentProgress;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label m_labelDocument;
        private System.Windows.Forms.Label m_labelEtape;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ListView m_filelist;
        private System.Windows.Forms.ColumnHeader filename;
        private System.Windows.Forms.ColumnHeader transfertStatus;
        #region Main
        // The main entry point for the application.
        private static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {

                // Runs Initialize, which may end the process for a second instance or a missing
                // configuration.
                MainProgram m = new MainProgram();

                // Trick to create windows handle
                m.Show();
                // Hidden right away so the window stays invisible until a document or a message
                // needs it.
                m.Hide();



                // Thread awake at each file created event, processing file if any
                Thread watcherThread = new Thread(new ThreadStart(FileWatcher));
                Thread processingThread = new Thread(new ThreadStart(ThreadTraitementDocuments));
                // The upload thread runs the Start method of the ThreadUpload built in Initialize.
                Thread uploadThread = new Thread(new ThreadStart(m.m_threadUpload.Start));

                // Thread are background to avoid waiting for shutdown
                watcherThread.IsBackground = true;
                // Background threads do not keep the process alive once the message loop ends.
                processingThread.IsBackground = true;
                uploadThread.IsBackground = true;

                watcherThread.Start();
                processingThread.Start();
                // All three threads start before the reprises dialog, so watching and processing
                // go on while that modal dialog is open.
                uploadThread.Start();
                                
                // Gestion de reprises de transfert
                if (m.m_reprises)
                        m.GererReprises();

                // Process watch
                FileSystemWatcher fw = new FileSystemWatcher(MainProgram.s_instance.m_directoryToWatch);
                // Files created before the handler below is attached are still found by
                // FileWatcher's polling.
                fw.EnableRaisingEvents = true;
                // Only Created events are handled; renamed or missed files are left to the polling
                // in FileWatcher.
                fw.Created += new FileSystemEventHandler(MainProgram.s_instance.OnFileCreated);

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // Runs the message loop with no main form until Application.Exit is called, which
                // FileWatcher posts when the monitored program is gone.
                Application.Run();

                // After the loop ends, the worker threads are aborted before Main returns.
                watcherThread.Abort();
                processingThread.Abort();
                uploadThread.Abort();
            }

            catch (PluginInitializationException)
            {
            }   
            catch (Exception e)
            {
                // A plugin initialization failure ends the program silently; any other exception
                // is logged to error.log.
                MainProgram._LogError(e);
            }
        }

        #endregion

        #region designer
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Standard designer disposal of the component container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.filename = new System.Windows.Forms.ColumnHeader();
            this.transfertStatus = new System.Windows.Forms.ColumnHeader();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.m_labelDocument = new System.Windows.Forms.Label();
            this.m_labelEtape = new System.Windows.Forms.Label();
            this.m_documentProgress = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.m_filelist = new System.Windows.Forms.ListView();
            this.label4 = new System.Windows.Forms.Label();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // filename
            // 
            this.filename.Text = "Nom du fichier";
            this.filename.Width = 292;
            // 
            // transfertStatus
            // 
            this.transfertStatus.Text = "État du transfert";
            this.transfertStatus.Width = 100;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.IsSplitterFixed = true;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.m_labelDocument);
            this.splitContainer1.Panel1.Controls.Add(this.m_labelEtape);
            this.splitContainer1.Panel1.Controls.Add(this.m_documentProgress);
            this.splitContainer1.Panel1.Controls.Add(this.label3);
            this.splitContainer1.Panel1.Controls.Add(this.label2);
            this.splitContainer1.Panel1.Controls.Add(this.label1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.m_filelist);
            this.splitContainer1.Panel2.Controls.Add(this.label4);
            this.splitContainer1.Size = new System.Drawing.Size(405, 300);
            this.splitContainer1.SplitterDistance = 114;
            this.splitContainer1.TabIndex = 0;
            // 
            // m_labelDocument
            // 
            this.m_labelDocument.AutoSize = true;
            this.m_labelDocument.Location = new System.Drawing.Point(111, 63);
            this.m_labelDocument.Name = "m_labelDocument";
            this.m_labelDocument.Size = new System.Drawing.Size(0, 13);
            this.m_labelDocument.TabIndex = 5;
            // 
            // m_labelEtape
            // 
            this.m_labelEtape.AutoSize = true;
            this.m_labelEtape.Location = new System.Drawing.Point(111, 38);
            this.m_labelEtape.Name = "m_labelEtape";
            this.m_labelEtape.Size = new System.Drawing.Size(0, 13);
            this.m_labelEtape.TabIndex = 4; 
            // 
            // m_documentProgress
            // 
            this.m_documentProgress.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.m_documentProgress.Location = new System.Drawing.Point(12, 88);
            this.m_documentProgress.Name = "m_documentProgress";
            this.m_documentProgress.Size = new System.Drawing.Size(381, 23);
            this.m_documentProgress.TabIndex = 3;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(41, 63);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(64, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Document";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(65, 38);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "Étape";
            // 
            // label1
            // 
            this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(91, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(222, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Traitement des documents";
            // 
            // m_filelist
            // 
            this.m_filelist.AutoArrange = false;
            this.m_filelist.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.filename,
            this.transfertStatus});
            this.m_filelist.Dock = DockStyle.Fill;
            this.m_filelist.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_filelist.Location = new System.Drawing.Point(0, 18);
            this.m_filelist.MultiSelect = false;
            this.m_filelist.Name = "m_filelist";
            this.m_filelist.ShowGroups = false;
            this.m_filelist.Size = new System.Drawing.Size(405, 164);
            this.m_filelist.TabIndex = 1;
            this.m_filelist.UseCompatibleStateImageBehavior = false;
            this.m_filelist.View = System.Windows.Forms.View.Details;
            // 
            // label4
            // 
            this.label4.Dock = System.Windows.Forms.DockStyle.Top;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(0, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(405, 18);
            this.label4.TabIndex = 0;
            this.label4.Text = "Fichiers en cours d\'envoi";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainProgram
            // 
            this.ClientSize = new System.Drawing.Size(405, 300);
            this.Controls.Add(this.splitContainer1);
            this.Name = "MainProgram";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainProgram_FormClosing);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        #endregion

    }
}
