/*
 * Builds the uploader named by the configuration's transfer type, attaches a credential provider
 * also chosen by the configuration, and returns it ready for use. The login and password for the
 * chosen transport come from the same parameters and seed the provider that asks the user.
 */
namespace NetUpload
{
  public class UploaderFactory
  {
    /// <summary>
    /// configFilePath feeds NetworkParameters; installFilePath feeds ProgramDefinition and the
    /// file-copy uploader.
    /// </summary>
    public static IFileUploader GetUploader( string configFilePath, string installFilePath )
    {
      NetworkParameters    parameters              = new NetworkParameters( configFilePath );
      ProgramDefinition    programDefinition       = new ProgramDefinition( installFilePath );

      string               login                   = null;
      string               password                = null;
      IFileUploader        uploaderInstance        = null;
      ICredentialProvider  credentialProviderInstance;

      // Type names match exactly and case-sensitively; an unknown or null value falls through to
      // the file-copy uploader.
      switch( parameters.TransfertType )
      {
        case "FTP":
          uploaderInstance  = new FtpUpload( parameters );
          login             = parameters.FtpLogin;
          password          = parameters.FtpPassword;
          break;
        case "WEBDAV":
          uploaderInstance  = new WebDavUpload( parameters );
          login             = parameters.HttpsLogin;
          password          = parameters.HttpsPassword;
          break;
        case "WEBSERVICE_V2":
          uploaderInstance  = new WebServiceV2Upload( parameters );
          login             = parameters.WebServiceLogin;
          password          = parameters.WebServicePassword;
          break;
        // NULL and COPYFILE leave login and password null.
        case "NULL":
          uploaderInstance  = new NullUploader();
          break;
        case "COPYFILE":
        default:
          uploaderInstance  = new CopyFileUpload( parameters, installFilePath );
          break;
      }

      // Any value other than "CRYPT" selects the provider seeded with the transport's login and
      // password.
      switch( parameters.CredentialProvider )
      {
        case "CRYPT":
          credentialProviderInstance = new CryptCredentialProvider();
          break;
        default:
          credentialProviderInstance = new AskCredentialProvider( login, password );
          break;
      }

      // The provider receives the program definition before it is attached, so it is fully set up
      // when the uploader first calls it.
      credentialProviderInstance.setProgramDefinition( programDefinition );
      uploaderInstance.SetCredentialProvider( credentialProviderInstance );

      return uploaderInstance;
    }
  }

}
