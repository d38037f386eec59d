using System;
using System.Collections.Generic;
using Go2PDFCommon;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace NetUpload
{
	/// <summary>
	/// Common contract for the transfer modes. The overloads that take an owner window or options
	/// may ignore them, as the copy mode does.
	/// </summary>
	public interface IFileUploader
	{
		void UploadFile(String filePath);
        void UploadFile(String filePath, IMainProgram ownerWindow);
        void UploadFile(String filePath, IMainProgram ownerWindow, Dictionary<string, string> options);
        void SetCredentialProvider(ICredentialProvider provider);
        void SetProxyCredentialProvider(IProxyCredentialProvider provider);

        /// <summary>
        /// Indique si le mode est interactif et si l'utilisateur peut fermer la fenêtre pour 
        /// poursuivre le transfert
        /// </summary>
		Boolean Interactive { get; }

        /// <summary>
        /// Pour autoriser les reprises
        /// </summary>
		Boolean AutoriserReprises { get; }
	}

    /// <summary>
    /// The message is returned only by ToString. The Message property still holds the base
    /// Exception default text.
    /// </summary>
    public class UploadFailedException : Exception
    {
        private string m_message;

        public UploadFailedException(string m)
        {
            m_message = m;
        }

        public override string ToString()
        {
            return m_message;
        }

    }

    /// <summary>
    /// Thrown to stop an upload at the user's request. It carries no message.
    /// </summary>
    class CancelUploadException : Exception
    {
        public CancelUploadException() {}
    }
}
