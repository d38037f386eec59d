using System;
using System.Security;
using Microsoft.Win32;
using System.IO;

namespace NetUpload
{
    /// <summary>
    /// Défini un programme lié à une application et
    /// à un chemin d'install sur le poste client
    /// <para>(l'application à  besoin de fichier de configuration)</para>
    /// </summary>
    public class ProgramDefinition
    {
        private string _appName;
        private string _localHostName;
        private string _localUserName;
        private string _localUserPath;

        /// <summary>
        /// Nom de l'application
        /// </summary>
        public string AppName { get { return _appName; } }
        /// <summary>
        /// Chemin d'accès de l'application en local;
        /// </summary>
        public string LocalAppPath { get { return Path.Combine(_localUserPath, _appName); } }

        /// <summary>
        /// Créer un programme
        /// </summary>
        /// <param name="iniFile"></param>
        public ProgramDefinition(string iniFile)
        {
            // AppName comes from the [Customer] section of the given ini file. LocalAppPath
            // combines it with the user's roaming AppData folder. The host and user names are
            // captured once, at construction.
            _appName = Go2PDFCommon.SP_FileIni.SP_FileIni_ReadString(iniFile, "Customer", "AppName");
            _localHostName = Environment.MachineName;
            _localUserName = Environment.UserName;
            _localUserPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
    }
}
