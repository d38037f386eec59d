/*
 * Decrypts a transfer settings ini file and parses it line by line into typed fields for the
 * general, FTP, HTTPS, proxy, copy-folder and web service sections. It also stores every key/value
 * line under its section so the indexer can return whole sections. All parsing runs in the
 * constructor, so an instance is either fully read or the constructor throws.
 */
using System;
using System.Collections.Generic;
using Go2PDFCommon;

namespace NetUpload
{
    /// <summary>
    /// Paramètres de transfert lus dans le fichier ini crypté
    /// </summary>
    internal class NetworkParameters
    {
        /// <summary>
        /// Set from MODE and UCP in the GENERAL section; they stay null when those keys are absent.
        /// </summary>
        internal string TransfertType;
        internal string CredentialProvider;

        private string m_ftpAddr;
        private string m_ftpLogin;
        private string m_ftpMdp;
        private string m_ftpDestPath;
        private string m_httpsUrl;
        private string m_httpsLogin;
        private string m_httpsPassword;
        private string m_httpsDestPath;
        private string m_copyFilePath;
        private string m_proxyAddr;
        /// <summary>
        /// Stays 0 when PROXYPORT is missing or empty.
        /// </summary>
        private int m_proxyPort;
        private string m_proxyLogin;
        private string m_proxyPassword;
        private string m_webServiceUrl;
        private PasswordMode m_proxyPasswordMode = PasswordMode.Default;
        private string m_webServiceLogin = null;
        private string m_webServicePassword = null;
        private bool m_reprises = false;
        /// <summary>
        /// Section name, then key, then value; key/value lines that appear before any header are
        /// stored under the empty-string section.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_values = new Dictionary<string, Dictionary<string, string>>();

        public NetworkParameters(string iniFilePath)
        {
            ReadTransfertArguments(iniFilePath);
        }

        public string FtpAddress { get { return m_ftpAddr; } }
        public string FtpLogin { get { return m_ftpLogin; } }
        public string FtpPassword { get { return m_ftpMdp; } }
        public string FtpDestinationPath { get { return m_ftpDestPath; } }
        public string HttpsUrl { get { return m_httpsUrl; } }
        public string HttpsLogin { get { return m_httpsLogin; } }
        public string HttpsPassword { get { return m_httpsPassword; } }
        public string HttpsDestinationPath { get { return m_httpsDestPath; } }
        public int ProxyPort { get { return m_proxyPort; } }
        public string ProxyAddress { get { return m_proxyAddr; } }
        public string ProxyLogin { get { return m_proxyLogin; } }
        public string ProxyPassword { get { return m_proxyPassword; } }
        public string WebServiceUrl { get { return m_webServiceUrl; } }
        public string WebServiceLogin { get { return m_webServiceLogin; } }
        public string WebServicePassword { get { return m_webServicePassword; } }
        public PasswordMode ProxyPasswordMode { get { return m_proxyPasswordMode; } }

        private void ReadTransfertArguments(string filePath)
        {
            string section = string.Empty;
            string content = modcryptage.DeCrypt_69_ToString(filePath, "CRYPT_KEY_PLACEHOLDER");
            // Splitting on each of '\r' and '\n' turns "a=1\r\nb=2" into "a=1", "" and "b=2"; the
            // empty entries are skipped below. Lines are not trimmed, so " FTPADR=x" matches no
            // key.
            string[] lines = content.Split(Environment.NewLine.ToCharArray());

            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line))
                    continue;

