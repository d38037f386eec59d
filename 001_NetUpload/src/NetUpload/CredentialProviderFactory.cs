/*
 * Picks the provider named by key ucpType in section Customer of the install INI: "crypt" gives
 * CryptCredentialProvider, and any other value gives AskCredentialProvider.
 */
using Go2PDFCommon;

namespace NetUpload {
    public class CredentialProviderFactory {
        public static ICredentialProvider GetProvider(string installFilePath) {
            string ucpType = SP_FileIni.SP_FileIni_ReadString(installFilePath, "Customer", "ucpType");

            switch (ucpType)
            {
                case "crypt":
                    return new CryptCredentialProvider();
            }
            return new AskCredentialProvider();
        }
    }
}
