using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

using Go2PDFCommon;

namespace ResidentSpooler
{
    /// <summary>
    /// Builds the ordered add-in chain once at construction; every later pass walks the list in the
    /// same load order, so each add-in sees the output of the ones before it.
    /// </summary>
    class PluginManager
    {
        private List<IPluginInterface> m_pluginList;
        private MainProgram m_mainWindow;
        public PluginManager(MainProgram mainWindow)
        {
            m_mainWindow = mainWindow;
            LoadPluginList(m_mainWindow.PluginsPath);
        }

        private void LoadPluginList(string pluginDirectory)
        {
            // The list is recreated before the directory check, so a missing add-in directory
            // still leaves the two built-in add-ins below.
            m_pluginList = new List<IPluginInterface>();
            if (Directory.Exists(pluginDirectory))
            {
                try
                {
                    foreach (string filename in Directory.GetFiles(pluginDirectory))
                    {
                        // A DLL is loaded only when the install INI file maps its name without
                        // extension to exactly "1" in the plugins section; any other value skips
                        // it.
                        if (filename.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase)
                            && SP_FileIni.SP_FileIni_ReadString(m_mainWindow.InstallIniFilePath, "plugins", System.IO.Path.GetFileNameWithoutExtension(filename)) == "1")
                        {
                            Assembly asm = Assembly.LoadFrom(filename);
                            foreach (Type type in asm.GetTypes())
                            {
                                if (type.IsPublic &&
                                    !type.IsAbstract)
                                {
                                    // The match is by interface name only, so a type that
                                    // implements an interface with the same simple name from
                                    // another assembly also passes, and the cast below then
                                    // throws.
                                    Type typeInterface = type.GetInterface(typeof(IPluginInterface).Name);
                                    if (typeInterface != null)
                                    {
                                        // Needs a public parameterless constructor; without one
                                        // the constructor is null and Invoke throws, which the
                                        // general catch below reports.
                                        ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                                        IPluginInterface newPlugin = (IPluginInterface)constructor.Invoke(null);
                                        newPlugin.Initialize(m_mainWindow, m_mainWindow.OutputDirectoryPath);
                                        m_pluginList.Add(newPlugin);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (PluginInitializationException ex)
                {
                    //On repropage une erreur d'initialisation
                    System.Windows.Forms.MessageBox.Show(ex.Message, Go2PDFCommon.modDoc2Post.AppName + " : Erreur",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    // Initialization errors are shown and then rethrown, which aborts
                    // construction; any other error is only shown, and add-ins already added stay
                    // in the list.
                    throw;
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show("Une erreur a eu lieu au chargement des plugins : " + e.Message, Go2PDFCommon.modDoc2Post.AppName + " : Erreur",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                
            }
            // The mail-merge add-in is always appended after the external ones, so it runs last
            // among them on every pass.
            IPluginInterface publipostagePlugin = new PluginPublipostage();
            publipostagePlugin.Initialize(m_mainWindow, m_mainWindow.OutputDirectoryPath);
            m_pluginList.Add(publipostagePlugin);

            if (SP_FileIni.SP_FileIni_ReadString(m_mainWindow.InstallIniFilePath, "plugins", "DriverLight") == "1")
            {
                IPluginInterface driverLightCreationPlugin = new DriverLightPlugin();
                driverLightCreationPlugin.Initialize(m_mainWindow, m_mainWindow.OutputDirectoryPath);
                m_pluginList.Add(driverLightCreationPlugin);
            }
        }

        public struct PluginApplicationResult
        {
            public bool PdfCreated;
            public ETransfertMode TransfertMode;
            public string[] outFilePathes;
            public DocumentData[] outFileDatas;
        }

        public PluginApplicationResult ApplyPlugins(string inputFile)
        {
            PluginApplicationResult result = new PluginApplicationResult();

            /*Déplacement du fichier dans le répertoire de traitement*/
            string outputFilePath = System.IO.Path.Combine(m_mainWindow.OutputDirectoryPath, Path.GetFileName(inputFile));
            // Copy then delete acts as a move that overwrites an existing file of the same name in
            // the output directory.
            File.Copy(inputFile, outputFilePath, true);
            File.Delete(inputFile);

            bool needConversion = false;

            foreach (IPluginInterface plugin in m_pluginList)
            {
                plugin.StartNewDocument();
            }

            /*Traitements des fichiers Postscripts*/
            foreach (IPluginInterface plugin in m_pluginList)
            {
                string outputFile = plugin.HandlePostscriptDocument(outputFilePath);
                // When an add-in returns a new path, the previous file is deleted and the next
                // add-in receives the new one; returning the same path keeps the file.
                if (!string.Equals(outputFile, outputFilePath))
                {
                    File.Delete(outputFilePath);
                    outputFilePath = outputFile;
                }
            }

            foreach (IPluginInterface plugin in m_pluginList)
            {
                // Every add-in is asked, with no early exit, so one true is enough to trigger a
                // single shared conversion.
                if (plugin.NeedPdfConversion()) needConversion = true;
            }

            DocumentInfo[] documentInfo =
            {
                new DocumentInfo
                {
                    documentPath = outputFilePath,
                    documentId = 0,
                }
            };

            /*Si un ou plusieurs plugins ont besoin de la conversion PDF, on appelle le plugin*/
            if (needConversion)
            {
                m_mainWindow.SetStepAsync("Conversion PDF", 60);
                // The PDF is named after the original input file, not after a path an add-in may
                // have renamed it to.
                string pdfOutputFilePath = Path.Combine(m_mainWindow.OutputDirectoryPath, Path.GetFileNameWithoutExtension(inputFile) + ".pdf");
                try
                {
                    modGhostScript.CallGScript(documentInfo[0].documentPath, pdfOutputFilePath, m_mainWindow.Options, modGhostScript.tGhostscriptDevice.PDF);
                }
                catch(Exception)
                {
                    //On affiche un message et on annule le traitement
                    MainProgram.ShowMessageBox("La conversion pdf a échoué (manque de mémoire ?). Essayez de fermer quelques applications et recommencez",
                                                    "Erreur", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    // The conversion failure is shown to the user and turned into a cancel, so
                    // nothing after this point runs; the add-ins end the document as cancelled.
                    foreach (IPluginInterface plugin in m_pluginList)
                        plugin.EndDocument(true);
                    throw new PluginCancelProcessingException();
                }

                File.Delete(documentInfo[0].documentPath);
                documentInfo[0].documentPath = pdfOutputFilePath;
                result.PdfCreated = true;

                foreach (IPluginInterface plugin in m_pluginList)
                {
                    if (plugin.NeedPdfConversion())
                    {
                        DocumentInfo[] outputDocs = plugin.HandlePdfDocuments(documentInfo);
                        // A file is deleted only when no returned document uses it any more; the
                        // add-in may return fewer or more documents than it received.
                        for (int i = 0; i < documentInfo.Length; i++)
                        {
                            if (!outputDocs.Any(d => string.Equals(documentInfo[i].documentPath, d.documentPath)))
                            {
                                File.Delete(documentInfo[i].documentPath);
                            }
                        }
                        documentInfo = outputDocs;
                    }
                }
            }

            /*à la fin de l'appel aux plugins, nous disposons de documentsInfo de documents terminés incluant les métadonnées.
             Mais elles ne sont pas remplies. Seuls les plugins sont en charge de ce remplissage.*/

            /*On boucle sur les plugins pour réupérer le mode de transfert des fichiers résultats (driver ou/et Xml)
            Le mode sera le plus élevé de ceux demandé par les plugins*/
            result.TransfertMode = ETransfertMode.ByDriver;
            foreach (IPluginInterface plugin in m_pluginList)
            {
                // The mode with the highest enum value wins, so the declaration order of
                // ETransfertMode sets the priority; for example, ByDriver(0) against
                // CreateXmlOnly(3) gives CreateXmlOnly.
                result.TransfertMode = (ETransfertMode)Math.Max((int)result.TransfertMode, (int)plugin.ForceTransfertMode());
            }

            /*On boucle sur les plugin si un d'entre eux à besoin de remplissage de données, nous remplissons les documents avec les valeurs standard */
            m_mainWindow.SetStepAsync("Génération des métadonnées", 80);
            // ByDriver and Nothing skip metadata generation, leaving documentData at its default.
            if(result.TransfertMode == ETransfertMode.ByResident || result.TransfertMode==ETransfertMode.ByResidentWithoutXml || result.TransfertMode==ETransfertMode.CreateXmlOnly)
            {
                foreach (IPluginInterface plugin in m_pluginList)
                {
                    if (plugin.NeedDataFilling())
                    {
                        for (int iter = 0; iter < documentInfo.Length; iter++)
                        {
                            // The first filling add-in gets fresh standard data; later ones add to
                            // what earlier ones set on the same document.
                            if (documentInfo[iter].documentData == null)
                            {
                                documentInfo[iter].documentData = PluginManager.FillStandardData();
                                // Company comes from a freshly built DocumentData, which
                                // FillStandardData never sets, so the identifier is the job number
                                // followed by the machine name.
                                documentInfo[iter].documentData.docInfo.IdDoc = documentInfo[iter].documentData.jobInfo.JobMsn + Go2PDFCommon.modDoc2Post.ComputerName
                                                                                + documentInfo[iter].documentData.docInfo.Company;
                            }
                            // DocumentInfo is a struct passed by value, so changes FillData makes
                            // to the fields of its parameter are not seen in documentInfo.
                            plugin.FillData(documentInfo[iter]);
                        }
                    }
                }
            }

            /*On boucle sur les plugins pour leur transmettre la fin de document*/
            foreach (IPluginInterface plugin in m_pluginList)
            {
                // A normal end; a failed PDF conversion above has ended the document as cancelled.
                plugin.EndDocument(false);
            }

            result.outFilePathes = new string[documentInfo.Length];
            result.outFileDatas = new DocumentData[documentInfo.Length];
            for(int iter=0; iter<documentInfo.Length; iter++)
            {
                result.outFilePathes[iter] = documentInfo[iter].documentPath;
                result.outFileDatas[iter] = documentInfo[iter].documentData;
            }

            return result;
        }
        public static DocumentData FillStandardData()
        {
            DocumentData d = new DocumentData();
            // The job number comes from the output directory and must convert to an int, or
            // Convert throws.
            d.jobInfo.JobMsn = Convert.ToInt32(Go2PDFCommon.modDoc2Post.Findfilemsn(MainProgram.StaticOutputDirectoryPath));
            d.jobInfo.JobDate = DateTime.Now;
            d.jobInfo.JobType = "Création";
            d.jobInfo.ServerName = modDoc2Post.ServeurName;
            d.docInfo.DocMsn = "1";
            d.docInfo.ComputerName = modDoc2Post.ComputerName;
            d.docInfo.Creator = System.Environment.UserName;
            return d;
        }
    }
}
