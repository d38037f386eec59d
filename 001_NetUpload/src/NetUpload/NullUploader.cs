/*
 * Stands in as an IFileUploader that does nothing: every upload overload returns at once, the
 * provider setters discard their argument, and both flags are false.
 */
using System.Collections.Generic;

namespace NetUpload {
  class NullUploader : IFileUploader {
    #region Implementation de IFileUploader
    public void UploadFile(string filePath) {
      
    }

    public void UploadFile(string filePath, Go2PDFCommon.IMainProgram ownerWindow) {
      
    }

    public void UploadFile(string filePath, Go2PDFCommon.IMainProgram ownerWindow, Dictionary<string, string> options) {
      
    }

    public bool Interactive {
      get { return false; }
    }

    public bool AutoriserReprises {
      get { return false; }
    }

    public void SetProxyCredentialProvider(IProxyCredentialProvider provider) {
      
    }

    public void SetCredentialProvider(ICredentialProvider provider) {
      
    }

    #endregion
  }
}
