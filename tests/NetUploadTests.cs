/*
 * Tests for the NetUpload uploaders and credential providers, each run against real local files or
 * servers. Settings writes the encrypted transfer settings and a plain install.ini that
 * UploaderFactory reads to pick an uploader, and Document makes the file to send. The FTP and
 * WebDAV tests start pyftpdlib or nginx on a port from FreePort, wait for it to accept
 * connections, and stop it in a finally block. Credential dialogs are answered by a Dialogs.Answer
 * task that types keys into the named window while the upload blocks; the test then asserts that
 * the task reports it answered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Go2PDFCommon;
using NetUpload;
using Xunit;

namespace Tests
{
    public class NetUploadTests
    {
        /// <summary>
        /// Encrypts the transfer settings as ini_resident.cry beside a plain install.ini.
        /// </summary>
        internal static string Settings(string dir, string transfer, out string installIni, string install = null)
        {
            // Without an install text, MADoutputfilepath points at dir/mad, the folder that a
            // COPYFILE uploader with no PATH copies into.
            installIni = Path.Combine(dir, "install.ini");
            File.WriteAllText(installIni, install ?? "[Customer]\nAppName=Demo\n[transfert]\nMADoutputfilepath=" + dir + "/mad\n");
            string plain = Path.Combine(dir, "ini_resident.ini");
            File.WriteAllText(plain, transfer);
            // Only the encrypted file is left: the plain copy is deleted, and the returned path is
            // the one UploaderFactory takes.
            string crypted = modcryptage.CryptFile(plain);
            File.Delete(plain);
            return crypted;
        }

        internal static string Document(string dir, string name = "doc.lgd", int size = 5000)
        {
            string file = Path.Combine(dir, name);
            byte[] data = new byte[size];
            // The generator is seeded with the size, so the same size always gives the same bytes,
            // e.g. every default 5000-byte document is identical.
            new Random(size).NextBytes(data);
            File.WriteAllBytes(file, data);
            return file;
        }

        internal static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port; the listener is stopped so the
            // server started next can bind that number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static Process Server(string file, string args, int port)
        {
            Process p = Helpers.Start(file, args, null);
            // The lambda returns true only once a TCP connection to the port succeeds, which is
            // how the test knows the server is listening; it gives up after 20000 ms.
            Assert.True(Helpers.WaitFor(() => { using (new TcpClient("127.0.0.1", port)) return true; }, 20000), file + " did not start");
            return p;
        }

        internal static void Stop(Process p)
        {
            // Kill throws InvalidOperationException when the process has already exited, and
            // Win32Exception when it cannot be ended; either way the test goes on.
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception) { }
        }

        [Fact]
        public void CopyFileCopiesIntoItsFolderOrInstallIniFolder()
        {
            string dir = Helpers.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "target"));
            Directory.CreateDirectory(Path.Combine(dir, "mad"));
            string installIni;
            string doc = Document(dir);

            // The first uploader copies into [COPYFILE] PATH; the second has no PATH and falls
            // back to MADoutputfilepath from install.ini, i.e. dir/mad.
            UploaderFactory.GetUploader(Settings(dir, "[GENERAL]\nMODE=COPYFILE\n[COPYFILE]\nPATH=" + dir + "/target\n", out installIni), installIni).UploadFile(doc, null, null);
            UploaderFactory.GetUploader(Settings(dir, "[GENERAL]\nMODE=COPYFILE\n", out installIni), installIni).UploadFile(doc);

            Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(dir, "target", "doc.lgd")));
            Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(dir, "mad", "doc.lgd")));
        }

        [Fact]
        public void CopyFileFailsWhenTheTargetHoldsTheName()
        {
            string dir = Helpers.TempDir();
            string installIni;
            string doc = Document(dir);
            // PATH is the folder that already holds doc.lgd, so the copy target has the source's
            // own name.
            IFileUploader uploader = UploaderFactory.GetUploader(Settings(dir, "[GENERAL]\nMODE=COPYFILE\n[COPYFILE]\nPATH=" + dir + "\n", out installIni), installIni);

            Assert.Throws<IOException>(() => uploader.UploadFile(doc));
        }

        [Fact]
        public void NullUploaderSendsNothing()
        {
            string dir = Helpers.TempDir();
            string installIni;
            IFileUploader uploader = UploaderFactory.GetUploader(Settings(dir, "[GENERAL]\nMODE=NULL\n", out installIni), installIni);

            // The file does not exist, yet no exception is raised, since this mode sends nothing.
            uploader.UploadFile(Path.Combine(dir, "missing.lgd"));
            Assert.False(uploader.Interactive);
        }

        /// <summary>
        /// pyftpdlib with TLS required on the control and data connections, and its own
        /// self-signed certificate.
        /// </summary>
        internal static Process FtpsServer(string root, int port, out X509Certificate2 certificate)
        {
            string output;
            Helpers.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout " + root + "/key.pem -out " + root + "/cert.pem", null, null, out output);
            certificate = new X509Certificate2(Path.Combine(root, "cert.pem"));
            // The script takes the port, the user's home folder, the certificate and the key as
            // arguments 1 to 4; the permission string includes "w", so the user can store files.
            File.WriteAllText(Path.Combine(root, "server.py"),
                "import sys\nfrom pyftpdlib.authorizers import DummyAuthorizer\nfrom pyftpdlib.handlers import TLS_FTPHandler\nfrom pyftpdlib.servers import FTPServer\n" +
                "a = DummyAuthorizer(); a.add_user('user', 'secret', sys.argv[2], perm='elradfmw')\n" +
                "h = TLS_FTPHandler; h.authorizer = a; h.certfile = sys.argv[3]; h.keyfile = sys.argv[4]; h.tls_control_required = h.tls_data_required = True\n" +
                "FTPServer(('127.0.0.1', int(sys.argv[1])), h).serve_forever()\n");
            return Server("/usr/bin/python3", root + "/server.py " + port + " " + root + " " + root + "/cert.pem " + root + "/key.pem", port);
        }

        [Fact]
        public void FtpSendsTheFileToTheServerOverTls()
        {
            string dir = Helpers.TempDir();
            string root = Helpers.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "in"));
            int port = FreePort();
            X509Certificate2 certificate;
            Process server = FtpsServer(root, port, out certificate);
            // The test's own server certificate is the one trusted.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetCertHashString() == certificate.GetCertHashString();
            try
            {
                string installIni;
                string doc = Document(dir);
                // No FTPLOGIN or FTPMDP is given, so the uploader asks for them in the
                // "Authentification" dialog; FTPDESTPATH=in is relative to the FTP user's home,
                // the root folder.
                IFileUploader uploader = UploaderFactory.GetUploader(Settings(dir, "[GENERAL]\nMODE=FTP\n[FTP]\nFTPADR=127.0.0.1:" + port + "\nFTPDESTPATH=in\n", out installIni), installIni);

                // The typist must be started before UploadFile, which blocks until the dialog it
                // opens is answered.
                System.Threading.Tasks.Task<bool> typist = Dialogs.Answer("Authentification", "user", "Tab", "secret", "Return");
                uploader.UploadFile(doc);
                Assert.True(Dialogs.AnsweredWhilePumping(typist));

                Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(root, "in", "doc.lgd")));
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
                Stop(server);
            }
        }

        static Process WebDavServer(string root, int port)
        {
            string www = Path.Combine(root, "www");
            Directory.CreateDirectory(Path.Combine(www, "dav"));
            // nginx writes PUT bodies into client_body_temp_path before moving them into www/dav.
            Directory.CreateDirectory(Path.Combine(root, "body"));
            string output;
            // The apr1 hash goes into htpasswd, a form nginx auth_basic accepts.
            Helpers.Run("openssl", "passwd -apr1 secret", null, null, out output);
            File.WriteAllText(Path.Combine(root, "htpasswd"), "user:" + output.Trim() + "\n");
            // daemon off keeps nginx in the foreground, so the started Process is the server
            // itself; dav_methods PUT with auth_basic makes every upload require the user and
            // password.
            File.WriteAllText(Path.Combine(root, "nginx.conf"),
                "daemon off; user root; pid " + root + "/nginx.pid; error_log " + root + "/error.log;\nevents {}\n" +
                "http { access_log off; client_body_temp_path " + root + "/body; client_max_body_size 100m;\n" +
                "  server { listen 127.0.0.1:" + port + "; root " + www + ";\n" +
                "    location / { dav_methods PUT; auth_basic \"dav\"; auth_basic_user_file " + root + "/htpasswd; } } }\n");
            return Server("/usr/sbin/nginx", "-p " + root + " -c " + root + "/nginx.conf", port);
        }

        [Fact]
        public void WebDavPutsTheFileWithBasicAuthentication()
        {
            string dir = Helpers.TempDir();
            string root = Helpers.TempDir();
            int port = FreePort();
            Process server = WebDavServer(root, port);
            try
            {
                string installIni;
                string doc = Document(dir);
                // {0} is filled with the password by string.Format, so one template serves the
                // right and the refused password.
                string settings = "[GENERAL]\nMODE=WEBDAV\n[HTTPS]\nHTTPSURL=http://127.0.0.1:" + port + "\nHTTPSLOGIN=user\nHTTPSMDP={0}\nHTTPSDESTPATH=dav\n";

                // The stored password is accepted, so no dialog appears and no typist is started.
                UploaderFactory.GetUploader(Settings(dir, string.Format(settings, "secret"), out installIni), installIni).UploadFile(doc);
                Assert.Equal(File.ReadAllBytes(doc), File.ReadAllBytes(Path.Combine(root, "www", "dav", "doc.lgd")));

                // A refused password is asked again; cancelling the dialog ends the upload.
                string other = Document(dir, "other.lgd");
                // Only Tab, the password and Return are typed: the login field is tabbed past and
                // only the password is entered.
                System.Threading.Tasks.Task<bool> typist = Dialogs.Answer("Authentification", "Tab", "secret", "Return");
                UploaderFactory.GetUploader(Settings(dir, string.Format(settings, "wrong"), out installIni), installIni).UploadFile(other);
                Assert.True(Dialogs.AnsweredWhilePumping(typist));
                Assert.Equal(File.ReadAllBytes(other), File.ReadAllBytes(Path.Combine(root, "www", "dav", "other.lgd")));

                string third = Document(dir, "third.lgd");
                IFileUploader refused = UploaderFactory.GetUploader(Settings(dir, string.Format(settings, "wrong"), out installIni), installIni);
                // Escape closes the dialog without credentials, which ends the upload with
                // CancelUploadException and leaves no file on the server.
                typist = Dialogs.Answer("Authentification", "Escape");
                Assert.Throws<CancelUploadException>(() => refused.UploadFile(third));
                Assert.True(Dialogs.AnsweredWhilePumping(typist));
                Assert.False(File.Exists(Path.Combine(root, "www", "dav", "third.lgd")));
            }
            finally
            {
                string output;
                // The stop signal uses the same prefix and config as the start, so it reaches this
                // instance through its pid file before the process is killed.
                Helpers.Run("/usr/sbin/nginx", "-p " + root + " -c " + root + "/nginx.conf -s stop", null, null, out output);
                Stop(server);
            }
        }

        [Fact]
        public void CredentialProviderFactoryPicksTheProviderFromInstallIni()
        {
            string dir = Helpers.TempDir();
            string ini = Path.Combine(dir, "install.ini");
            // ucpType=crypt selects the stored-credential provider; without the key the factory
            // falls back to the asking provider.
            File.WriteAllText(ini, "[Customer]\nAppName=Demo\nucpType=crypt\n");
            Assert.IsType<CryptCredentialProvider>(CredentialProviderFactory.GetProvider(ini));

            File.WriteAllText(ini, "[Customer]\nAppName=Demo\n");
            Assert.IsType<AskCredentialProvider>(CredentialProviderFactory.GetProvider(ini));
        }

        [Fact]
        public void CryptCredentialProviderReadsBackWhatItStored()
        {
            string dir = Helpers.TempDir();
            // A new AppName on each run gives a LocalAppPath of its own, so a stored file from
            // another run cannot answer the second provider.
            string app = "Test" + Guid.NewGuid().ToString("N");
            string ini = Path.Combine(dir, "install.ini");
            File.WriteAllText(ini, "[Customer]\nAppName=" + app + "\n");
            ProgramDefinition definition = new ProgramDefinition(ini);
            try
            {
                CryptCredentialProvider first = new CryptCredentialProvider();
                first.setProgramDefinition(definition);
                System.Threading.Tasks.Task<bool> typist = Dialogs.Answer("Authentification", "user", "Tab", "s3cret", "Return");
                // With nothing stored yet, RetrieveData opens the dialog and then writes the
                // answers encrypted to ucp-cfg.cry.
                first.RetrieveData(false);
                Assert.True(Dialogs.AnsweredWhilePumping(typist));
                Assert.Equal("user", first.GetLogin());
                Assert.True(modcryptage.IsCrypted(Path.Combine(definition.LocalAppPath, "ucp-cfg.cry")));

                CryptCredentialProvider second = new CryptCredentialProvider();
                second.setProgramDefinition(definition);
                // No typist is running here, so the test only passes if the second provider reads
                // the stored file instead of asking.
                second.RetrieveData(false);

                Assert.False(second.Cancelled());
                Assert.Equal("user", second.GetLogin());
                Assert.Equal("s3cret", second.GetPassword());
            }
            finally
            {
                Directory.Delete(definition.LocalAppPath, true);
            }
        }
    }
}
