/*
 * These tests check the WEBSERVICE_V2 uploader against a Python stub server started on a free
 * local port. The stub is started with the login user and the password secret. It writes what it
 * receives into a folder. Each test stops the server in a finally block, so a failed assertion
 * does not leave the process running. The tests cover a successful upload with options, repeated
 * failed logins through a credential provider, and refusals returned by the raw service client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NetUpload;
using Xunit;

namespace Tests
{
    public class WebServiceV2Tests
    {
        /// <summary>
        /// Answers every RetrieveData with the same login and password, never asking anyone.
        /// </summary>
        class FixedCredentials : ICredentialProvider
        {
            /// <summary>
            /// Counts RetrieveData calls so a test can check how many times the uploader asked for
            /// credentials again.
            /// </summary>
            public int Calls;
            public string GetLogin() { return "user"; }
            /// <summary>
            /// The password never matches the stub's "secret", so every login attempt fails.
            /// </summary>
            public string GetPassword() { return "wrong"; }
            public bool Cancelled() { return false; }
            public void RetrieveData(bool previousInvalid) { Calls++; }
            public void setProgramDefinition(ProgramDefinition programDefinition) { }
        }

        static IFileUploader Uploader(string dir, int port, string password)
        {
            string installIni;
            // The INI text puts the uploader in WEBSERVICE_V2 mode and aims it at the stub on the
            // given port; the password varies between calls, so a test can log in, fail or pass an
            // empty value.
            return UploaderFactory.GetUploader(NetUploadTests.Settings(dir, "[GENERAL]\nMODE=WEBSERVICE_V2\n[WEBSERVICE_V2]\nURL=http://127.0.0.1:" + port + "/upload.php\nLOGIN=user\nPASSWORD=" + password + "\n", out installIni), installIni);
        }

        static Process Server(string folder, int port)
        {
            // The stub script receives the port, the accepted login and password, and the folder
            // where it stores uploads, quoted so paths with spaces survive.
            return NetUploadTests.Server("/usr/bin/python3", "\"" + Path.Combine(Helpers.Root, "stubs", "upload-server.py") + "\" " + port + " user secret \"" + folder + "\"", port);
        }

        [Fact]
        public void UploadSendsTheSameBytesAndTheOptions()
        {
            string dir = Helpers.TempDir();
            string received = Helpers.TempDir();
            int port = NetUploadTests.FreePort();
            Process server = Server(received, port);
            try
            {
                string doc = NetUploadTests.Document(dir, "big.lgd", 70000);
                IFileUploader uploader = Uploader(dir, port, "secret");
                Assert.False(uploader.Interactive);

                // The options dictionary is expected to come back as a .options file next to the
                // upload, one key=value line each.
                uploader.UploadFile(doc, null, new Dictionary<string, string> { { "Filiere", "courrier" } });

                // Comparing the bytes checks that the file arrives whole and unchanged.
                Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(received, "big.lgd")));
                Assert.Equal("Filiere=courrier\n", File.ReadAllText(Path.Combine(received, "big.lgd.options")));
                // An empty password is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => Uploader(dir, port, "").UploadFile(doc));
            }
            finally
            {
                NetUploadTests.Stop(server);
            }
        }

        [Fact]
        public void WrongPasswordFailsAfterThreeAttempts()
        {
            string dir = Helpers.TempDir();
            int port = NetUploadTests.FreePort();
            Process server = Server(Helpers.TempDir(), port);
            try
            {
                IFileUploader uploader = Uploader(dir, port, "wrong");
                FixedCredentials credentials = new FixedCredentials();
                uploader.SetCredentialProvider(credentials);

                // With a provider that always gives the wrong password, the upload fails only
                // after three attempts, one RetrieveData call each.
                Assert.Throws<UploadFailedException>(() => uploader.UploadFile(NetUploadTests.Document(dir), null, null));
                Assert.Equal(3, credentials.Calls);
            }
            finally
            {
                NetUploadTests.Stop(server);
            }
        }

        [Fact]
        public void UploadRefusedByTheServerFails()
        {
            string dir = Helpers.TempDir();
            int port = NetUploadTests.FreePort();
            Process server = Server(Helpers.TempDir(), port);
            try
            {
                NetUpload.fileupload.upload client = new NetUpload.fileupload.upload();
                client.Url = "http://127.0.0.1:" + port + "/upload.php";

                // A session ID the server never issued is refused through the response fields,
                // with result false and an error message, and no exception is thrown.
                NetUpload.fileupload.StartUploadFileResponse refused = client.StartUploadFile("no-such-session", "doc.lgd", 10);

                Assert.False(refused.result);
                Assert.Equal("unknown session", refused.errorMessage);
                // Authenticate reports a bad password through success being false.
                Assert.False(client.Authenticate("user", "wrong").success);
            }
            finally
            {
                NetUploadTests.Stop(server);
            }
        }
    }
}
