/*
 * Wraps CryptedReader and CryptedWriter to encrypt and decrypt strings, byte arrays and files with
 * a password, and recognises an encrypted file by a marker in its header. CryptFileWithGnuPG
 * instead encrypts by running gpg.exe as a separate process. Passwords become key bytes through
 * ASCII encoding, except in CryptFile, which uses the UTF-8 bytes of a fixed key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;

namespace Go2PDFCommon
{
	public static class modcryptage
	{
		public static  bool IsCrypted(string filePath)
		{			
			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// A file shorter than 19 bytes is reported as not encrypted; of the bytes read,
				// only the eight at offsets 2 to 9 are compared with the marker.
				byte[] buff = new byte[19];
				int i = fs.Read(buff, 0, 19);
				if (i == 19)
				{
					string temp =Encoding.ASCII.GetString(buff, 2, 8);
					return (temp == "VELVILIA");
				}
				return false;
			}
		}
		public static string DeCrypt_69_ToString(string fichier, string motPasse)
		{
			// ASCII encoding turns any non-ASCII password character into '?', so the key must be
			// built the same way as in Crypt_69_ToBytes for decryption to match.
			using (CryptedReader cr = new CryptedReader(fichier, Encoding.ASCII.GetBytes(motPasse)))			
			using (StreamReader sr = new StreamReader(cr, Encoding.UTF8, false))
			{
				return sr.ReadToEnd();
			}
		}
		public static byte[] Crypt_69_ToBytes(string chaine, string motPasse)
		{
			MemoryStream ms = new MemoryStream();
			using (CryptedWriter cw = new CryptedWriter(ms, Encoding.ASCII.GetBytes(motPasse)))
			{
				// The string is encoded as UTF-8, matching the UTF-8 StreamReader used in
				// DeCrypt_69_ToString.
				byte[] bytes = Encoding.UTF8.GetBytes(chaine);
				cw.Write(bytes, 0, bytes.Length);
				return ms.ToArray();
			}
		}
		public static byte[] Crypt_69_ToBytes(byte[] chaine, string motPasse)
		{
			MemoryStream ms = new MemoryStream();
			using (CryptedWriter cw = new CryptedWriter(ms, Encoding.ASCII.GetBytes(motPasse)))
			{
				cw.Write(chaine, 0, chaine.Length);
				return ms.ToArray();
			}
		}
		/// <summary>
		/// Returns the decrypted bytes as they are, so binary content comes back unchanged.
		/// </summary>
		public static byte[] Decrypt_69_ToBytes(string fichier, string motPasse)
		{
			using (CryptedReader cr = new CryptedReader(fichier, Encoding.ASCII.GetBytes(motPasse)))
			using (MemoryStream ms = new MemoryStream())
			{
				cr.CopyTo(ms);
				return ms.ToArray();
			}
		}
		public static string CryptFile(string filePath)
		{
			string directory = Path.GetDirectoryName(filePath);
			string fileName = Path.GetFileNameWithoutExtension(filePath);
			// The output sits beside the input with its extension replaced, so C:\d\a.pdf becomes
			// C:\d\a.cry.
			string outputFile = Path.Combine(directory, fileName + ".cry");
			using (CryptedWriter cw = new CryptedWriter(outputFile, Encoding.UTF8.GetBytes("CRYPT_KEY_PLACEHOLDER")))
			using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] buff = new byte[65536];
				int lu = 0;
				// Copies in 64 KB blocks; when Read returns 0 the loop still makes one zero-length
				// Write before it stops.
				do
				{
					lu = fs.Read(buff, 0, buff.Length);
					cw.Write(buff, 0, lu);
				} while (lu != 0);
			}
			return outputFile;
		}
		public static string CryptFileWithGnuPG(string filePath,string pathInstall)
		{
			string directory = Path.GetDirectoryName(filePath);
			string fileName = Path.GetFileNameWithoutExtension(filePath);
			string outputFile = Path.Combine(directory, fileName + ".cry");
			ProcessStartInfo oInfo = new ProcessStartInfo();
			oInfo.FileName = Path.Combine(pathInstall, "gpg.exe");
			oInfo.WindowStyle = ProcessWindowStyle.Hidden;
			// The keyring home and gpg.exe both come from pathInstall; -e encrypts, -a produces
			// ASCII armour, and --batch stops gpg from prompting. Every path is quoted with
			// QuoteArgument so spaces survive.
			oInfo.Arguments = "--homedir " + QuoteArgument(pathInstall) + " -ea -r technique@mail.example -o " + QuoteArgument(outputFile) + " --batch " + QuoteArgument(filePath);            
			// WaitForExit blocks the caller until gpg ends.
			Process proc = Process.Start(oInfo);
			proc.WaitForExit();	
            return outputFile;
		}
		/// <summary>
		/// Quotes one argument by Windows command-line rules: backslashes are doubled only before a
		/// quote or before the closing quote, so a\"b becomes "a\\\"b" and C:\dir\ becomes
		/// "C:\dir\\".
		/// </summary>
		private static string QuoteArgument(string value)
		{
			// Null or empty becomes "" so the argument still takes its position on the command
			// line.
			if (string.IsNullOrEmpty(value))
				return "\"\"";
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					sb.Append('\\', backslashes * 2 + 1);
					sb.Append('"');
				}
				else
				{
					sb.Append('\\', backslashes);
					sb.Append(c);
				}
				backslashes = 0;
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
	}
}
