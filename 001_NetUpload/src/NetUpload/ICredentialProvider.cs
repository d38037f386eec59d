namespace NetUpload
{
    /// <summary>
    /// Gives an uploader the login and password to send.
    /// </summary>
    public interface ICredentialProvider
    {
        string GetLogin();
        string GetPassword();
        /// <summary>
        /// True when the user cancelled the last RetrieveData.
        /// </summary>
        bool Cancelled();
        /// <summary>
        /// Makes the login and password available, asking for them when needed.
        /// </summary>
        void RetrieveData(bool previousInvalid);
        void setProgramDefinition(ProgramDefinition programDefinition);
    }

    /// <summary>
    /// Credentials for a proxy; no uploader calls a member of it yet.
    /// </summary>
    public interface IProxyCredentialProvider
    {
    }
}
