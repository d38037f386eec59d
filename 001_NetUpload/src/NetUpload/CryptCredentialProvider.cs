/*
 * Stores the login and password in ucp-cfg.cry under the program definition's LocalAppPath, as a
 * small XML document encrypted by modcryptage with a fixed passphrase. Each RetrieveData call
 * first reloads that file if it exists. It then shows the login dialog when asked to, when the
 * last attempt was rejected, or when no username is known, and rewrites the file after OK.
 * setProgramDefinition must run before RetrieveData, since RetrieveData reads LocalAppPath from
 * it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

using Go2PDFCommon;

namespace NetUpload
{
    public class CryptCredentialProvider : ICredentialProvider
    {

        private ProgramDefinition _programDefinition;

        private string _password;
        private string _username;
        private bool _cancelled;
        string passPhrase;

        public CryptCredentialProvider()
        {
            passPhrase = "PASSPHRASE_PLACEHOLDER"; // can be any string
        }

        /// <summary>
        /// Builds an account element holding a username and a password element. InnerText escapes
        /// characters such as '&lt;' and '&amp;', so any input stays well-formed.
        /// </summary>
        private void createUserConfig(string username, string password, string filename) {
            //create xml data to crypt
            XmlDocument doc = new XmlDocument();
            // Create and insert the xml declaration
            XmlNode docNode = doc.CreateNode(XmlNodeType.XmlDeclaration, "", "");
            doc.AppendChild(docNode);

            // Create and insert a root element
            XmlElement rootNode = doc.CreateElement("account");
            XmlElement usernameElement = doc.CreateElement("username");
            XmlElement passwordElement = doc.CreateElement("password");
            usernameElement.InnerText = username;
            passwordElement.InnerText = password;
            rootNode.AppendChild(usernameElement);
            rootNode.AppendChild(passwordElement);
            doc.AppendChild(rootNode);


            string xmlData = doc.OuterXml;

            byte[] encryptedData = Go2PDFCommon.modcryptage.Crypt_69_ToBytes(System.Text.Encoding.UTF8.GetBytes(xmlData), passPhrase);

            // FileMode.Create overwrites the previous file, so only the latest login is kept.
            FileStream fs = new FileStream(filename, FileMode.Create);
            fs.Write(encryptedData, 0, encryptedData.Length);
            fs.Close();
        }

        /// <summary>
        /// The file must decrypt with the same passphrase and contain both elements. A missing
        /// element makes SelectSingleNode return null, and reading InnerText then throws.
        /// </summary>
        private void readUserConfig(string filename) {
          
            string data = Go2PDFCommon.modcryptage.DeCrypt_69_ToString(filename, passPhrase);

            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities referenced by
            // the decrypted text.
            doc.XmlResolver = null;
            doc.LoadXml(data);
            _username = doc.SelectSingleNode("/account/username").InnerText;
            _password = doc.SelectSingleNode("/account/password").InnerText;
        }
        
        public void RetrieveData(bool previousInvalid, bool forceDisplay) {
            string cfgFilename = Path.Combine(_programDefinition.LocalAppPath, "ucp-cfg.cry");
            
            if (!Directory.Exists(_programDefinition.LocalAppPath))
            {
                Directory.CreateDirectory(_programDefinition.LocalAppPath);
            }

            // Values from the file overwrite the in-memory ones on every call, so after a
            // cancelled dialog the stored login is still used next time.
            if (File.Exists(cfgFilename))
            {
                readUserConfig(cfgFilename);
            }
           
          
            // forceDisplay lets a caller reopen the dialog even when a saved login exists; the
            // one-argument overload passes false.
            if (forceDisplay || previousInvalid || string.IsNullOrEmpty(_username))
            {
                _cancelled = false;
                LoginPasswordDialog dlg = new LoginPasswordDialog();
                dlg.Login = _username;
                dlg.ErrorOccurred = previousInvalid;
                DialogResult result = dlg.ShowDialog();

                if (result == DialogResult.OK)
                {
                    _username = dlg.Login;
                    _password = dlg.Password;

                    createUserConfig(dlg.Login, dlg.Password, cfgFilename);
                }
                else
                {
                    _cancelled = true;
                }
                    
            }
            else
                //Nothing to do, username/password already valid.
                return;
        }

        public string GetLogin() {            
            return _username;
        }

        public string GetPassword() {
            return _password;
        }

        public bool Cancelled()
        {
            return _cancelled;
        }

        public void RetrieveData(bool previousInvalid)
        {
            RetrieveData(previousInvalid, false);
        }

        public void setProgramDefinition(ProgramDefinition programDefinition)
        {
            _programDefinition = programDefinition;
        }
    }
}
