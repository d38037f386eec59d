/*
 * Uploads a local file to an FTP server over SSL, building the target address from the server and
 * destination path in the network parameters plus the file's own name. Before each transfer it
 * asks the credential provider for a login and password, on the owner form's UI thread when the
 * owner is a Form, and throws CancelUploadException if the user cancelled. SetCredentialProvider
 * must be called before uploading, because UploadFile uses the provider on every call.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using Go2PDFCommon;

namespace NetUpload
{
  public class FtpUpload : IFileUploader
  {
    /// <summary>
    /// Source of the FTP address, destination path and retry setting, supplied at construction.
    /// </summary>
    private NetworkParameters   m_parameters;
    /// <summary>
    /// Set only through SetCredentialProvider, and dereferenced by every upload of an existing
    /// file, so it must be set first.
    /// </summary>
    private ICredentialProvider m_credentialProvider;

    //======================================================================
    internal FtpUpload( string iniFilePath )
    {
      m_parameters   = new NetworkParameters( iniFilePath );
    }
    //======================================================================
    internal FtpUpload( NetworkParameters parameters )
    {
      m_parameters = parameters;
    }
    //======================================================================
    public void UploadFile( string filePath )
    {
      // A null owner makes the credential request run directly on the calling thread.
      UploadFile( filePath, null );
    }
    //======================================================================
    public bool Interactive
    {
      get
      {
        // Reports false whatever credential provider is attached.
        return false;
      }
    }
    //======================================================================
    public bool AutoriserReprises
    {
      get
      {
        return m_parameters.AutoriserReprises;
      }
    }
    //======================================================================
    public void UploadFile( string filePath, IMainProgram ownerWindow )
    {
      // A missing file makes the method return without contacting the server or asking for
      // credentials.
      if( File.Exists( filePath ) )
      {
        FileInfo    fileInfo = new FileInfo( filePath );

        // Affiche le formulaire de saisie des login et password, si nécessaire
        if( ( ownerWindow != null ) && ( ownerWindow is Form ) )
        {
          ( ownerWindow as Form ).Invoke( new GetCredentialsDelegate( GetCredentials ), new object[] { false } );
        }
        else
        {
          // Without a Form owner the provider runs on the current thread; false tells it there was
          // no earlier rejected attempt.
          m_credentialProvider.RetrieveData( false );
        }

        // Cancelling the credential request stops the upload before any network request is made.
        if( m_credentialProvider.Cancelled() )
          throw new CancelUploadException();

        Uri url = new Uri( "ftp://" + m_parameters.FtpAddress + "/" + m_parameters.FtpDestinationPath + "/" + fileInfo.Name );

        FtpWebRequest    request    = WebRequest.Create( url ) as FtpWebRequest;
        // Makes FtpWebRequest negotiate TLS with the server before sending credentials and data.
        request.EnableSsl           = true;

        request.Credentials       = new NetworkCredential( m_credentialProvider.GetLogin(), m_credentialProvider.GetPassword() );
        // The control connection closes after this request, the client opens the data connection
        // (passive mode), and bytes are sent unchanged (binary mode).
        request.KeepAlive         = false;
        request.UsePassive        = true;
        request.Method            = WebRequestMethods.Ftp.UploadFile;
        request.UseBinary         = true;
        // Announced size comes from the file length captured when FileInfo was created.
        request.ContentLength     = fileInfo.Length;

        const int   bufferLength     = 2048;
        byte[]      buffer           = new byte[bufferLength];
        int         readBytesCount;

        using( FileStream fileStream = fileInfo.OpenRead() )
        {
          using( Stream requestStream = request.GetRequestStream() )
          {
            // Copies the file in 2048-byte chunks until Read returns 0 at end of file; each write
            // sends only the bytes actually read.
            readBytesCount = fileStream.Read( buffer, 0, bufferLength );

            while( readBytesCount != 0 )
            {
              requestStream.Write( buffer, 0, readBytesCount );
              readBytesCount = fileStream.Read( buffer, 0, bufferLength ); 
            }
            requestStream.Close();
          }

          fileStream.Close();
        }
      }
    }
    //======================================================================
    public void UploadFile( string filePath, IMainProgram ownerWindow, Dictionary<string, string> options )
    {
      // The owner window and options are ignored, so credentials are requested on the calling
      // thread as with the single-argument overload.
      UploadFile( filePath );
    }
    //======================================================================
    public void SetCredentialProvider( ICredentialProvider provider )
    {
      m_credentialProvider  = provider;
    }
    //======================================================================
    public void SetProxyCredentialProvider( IProxyCredentialProvider provider )
    {
    }
    /// <summary>
    /// Form.Invoke needs a delegate, so this type lets GetCredentials run on the form's UI thread,
    /// where the credential dialog must be shown.
    /// </summary>
    private delegate void GetCredentialsDelegate( bool previousInvalid );

    //======================================================================
    private void GetCredentials( bool previousInvalid )
    {
      m_credentialProvider.RetrieveData( previousInvalid );
    }

  }
}
