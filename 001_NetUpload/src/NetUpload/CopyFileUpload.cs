/*
 * Implements IFileUploader by copying the file into a folder. The folder comes from the COPYFILE
 * PATH entry of the encrypted parameters or, when that is empty, from MADoutputfilepath in the
 * transfert section of the install ini file. Both constructors resolve it once the same way; one
 * parses the parameters itself and the other reuses a parsed NetworkParameters.
 */
using System.Collections.Generic;
using NetUpload.fileupload;
using Go2PDFCommon;
using System.IO;
using System.IO.Compression;
using System.Collections.Specialized;

namespace NetUpload
{
    public class CopyFileUpload : IFileUploader
    {
        string m_copyFilePath;
        bool m_reprises;

        /// <summary>
        /// Decrypts and parses the parameter file itself; the install file is opened only when no
        /// copy path is set there, so a missing install file throws only in that case.
        /// </summary>
        internal CopyFileUpload(string iniFilePath, string installFilePath)
        {
            NetworkParameters param = new NetworkParameters(iniFilePath);
       
            if (string.IsNullOrEmpty(param.CopyFilePath))
            {
                IniFile iniFile = new IniFile();
                using (FileStream fs = new FileStream(installFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    iniFile.ReadFrom(fs);

                m_copyFilePath = iniFile.GetValue("transfert", "MADoutputfilepath");
            }
            else m_copyFilePath = param.CopyFilePath;

            m_reprises = param.AutoriserReprises;
        }
        internal CopyFileUpload(NetworkParameters parameters, string installFilePath)
        {
            if (string.IsNullOrEmpty(parameters.CopyFilePath))
            {
                IniFile iniFile = new IniFile();
                using (FileStream fs = new FileStream(installFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    iniFile.ReadFrom(fs);

                m_copyFilePath = iniFile.GetValue("transfert", "MADoutputfilepath");
            }
            else m_copyFilePath = parameters.CopyFilePath;

            m_reprises = parameters.AutoriserReprises;
        }
        public void UploadFile(string filePath)
        {            
            string fileName = Path.GetFileName(filePath);
            // Only the file name is kept, so C:\tmp\x.pdf lands as x.pdf in the target folder;
            // File.Copy does not overwrite and throws IOException if that name already exists.
            File.Copy(filePath, Path.Combine(m_copyFilePath, fileName));
         }
        public bool Interactive
        {
            // Never interactive: the copy runs without any window.
            get { return false; }
        }
        public bool AutoriserReprises
        {
            get { return m_reprises; }
        }

        /// <summary>
        /// The owner window, options and credential providers are ignored because a local copy
        /// needs none of them.
        /// </summary>
        public void UploadFile(string filePath, IMainProgram ownerWindow)
        {
            UploadFile(filePath);
        }

        public void UploadFile(string filePath, IMainProgram ownerWindow, Dictionary<string, string> options)
        {
            UploadFile(filePath);
        }

        public void SetCredentialProvider(ICredentialProvider provider)
        {
            // rien à faire ici;
        }

        public void SetProxyCredentialProvider(IProxyCredentialProvider provider)
        {
            // rien à faire ici;
        }
    }
}
