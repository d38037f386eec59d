// Client of the upload web service (SOAP, document/literal), written in the form of a generated
// client with only the operations WebServiceV2Upload calls.

#pragma warning disable 1591

namespace NetUpload.fileupload {
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "uploadBinding", Namespace = upload.Ns)]
    public partial class upload : SoapHttpClientProtocol {

        /// <summary>
        /// Serves as the XML namespace of every request and response and as the prefix of each SOAP
        /// action, for example "urn:fileupload#Authenticate".
        /// </summary>
        internal const string Ns = "urn:fileupload";

        public upload() {
            // The endpoint comes from the application settings; callers can still change Url on
            // the instance before they make a call.
            this.Url = global::NetUpload.Properties.Settings.Default.NetUpload_localhost_fileupload_upload;
        }

        [SoapDocumentMethodAttribute(Ns + "#Authenticate", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public AuthenticateResponseType Authenticate(string login, string password) {
            // Invoke sends the arguments as child elements of a wrapper element named after the
            // operation, and returns the response values; element 0 is the one named "return".
            return (AuthenticateResponseType)this.Invoke("Authenticate", new object[] { login, password })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "#StartUploadFile", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public StartUploadFileResponse StartUploadFile(string sessionId, string fileName, int size) {
            // Size is an int, so it holds at most 2,147,483,647.
            return (StartUploadFileResponse)this.Invoke("StartUploadFile", new object[] { sessionId, fileName, size })[0];
        }

        /// <summary>
        /// The client keeps no session state, so every call must be passed the session and file ids
        /// again.
        /// </summary>
        [SoapDocumentMethodAttribute(Ns + "#SetFileOption", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public SetFileOptionResponse SetFileOption(string sessionId, string fileId, string key, string value) {
            return (SetFileOptionResponse)this.Invoke("SetFileOption", new object[] { sessionId, fileId, key, value })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "#UploadFileChunk", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public UploadFileChunkResponse UploadFileChunk(string sessionId, string fileId, int position, [XmlElementAttribute(DataType = "base64Binary")] byte[] bytes) {
            // The byte array travels base64-encoded inside the XML, so the request is about a
            // third larger than the chunk.
            return (UploadFileChunkResponse)this.Invoke("UploadFileChunk", new object[] { sessionId, fileId, position, bytes })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "#EndUploadEx", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public EndUploadExResponse EndUploadEx(string sessionId, string fileId) {
            return (EndUploadExResponse)this.Invoke("EndUploadEx", new object[] { sessionId, fileId })[0];
        }

        [SoapDocumentMethodAttribute(Ns + "#CloseSession", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElementAttribute("return")]
        public CloseSessionResponse CloseSession(string sessionId) {
            return (CloseSessionResponse)this.Invoke("CloseSession", new object[] { sessionId })[0];
        }
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class AuthenticateResponseType {
        /// <summary>
        /// XmlSerializer fills these public fields from elements of the same name; an element the
        /// service leaves out keeps its default, false or null.
        /// </summary>
        public bool success;
        public string sessionId;
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class StartUploadFileResponse {
        public bool result;
        public string errorMessage;
        public string fileId;
        public string authentId;
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class SetFileOptionResponse {
        public bool result;
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class UploadFileChunkResponse {
        public bool result;
        public string errorMessage;
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class EndUploadExResponse {
        public bool result;
        public string errorMessage;
        /// <summary>
        /// Both launch fields keep their defaults, false and null, when the service does not send
        /// them.
        /// </summary>
        public bool launch;
        public string launchUrl;
    }

    [XmlTypeAttribute(Namespace = upload.Ns)]
    public partial class CloseSessionResponse {
        /// <summary>
        /// A missing result element reads as false, the same as a failure reported by the service.
        /// </summary>
        public bool result;
    }
}

#pragma warning restore 1591
