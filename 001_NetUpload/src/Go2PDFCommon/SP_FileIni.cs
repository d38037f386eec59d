using System.IO;

namespace Go2PDFCommon
{
    /// <summary>
    /// Reads INI values through IniFile; section and key names are compared without case.
    /// </summary>
    public static class SP_FileIni
    {
        /// <summary>
        /// Returns "" when the file, the section or the key is missing.
        /// </summary>
        public static string SP_FileIni_ReadString(string file, string section, string key)
        {
            if (!File.Exists(file))
                return "";
            IniFile ini = new IniFile(false);
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                ini.ReadFrom(fs);
            return ini.GetValue(section, key) ?? "";
        }
    }
}
