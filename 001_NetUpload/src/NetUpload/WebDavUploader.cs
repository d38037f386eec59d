/*
 * Sends a local file to an HTTP(S) server with a single PUT. WebServiceAuthentication wraps
 * another IFileUploader and forwards uploads and Interactive to it, while always allowing resumes
 * and ignoring credential providers. WebDavUpload builds the target URL from the configured base
 * URL, destination path and file name, sets up an optional proxy, adds a Basic Authorization
 * header from its credential provider, and checks the status code. UploadFile makes up to three
 * attempts, and every attempt after the first tells the provider that the previous credentials
 * were invalid, so it can ask again.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Windows.Forms;
using Go2PDFCommon;

namespace NetUpload
{
    class WebServiceAuthentication : IFileUploader
    {
        IFileUploader _realUploader;
        private string webServiceUrl;

        public WebServiceAuthentication(IFileUploader uploader, NetworkParameters parameters)
        {
            _realUploader = uploader;
            webServiceUrl = parameters.WebServiceUrl;
        }

        public void UploadFile(string file)
        {
            _realUploader.UploadFile(file);
        }


        public bool Interactive
        {
            get { return _realUploader.Interactive; }
        }

        public bool AutoriserReprises
        {
            get { return true; }
        }

        public void UploadFile(string filePath, IMainProgram ownerWindow)
        {
            _realUploader.UploadFile(filePath, ownerWindow);
        }

        #region IFileUploader Members


        public void UploadFile(string filePath, IMainProgram ownerWindow, System.Collections.Generic.Dictionary<string, string> options)
        {
            _realUploader.UploadFile(filePath, ownerWindow, options);
        }

        #endregion

        #region IFileUploader Members


        public void SetCredentialProvider(ICredentialProvider provider)
        {
        }

        public void SetProxyCredentialProvider(IProxyCredentialProvider provider)
        {
        }

        #endregion
    }

	/// <summary>
	/// Upload files to a WebDav server, using HTTPS (actually, any web url should do)
	/// </summary>
	public class WebDavUpload : IFileUploader
	{            
		NetworkParameters m_parameters;
		string _proxyLogin;
		string _proxyPassword;
        private ICredentialProvider _credentialProvider;

		internal WebDavUpload(string iniFilePath)
		{
			m_parameters = new NetworkParameters(iniFilePath);
		    // Passing the configured HTTPS login and password means the provider shows no dialog
		    // on the first attempt when a login is set.
		    _credentialProvider = new AskCredentialProvider(m_parameters.HttpsLogin, m_parameters.HttpsPassword);
			_proxyLogin = m_parameters.ProxyLogin;
			_proxyPassword = m_parameters.ProxyPassword;
		}

        internal WebDavUpload(NetworkParameters parameters)
        {
            m_parameters = parameters;
            // There is no stored login, so the first attempt shows the login dialog unless
            // SetCredentialProvider replaces this provider.
            _credentialProvider = new AskCredentialProvider();
            _proxyLogin = m_parameters.ProxyLogin;
            _proxyPassword = m_parameters.ProxyPassword;
        }

	    #region IFileUploader Members

        public void UploadFile(string filePath)
        {   

            int tries = 0;
            const int TRIESMAX = 3;
            bool uploadResult = false;

            // Several attempts on this are useful. After that, a clear error is returned if we cannot make the transfer
            while (tries < TRIESMAX)
            {
                try
                {
                    // tries != 0 marks every retry as following a failure, whatever the exception
                    // was: a timeout on attempt one also makes the provider ask again on attempt
                    // two.
                    uploadResult = UploadFileInternal(filePath, tries != 0);
                }
                catch (System.Exception e)
                {
                    if (e is CancelUploadException) // user has cancelled: don't retry
                        throw;

                    // Failures on attempts one and two lead to another try; a failure on the third
                    // attempt rethrows that exception.
                    tries++;
                    if (tries == TRIESMAX)
                        throw;
                    else // ignore and retry
                        continue;
                }

                break;
            }

            // uploadResult is false only when the proxy login dialog was cancelled, which ends the
            // loop without retrying.
            if (!uploadResult)
            {
                throw new ApplicationException("Transfert failed");
            }
        }

        private bool UploadFileInternal(string filePath, bool previousInvalid)
        {

            string fileName = Path.GetFileName(filePath);            
            WebRequest request = WebRequest.Create(HttpsUrl(fileName));            

            // The proxy is set up only when an address is configured; otherwise the request keeps
            // WebRequest's default proxy.
            if (!string.IsNullOrEmpty(m_parameters.ProxyAddress))
            {
                request.Proxy = new WebProxy(m_parameters.ProxyAddress, m_parameters.ProxyPort);
                // proxy authentication

                if (m_parameters.ProxyPasswordMode == NetworkParameters.PasswordMode.Prompt && string.IsNullOrEmpty(_proxyPassword))
                {
                    // Asks once for proxy credentials. The entered values stay in the fields, so
                    // later attempts reuse them without a dialog.
                    LoginPasswordDialog dlg = new LoginPasswordDialog();
                    dlg.Login = _proxyLogin;
                    DialogResult result = dlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        _proxyLogin = dlg.Login;
                        _proxyPassword = dlg.Password;
                    }
                    else
                    {
                        // Returning false skips the upload entirely, and UploadFile then reports
                        // the transfer as failed.
                        return false;
                    }
                }

                // Same behavior as Firefox (if proxyPasswordMode == NTLM or not set) 
                // or WinHTTP (if proxyPasswordMode == NOMODE):
                // if user/pass is in *config file*, try using these user/pass as proxy credentials 
                // else try NTLM autentication

                if (!string.IsNullOrEmpty(_proxyLogin) && !string.IsNullOrEmpty(_proxyPassword))
                {
                    request.Proxy.Credentials = new NetworkCredential(_proxyLogin, _proxyPassword);
                }
                else if (m_parameters.ProxyPasswordMode == NetworkParameters.PasswordMode.NTLM)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    // This branch drops the configured proxy address and uses the system default
                    // proxy with the current user's credentials.
                    request.Proxy = WebRequest.DefaultWebProxy;
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
            }

            #region get HTTP authorization header

            // The provider decides whether to prompt; previousInvalid comes from the retry count
            // in UploadFile.
            _credentialProvider.RetrieveData(previousInvalid);
            if (_credentialProvider.Cancelled())
                throw new CancelUploadException();

            // Basic credentials are "login:password" encoded in the system's default ANSI code
            // page, then in Base64: login "a" and password "b" give "Basic YTpi". Because the
            // header is added by hand, it goes out on the first request instead of after a 401
            // challenge.
            string authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(
                _credentialProvider.GetLogin() + ":" + _credentialProvider.GetPassword()
                ));
            request.PreAuthenticate = true;            
            request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequested;
            request.Headers.Add("Authorization", authorization);

            #endregion get HTTP authorization header

            // build POST data
            byte[] fileContents = File.ReadAllBytes(filePath);
            request.Method = "PUT";
            // The whole file is loaded into memory and sent as one body of exactly its length.
            request.ContentLength = fileContents.Length;

			// only accept SSL certificates that pass validation
			ServicePointManager.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
			{ return errors == SslPolicyErrors.None; }  ;

            // The certificate callback assigned above is process-wide: it is replaced on every
            // upload and governs every HTTPS connection the process makes.
            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(fileContents, 0, fileContents.Length);
            
            // GetResponse throws WebException for error statuses such as 401 or 500, which
            // UploadFile counts as a failed attempt.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            try
            {
                HttpStatusCode code = response.StatusCode;
                // Other success codes are rejected too: a 204 No Content reply throws here and is
                // retried like any other failure.
                if (code != HttpStatusCode.OK && code != HttpStatusCode.Created)
                {
                    throw new ApplicationException(
                        "Transfert failed with error code " + response.StatusCode);
                }

                return true;
            }
            finally
            {
                // The response is closed on both paths so that its connection is released.
                response.Close();
            }
        }


        #endregion

        /// <summary>
        /// Joins the base URL, destination path and file name with exactly one '/' at each join: a
        /// base ending "/dav", path "/in/docs" and file "f.lgd" give "…/dav/in/docs/f.lgd".
        /// </summary>
        public string HttpsUrl(string fileName)
        {
            StringBuilder sb = new StringBuilder(m_parameters.HttpsUrl);
            if (!m_parameters.HttpsUrl.EndsWith("/"))
                sb.Append("/");
            
            if (m_parameters.HttpsDestinationPath.StartsWith("/"))
                sb.Append(m_parameters.HttpsDestinationPath.Substring(1));
            else
                sb.Append(m_parameters.HttpsDestinationPath);

            if (!m_parameters.HttpsDestinationPath.EndsWith("/"))
                sb.Append("/");

            sb.Append(fileName);
            return sb.ToString();
        }

        #region IFileUploader Members

        public bool Interactive
        {
            get { return false; }
        }

        public bool AutoriserReprises
        {
            get { return m_parameters.AutoriserReprises; }
        }

        #endregion

        #region IFileUploader Members


        /// <summary>
        /// ownerWindow, and options in the next overload, are ignored; both overloads run the same
        /// retrying upload.
        /// </summary>
        public void UploadFile(string filePath, IMainProgram ownerWindow)
        {
            UploadFile(filePath);
        }


        public void UploadFile(string filePath, IMainProgram ownerWindow, System.Collections.Generic.Dictionary<string, string> options)
        {
            UploadFile(filePath);
        }

        #endregion

        #region IFileUploader Members


        public void SetCredentialProvider(ICredentialProvider provider)
        {
            _credentialProvider = provider;
        }

        /// <summary>
        /// Proxy credentials come only from the parameters and the proxy dialog, so a provider
        /// passed here is ignored.
        /// </summary>
        public void SetProxyCredentialProvider(IProxyCredentialProvider provider)
        {
        }

        #endregion
    }
}
