/*
 * Exercises the Go2PDFCommon library in process: file encryption and decryption, the two ini
 * readers, quote stripping and lazy reading of command arguments, Windows version text, a counter
 * kept per folder, Ghostscript conversion and packing into an archive. Each test works in its own
 * Helpers.TempDir folder. Ghostscript and 7-Zip come from Helpers.SharedInstall. Several tests
 * change static state (modOptions.Options, modDoc2Post.AppName, the cached arguments), which is
 * why test runs are not made in parallel.
 */
using System;
using System.IO;
using System.Text;
using Go2PDFCommon;
using Xunit;

namespace Tests
{
    public class Go2PDFCommonTests
    {
        [Fact]
        public void CryptFileRoundTripAndIsCrypted()
        {
            string dir = Helpers.TempDir();
            string plain = Path.Combine(dir, "a.ini");
            File.WriteAllText(plain, "[GENERAL]\nMODE=COPYFILE\n");

            // The encrypted copy is written beside the source with the .cry extension, and its
            // path is returned.
            string crypted = modcryptage.CryptFile(plain);

            Assert.Equal(Path.Combine(dir, "a.cry"), crypted);
            // The file decrypts with the key given here back to the exact text, newlines included.
            Assert.Equal("[GENERAL]\nMODE=COPYFILE\n", modcryptage.DeCrypt_69_ToString(crypted, "CRYPT_KEY_PLACEHOLDER"));
            Assert.True(modcryptage.IsCrypted(crypted));
            // IsCrypted tells an encrypted file from a plain one of the same content.
            Assert.False(modcryptage.IsCrypted(plain));
        }

        [Fact]
        public void WrongKeyIsRefused()
        {
            string dir = Helpers.TempDir();
            string plain = Path.Combine(dir, "b.ini");
            File.WriteAllText(plain, "secret");
            string crypted = modcryptage.CryptFile(plain);

            // A wrong key gives an ApplicationException rather than garbled text.
            Assert.Throws<ApplicationException>(() => modcryptage.DeCrypt_69_ToString(crypted, "another key"));
        }

        [Fact]
        public void CryptToBytesReadsBack()
        {
            string file = Path.Combine(Helpers.TempDir(), "c.cry");
            File.WriteAllBytes(file, modcryptage.Crypt_69_ToBytes("héllo", "pass"));

            // The string overload round-trips a non-ASCII letter.
            Assert.Equal("héllo", modcryptage.DeCrypt_69_ToString(file, "pass"));

            // 0xC3 0x28 and a lone 0x80 are not valid UTF-8, so only the byte overloads can carry
            // them unchanged.
            byte[] binary = { 0x00, 0xFF, 0xC3, 0x28, 0x80, 0x0A };
            File.WriteAllBytes(file, modcryptage.Crypt_69_ToBytes(binary, "pass"));
            Assert.Equal(binary, modcryptage.Decrypt_69_ToBytes(file, "pass"));
        }

        [Fact]
        public void IniFileReadsWritesAndComparesWithoutCase()
        {
            IniFile ini = new IniFile();
            // The comment line is skipped, and the section is stored under the name "Customer".
            ini.ReadFrom(new MemoryStream(Encoding.UTF8.GetBytes("; comment\n[Customer]\nAppName=Demo\n")));
            // Section names match without case, so this replaces the value read above instead of
            // adding a section.
            ini.SetValue("customer", "AppName", "Other");
            // A number is stored as its text; it reads back as "3".
            ini.SetValue("transfert", "Path", 3);
            MemoryStream written = new MemoryStream();
            ini.WriteTo(written);

            IniFile back = new IniFile();
            back.ReadFrom(new MemoryStream(written.ToArray()));
            Assert.Equal("Other", back.GetValue("CUSTOMER", "appname"));
            Assert.Equal("3", back.GetValue("transfert", "Path"));
            // Assert.Throws checks the exact type, so a missing key throws a plain Exception.
            Assert.Throws<Exception>(() => back.GetValue("transfert", "missing"));
            // Built with false, the reader gives null for a missing key; the default constructor
            // acts like true.
            Assert.Null(new IniFile(false).GetValue("transfert", "missing"));
            Assert.Throws<Exception>(() => new IniFile(true).GetValue("transfert", "missing"));
        }

