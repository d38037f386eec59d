/*
 * Keeps one login and password in memory and asks for them through a login dialog only when
 * needed. RetrieveData shows the dialog when the caller reports that the last attempt failed, or
 * when no username is set. OK stores the entered values, and Cancel sets the flag that Cancelled
 * returns.
 */
using System.Windows.Forms;

namespace NetUpload
{
    public class AskCredentialProvider : ICredentialProvider
    {
        string _password;
        string _username;
        bool _cancelled;

        public AskCredentialProvider(string username, string password)
        {
            _username = username;
            _password = password;
        }

        /// <summary>
        /// With no username, the first RetrieveData always shows the dialog.
        /// </summary>
        public AskCredentialProvider()
        {

        }

        #region ICredentialProvider Members

        public string GetLogin()
        {
            return _username;
        }

        public string GetPassword()
        {
            return _password;
        }

        public bool Cancelled()
        {
            return _cancelled;
        }

        public void RetrieveData(bool previousInvalid)
        {
            // Reset on each call so that an earlier cancel does not carry over.
            _cancelled = false;
            if (previousInvalid || string.IsNullOrEmpty(_username))
            {
                LoginPasswordDialog dlg = new LoginPasswordDialog();
                dlg.Login = _username;
                dlg.ErrorOccurred = previousInvalid;
                DialogResult result = dlg.ShowDialog();

                if (result == DialogResult.OK)
                {
                    _username = dlg.Login;
                    _password = dlg.Password;
                }
                else
                    _cancelled = true;
            }
            else
                //Nothing to do, username/password already valid.
                return;
        }

        /// <summary>
        /// The program definition is not needed here and is ignored.
        /// </summary>
        public void setProgramDefinition(ProgramDefinition programDefinition)
        {

        }

        #endregion
    }
}
