using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Windows.Forms;
using Go2PDFCommon;
using System.Diagnostics;

namespace NetUpload {
  /// <summary>
  /// Each UploadFile attempt authenticates first and then sends the whole file in one session. A
  /// failure restarts from authentication and resends from offset 0.
  /// </summary>
  public class WebServiceV2Upload : IFileUploader {
    private string m_webserviceUrl;
    private fileupload.upload m_upload;
    private ICredentialProvider m_credentialProvider;
    private IProxyCredentialProvider m_proxyCredentialProvider;
    private bool m_launchBrowser = false;
    private string m_launchUrl;
    private bool m_reprises;
    private bool m_interactive;

    /// <summary>
    /// Reads URL, and optionally LaunchBrowser and LaunchUrl, from the WEBSERVICE_V2 section.
    /// LaunchUrl is read only when LaunchBrowser is present.
    /// </summary>
    internal WebServiceV2Upload(NetworkParameters parameters) {
      m_webserviceUrl = parameters["WEBSERVICE_V2"]["URL"];
      m_upload = new fileupload.upload();

      m_upload.Url = parameters["WEBSERVICE_V2"]["URL"];

      if (parameters["WEBSERVICE_V2"].ContainsKey("LaunchBrowser")) {
        m_launchBrowser = (parameters["WEBSERVICE_V2"]["LaunchBrowser"] == "1");
        m_launchUrl = parameters["WEBSERVICE_V2"]["LaunchUrl"];
      }

      #region Proxy settings
      if (!string.IsNullOrEmpty(parameters.ProxyAddress)) {
        m_upload.Proxy = new WebProxy(parameters.ProxyAddress, parameters.ProxyPort);
      }
      // Login and password both set puts those credentials on the proxy. The NTLM mode instead
      // uses the current Windows user's credentials on whichever proxy is set.
      if (!string.IsNullOrEmpty(parameters.ProxyLogin) && !string.IsNullOrEmpty(parameters.ProxyPassword)) {
        m_upload.Proxy.Credentials = new NetworkCredential(parameters.ProxyLogin, parameters.ProxyPassword);
      }
      else if (parameters.ProxyPasswordMode == NetworkParameters.PasswordMode.NTLM) {
        m_upload.Proxy.Credentials = CredentialCache.DefaultCredentials;
      }
      else { // Current windows user or zero configuration
        // In this branch the system default proxy replaces any proxy built from ProxyAddress.
        m_upload.Proxy = WebRequest.DefaultWebProxy;
        m_upload.Proxy.Credentials = CredentialCache.DefaultCredentials;
      }
      #endregion

      string login = null;
      string password = null;
      if (parameters["WEBSERVICE_V2"].ContainsKey("LOGIN")) {
        login = parameters["WEBSERVICE_V2"]["LOGIN"];
      }
      if (parameters["WEBSERVICE_V2"].ContainsKey("PASSWORD")) {
        password = parameters["WEBSERVICE_V2"]["PASSWORD"];
      }
      // Configured values may be null; SetCredentialProvider can replace this provider later.
      m_credentialProvider = new AskCredentialProvider(login, password);
      // True when a login or a password is missing, so the user has to be asked.
      m_interactive = string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password);

      m_reprises = parameters.AutoriserReprises;
    }

    public void UploadFile(string filePath) {
      // Refuses when a login or password must be asked for, since no owner window is given to ask
      // through.
      if (Interactive)
        throw new ArgumentException("Must use interactive version");
      UploadFile(filePath, null, null);
    }

    public void UploadFile(string filePath, IMainProgram ownerWindow) {
      UploadFile(filePath, ownerWindow, null);
    }