        [Fact]
        public void SP_FileIniGivesEmptyForMissingFileSectionOrKey()
        {
            string file = Path.Combine(Helpers.TempDir(), "install.ini");
            File.WriteAllText(file, "[customer]\nAppName=Demo\n");

            // Section and key match without case.
            Assert.Equal("Demo", SP_FileIni.SP_FileIni_ReadString(file, "Customer", "appname"));
            // A missing key, a missing section and a missing file all give an empty string, never
            // an exception.
            Assert.Equal("", SP_FileIni.SP_FileIni_ReadString(file, "customer", "Missing"));
            Assert.Equal("", SP_FileIni.SP_FileIni_ReadString(file, "plugins", "AppName"));
            Assert.Equal("", SP_FileIni.SP_FileIni_ReadString(file + ".none", "customer", "AppName"));
        }

        [Fact]
        public void ReduceQuotesStripsTheQuotesOfASwitchValue()
        {
            // Quotes around the value and a lone trailing quote are removed; a string that is only
            // a quote is kept as is.
            Assert.Equal("/a b/c", modArguments.ReduceQuotes("\"/a b/c\""));
            Assert.Equal("/a b/c", modArguments.ReduceQuotes("/a b/c\""));
            Assert.Equal("\"", modArguments.ReduceQuotes("\""));
        }

        [Fact]
        public void CommandArgumentsAreReadOnFirstUse()
        {
            // Clears the cached arguments so the next access reads the command line again.
            typeof(modArguments).GetField("_arguments", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

            Assert.Equal(Environment.GetCommandLineArgs().Length, modArguments.CommandArgumentsCount);
            Assert.Equal(Environment.GetCommandLineArgs()[0], modArguments.CommandArgument(0, false));
        }

        [Fact]
        public void WinVersionTextNamesAVersionItDoesNotList()
        {
            // Where these tests run, no listed Windows version matches, and the text falls back to
            // Environment.OSVersion.VersionString.
            Assert.Equal(ModVersionInfo.viWinVersionConstants.viWinUnknown, ModVersionInfo.WinVersion);
            Assert.Equal(Environment.OSVersion.VersionString, ModVersionInfo.WinVersionText);
        }

        [Fact]
        public void FindfilemsnCountsUpInItsFolder()
        {
            string dir = Helpers.TempDir();

            // Each call in the same folder counts up by one, and a new folder starts again at "1".
            Assert.Equal("1", modDoc2Post.Findfilemsn(dir));
            Assert.Equal("2", modDoc2Post.Findfilemsn(dir));
            Assert.Equal("1", modDoc2Post.Findfilemsn(Helpers.TempDir()));
        }

        [Fact]
        public void CallGScriptTurnsPostScriptIntoPdf()
        {
            string dir = Helpers.TempDir();
            string ps = Path.Combine(dir, "job.ps");
            File.WriteAllText(ps, "%!PS\n/Helvetica findfont 20 scalefont setfont 72 700 moveto (Bonjour) show showpage\n");
            // Ghostscript is loaded from the shared install folder; this setting is static and
            // kept for later tests.
            modOptions.Options.DirectoryGhostscriptBinaries = Helpers.SharedInstall;

            modGhostScript.CallGScript(ps, Path.Combine(dir, "job.pdf"), modOptions.Options, modGhostScript.tGhostscriptDevice.PDF);

            // A PDF file starts with the "%PDF" header.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(dir, "job.pdf")));
            // A missing input file makes the conversion throw.
            Assert.Throws<Exception>(() => modGhostScript.CallGScript(Path.Combine(dir, "none.ps"), Path.Combine(dir, "none.pdf"), modOptions.Options, modGhostScript.tGhostscriptDevice.PDF));
        }

        [Fact]
        public void PackMakesAnArchiveThat7zaLists()
        {
            string install = Helpers.SharedInstall;
            string dir = Helpers.TempDir();
            File.WriteAllText(Path.Combine(dir, "doc.xml"), "<job/>");
            File.WriteAllText(Path.Combine(dir, "doc.cry"), "data");
            // The static application name is set before packing.
            modDoc2Post.AppName = "Demo";

            // The archive is made beside the XML file, named after it, with the .lgd extension.
            string archive = new modPacking(install).Pack(Path.Combine(dir, "doc.xml"), Path.Combine(dir, "doc.cry"));

            Assert.Equal(Path.Combine(dir, "doc.lgd"), archive);
            string output;
            // 7za lists the archive with the password given here and exits with 0.
            Assert.Equal(0, Helpers.Run("7za", "l -pARCHIVE_PASSWORD_PLACEHOLDER \"" + archive + "\"", null, null, out output));
            Assert.Contains("doc.xml", output);
            Assert.Contains("doc.cry", output);

            File.Delete(Path.Combine(dir, "doc.cry"));
            // Packing refuses a missing input file with an ApplicationException.
            Assert.Throws<ApplicationException>(() => new modPacking(install).Pack(Path.Combine(dir, "doc.xml"), Path.Combine(dir, "doc.cry")));
        }
    }
}