                if (line.StartsWith("["))
                {
                    // A header needs end > 2: "[FTP]" gives end 4 and section "FTP", while "[A]"
                    // is ignored and the previous section stays current; text after ']' is
                    // dropped.
                    int end = line.IndexOf(']');
                    if (end > 2)
                        section = line.Substring(1, end - 1);
                }
                else if (!line.StartsWith(";"))
                {
                    // Splits only at the first '=', so "URL=a?b=c" gives key "URL" and value
                    // "a?b=c"; lines with no '=' are skipped. Keys and section names are compared
                    // case-sensitively.
                    string[] pair = line.Split(new char[] { '=' }, 2);
                    if (pair.Length != 2)
                        continue;

                    if (section == "GENERAL")
                    {
                        if (pair[0] == "MODE") TransfertType = pair[1];
                        if (pair[0] == "UCP") CredentialProvider = pair[1];
                        // Resuming is enabled only by the exact value "1"; "true" or "yes" leave
                        // it false.
                        if (pair[0] == "REPRISES") m_reprises = pair[1] == "1";
                    }
                    if (section == "FTP")
                    {
                        if (pair[0] == "FTPADR") m_ftpAddr = pair[1];
                        else if (pair[0] == "FTPLOGIN") m_ftpLogin = pair[1];
                        else if (pair[0] == "FTPMDP") m_ftpMdp = pair[1];
                        else if (pair[0] == "FTPDESTPATH") m_ftpDestPath = pair[1];
                    }
                    if (section == "HTTPS")
                    {
                        if (pair[0] == "HTTPSURL") m_httpsUrl = pair[1];
                        else if (pair[0] == "HTTPSLOGIN") m_httpsLogin = pair[1];
                        else if (pair[0] == "HTTPSMDP") m_httpsPassword = pair[1];
                        else if (pair[0] == "HTTPSDESTPATH") m_httpsDestPath = pair[1];
                    }
                    else if (section == "PROXY")
                    {
                        if (pair[0] == "PROXYADR") m_proxyAddr = pair[1];
                        else if (pair[0] == "PROXYPORT")
                        {
                            // "8080" gives 8080; empty gives 0; any non-integer text throws
                            // InvalidIniFileException and aborts the whole parse.
                            if (string.IsNullOrEmpty(pair[1]))
                                m_proxyPort = 0;
                            else if (!int.TryParse(pair[1], out m_proxyPort))
                                throw new InvalidIniFileException();
                        }
                        else if (pair[0] == "PROXYLOGIN") m_proxyLogin = pair[1];
                        else if (pair[0] == "PROXYMDP") m_proxyPassword = pair[1];
                        else if (pair[0] == "PASSWORDMODE")
                        {
                            try
                            {
                                // Case-insensitive, so "ntlm" gives NTLM; Enum.Parse also accepts
                                // numeric text, so "2" gives Prompt, and an unknown name falls
                                // back to Default.
                                m_proxyPasswordMode = (PasswordMode)Enum.Parse(typeof(PasswordMode), pair[1], true);
                            }
                            catch (Exception)
                            {
                                m_proxyPasswordMode = PasswordMode.Default;
                            }
                        }
                    }
                    else if (section == "COPYFILE")
                    {
                        if (pair[0] == "PATH") m_copyFilePath = pair[1];
                    }
                    else if (section == "WEBSERVICE")
                    {
                        // WEBSERVICE and WEBSERVICE_V2 write the same URL field, so whichever URL
                        // line comes later in the file wins.
                        if (pair[0] == "URL") m_webServiceUrl = pair[1];
                    }
                    else if (section == "WEBSERVICE_V2")
                    {
                        if (pair[0] == "URL") m_webServiceUrl = pair[1];
                        else if (pair[0] == "LOGIN") m_webServiceLogin = pair[1];
                        else if (pair[0] == "PASSWORD") m_webServicePassword = pair[1];
                    }

                    if (!m_values.ContainsKey(section))
                        m_values.Add(section, new Dictionary<string, string>());
                    // Dictionary.Add throws ArgumentException when the same key appears twice in
                    // one section, so a duplicated key makes the constructor fail even though the
                    // typed fields were already set.
                    m_values[section].Add(pair[0], pair[1]);
                }
            }
        }

        public string CopyFilePath { get { return m_copyFilePath; } }

        public Dictionary<string, string> this[string key]
        {
            // An absent section throws KeyNotFoundException instead of returning null.
            get { return m_values[key]; }
        }

        public bool AutoriserReprises { get { return m_reprises; } }

        public class InvalidIniFileException : Exception
        {
            public InvalidIniFileException() { }
        }

        /// <summary>
        /// Parsed from PASSWORDMODE in the PROXY section; Default is used when the key is absent or
        /// its value cannot be parsed.
        /// </summary>
        internal enum PasswordMode
        {
            Default = 0,
            NTLM = 1,
            Prompt = 2,
        }
    }
}