    public void UploadFile(string filePath, IMainProgram ownerWindow, Dictionary<string, string> options) {
      int retryCpt = 0;
      bool transfertFini = false;

      // At most three attempts. A rejected login or an UploadFailedException each uses one, and a
      // successful transfer ends the loop.
      while (retryCpt < 3 && !transfertFini) {
        try {
          #region Retrieve Login/password from form
          // From the second attempt on, the provider is told the previous credentials failed. With
          // an owner window, the request goes through its ShowWindow as a delegate.
          if (ownerWindow != null)
            ownerWindow.ShowWindow(new GetCredentialsDelegate(GetCredentials), new Object[] { retryCpt != 0 });
          else
            GetCredentials(retryCpt != 0);
          if (m_credentialProvider.Cancelled())
            throw new CancelUploadException();
          #endregion

          fileupload.AuthenticateResponseType authResult = m_upload.Authenticate(m_credentialProvider.GetLogin(), m_credentialProvider.GetPassword());
          if (authResult.success) {
            using (FileStream inputFile = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {

              //Send Filename

              fileupload.StartUploadFileResponse fileState = m_upload.StartUploadFile(authResult.sessionId, Path.GetFileName(filePath), (int)inputFile.Length);
              // The service learns the file name without its folder and the byte length before any
              // data is sent.
              if (!fileState.result) {
                throw new UploadFailedException(fileState.errorMessage);
              }

              if (m_launchBrowser && !string.IsNullOrEmpty(m_launchUrl)) {
                // LaunchUrl is a format string: {0} receives fileId and {1} receives authentId.
                string url = string.Format(m_launchUrl, fileState.fileId, fileState.authentId);
                if (IsWebUrl(url))
                  Process.Start(url);
              }

              if (options != null) {
                foreach (string key in options.Keys) {
                  string optionValue = options[key].ToString();
                  m_upload.SetFileOption(authResult.sessionId, fileState.fileId, key, optionValue);
                }
              }
              //Send File Chunks

              #region Transfert file
              int lastTransferedByteCpt = 0;
              while (inputFile.Position != inputFile.Length) {
                // Chunks are at most 32768 bytes. A 70000-byte file goes as 32768, 32768 and 2464
                // bytes at offsets 0, 32768 and 65536.
                byte[] chunk = new byte[Math.Min(32768, inputFile.Length - inputFile.Position)];
                inputFile.Read(chunk, 0, chunk.Length);
                fileupload.UploadFileChunkResponse chunkState = m_upload.UploadFileChunk(authResult.sessionId, fileState.fileId, lastTransferedByteCpt, chunk);
                if (!chunkState.result) {
                  throw new UploadFailedException(chunkState.errorMessage);
                }
                // The position sent is the number of bytes already sent.
                lastTransferedByteCpt += chunk.Length;
              }
              #endregion

              //Close file
              fileupload.EndUploadExResponse endFileOperation = m_upload.EndUploadEx(authResult.sessionId, fileState.fileId);
              if (!endFileOperation.result) {
                throw new UploadFailedException(endFileOperation.errorMessage);
              }
              else if (endFileOperation.launch && !string.IsNullOrEmpty(endFileOperation.launchUrl)) {
                if (IsWebUrl(endFileOperation.launchUrl))
                  Process.Start(endFileOperation.launchUrl);
              }

              /////Close session
              m_upload.CloseSession(authResult.sessionId);

              /////Exit loop
              transfertFini = true;
              /////Close data file
              inputFile.Close();
            }
          }
          else {
            // A rejected login uses an attempt without an exception.
            retryCpt++;
          }
        }
        catch(UploadFailedException) {
          retryCpt++;
          // The third failure rethrows the service's own error message.
          if (retryCpt >= 3)
            throw ;
        }
      }
      // The loop can end with three counted failures only when the last one was a rejected login,
      // because a third UploadFailedException is rethrown inside the loop.
      if(retryCpt>=3)
        throw new UploadFailedException("Invalid Authentication");
    }

    public bool Interactive {
      get { return m_interactive; }
    }

    public bool AutoriserReprises {
      get { return m_reprises; }
    }

    public void SetCredentialProvider(ICredentialProvider provider) {
      m_credentialProvider = provider;
    }
    public void SetProxyCredentialProvider(IProxyCredentialProvider provider) {
      m_proxyCredentialProvider = provider;
    }

    private void GetCredentials(bool previousInvalid) {
      m_credentialProvider.RetrieveData(previousInvalid);
    }

    /// <summary>
    /// Only absolute http or https URLs are passed to Process.Start. Local paths and other schemes
    /// coming from configuration or from the service are not opened.
    /// </summary>
    private static bool IsWebUrl(string url) {
      Uri uri;
      return Uri.TryCreate(url, UriKind.Absolute, out uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private delegate void GetCredentialsDelegate(bool previousInvalid);
  }
}
