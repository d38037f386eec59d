/*
 * Works as a print-spool sink: it loads customer settings from install.ini, can wait for free disk
 * space, then streams standard input in chunks into a newly created .tm file whose name is never
 * reused, mirroring each chunk into a second folder when one is set. In text mode the first chunk
 * is also scanned for a "%%For: " line so a %username% placeholder in the output folder can be
 * filled in. GetFileHandle creates files exclusively and rewrites the path it is given, so cleanup
 * sees the real name. Failures delete partial files, set exit code -1 and append to a log.
 */
using System;
using System.Runtime.InteropServices;

namespace MiniSpooler
{
    internal static class modMain
    {
        /// <summary>
        /// Mirrors the Win32 OVERLAPPED layout; every WriteFile call here passes IntPtr.Zero
        /// instead, so all writes are synchronous.
        /// </summary>
        public struct OVERLAPPED
        {
            public IntPtr InternalLow;
            public IntPtr InternalHigh;
            public int OffsetHigh;
            public int OffsetLow;
            public IntPtr EventHandle;
        }

        public const int FILE_ATTRIBUTE_NORMAL = 0x80;
        public const int INVALID_HANDLE_VALUE = -1;
        public const int GENERIC_WRITE = 0x40000000;
        public const int CREATE_NEW = 1;
        public const int CREATE_ALWAYS = 2;
        public const int OPEN_EXISTING = 3;
        public const int FILE_SHARE_DELETE = 4;
        public const int FILE_SHARE_READ = 1;
        public const int FILE_FLAG_DELETE_ON_CLOSE = 0x4000000;
        /// <summary>
        /// CreateFile with CREATE_NEW reports one of these two codes when the name is taken;
        /// GetFileHandle treats both as a reason to try another name.
        /// </summary>
        private const int ERROR_FILE_EXISTS = 80;
        private const int ERROR_ALREADY_EXISTS = 183;

        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateFile([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpFileName, int dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DeleteFile([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetLastError();

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, byte[] Buffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hFile);

        /// <summary>
        /// Reads settings from install.ini, then copies standard input into a new, uniquely named
        /// .tm file. A second copy is written when DoubleRun is on. Any exception is logged and
        /// then swallowed; the process exit code -1 is the only failure signal.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            string outputPath = null;
            string iniFile;
            string section;
            string key;
            try
            {
                // When the PATHINSTALL switch is absent or empty, install.ini is looked for beside
                // the executable.
                string pathInstall = Go2PDFCommon.modArguments.CommandSwitch("PATHINSTALL", true);
                if (string.IsNullOrEmpty(pathInstall))
                {
                    pathInstall = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                }
                iniFile = System.IO.Path.Combine(pathInstall, "install.ini");
                section = "customer";
                key = "AppName";
                // section and key are shared variables passed by reference to each read, with only
                // key changing between calls. AppName is the only setting put into shared static
                // state; the rest stay local to Main.
                Go2PDFCommon.modDoc2Post.AppName = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);

                key = "CreationPath";
                outputPath = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);

                key = "SafeMode";
                string safemode = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                key = "MinFreeSize";
                string minFreeSizeText = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                long minFreeSize;
                // A missing or non-numeric MinFreeSize falls back to 100000000, compared later
                // with DriveInfo.AvailableFreeSpace, which counts bytes.
                if (!long.TryParse(minFreeSizeText, out minFreeSize))
                {
                    minFreeSize = 100000000;
                }

                key = "DoubleRun";
                string doubleRun = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                string outputPathAux = null;
                // "true" and "yes" match in any case, but "1" must match exactly.
                // DoubleRunOutputPath is read only on a match; otherwise outputPathAux stays null,
                // and an empty value also means no mirror file, given the IsNullOrEmpty checks
                // later.
                if (string.Compare(doubleRun, "true", StringComparison.InvariantCultureIgnoreCase) == 0 || string.Compare(doubleRun, "1") == 0 || string.Compare(doubleRun, "yes", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    key = "DoubleRunOutputPath";
                    outputPathAux = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                }

                if (string.IsNullOrEmpty(outputPath))
                {
                    outputPath = Go2PDFCommon.modGeneral.GetGo2PdfTemporaryDirectory();
                }

                // Safe mode applies only when SafeMode is exactly "1" and the path starts with a
                // letter, as in C:\spool; UNC paths starting with "\\" skip the check. The loop
                // polls every 10 seconds with no upper bound, so the process stays blocked until
                // free space reaches MinFreeSize.
                if (safemode == "1" && char.IsLetter(outputPath[0]))
                {
                    System.IO.DriveInfo checkDriveSize = new System.IO.DriveInfo(outputPath[0].ToString());
                    while (checkDriveSize.AvailableFreeSpace < minFreeSize)
                    {
                        System.Threading.Thread.Sleep(10000);
                    }
                }

                key = "Binary";
                string binary = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                // Binary mode copies raw bytes; any other Binary value, including a missing key,
                // takes the text path below, which also handles the %username% placeholder.
                if (binary.Equals("true", StringComparison.InvariantCultureIgnoreCase) || binary.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || binary.Equals("1"))
                {
                    byte[] chunk = new byte[8193];
                    int nbrBytesRead = 0;
                    int nbrBytesWritten = 0;
                    bool success = false;
                    // The name is "outfile_" plus 14 date-time digits, an underscore, six
                    // fractional-second digits and ".tm"; both folders get the same base name,
                    // though GetFileHandle may add underscores to either one on its own.
                    string fileName = "outfile_" + DateTime.Now.ToString("yyyyMMddHHmmss_ffffff") + ".tm";
                    outputPath = System.IO.Path.Combine(outputPath, fileName);
                    string fileaux = null;
                    // This call sits outside the inner try, so if it throws, no cleanup runs here
                    // and the outer catch only logs. GetFileHandle may rewrite outputPath, which
                    // keeps the later delete aimed at the file actually created.
                    IntPtr outHandle = GetFileHandle(ref outputPath);
                    IntPtr outputAuxHandle = IntPtr.Zero;
                    try
                    {
                        if (!string.IsNullOrEmpty(outputPathAux))
                        {
                            fileaux = System.IO.Path.Combine(outputPathAux, fileName);
                            outputAuxHandle = GetFileHandle(ref fileaux);
                        }
                        // Reads up to 8193 bytes at a time; a read of 0 means standard input has
                        // ended, so empty input leaves an empty file.
                        nbrBytesRead = Console.OpenStandardInput().Read(chunk, 0, chunk.Length);
                        while (nbrBytesRead != 0)
                        {
                            success = WriteFile(outHandle, chunk, nbrBytesRead, ref nbrBytesWritten, IntPtr.Zero);
                            // The mirror write's result is not checked, and it reuses
                            // nbrBytesWritten; only a failed primary write stops the copy.
                            if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                            {
                                WriteFile(outputAuxHandle, chunk, nbrBytesRead, ref nbrBytesWritten, IntPtr.Zero);
                            }
                            if (!success)
                            {
                                throw new ApplicationException("write error");
                            }
                            nbrBytesRead = Console.OpenStandardInput().Read(chunk, 0, chunk.Length);
                        }
                    }
                    catch (Exception)
                    {
                        // Deletes run before the handles are closed; the FILE_SHARE_DELETE share
                        // mode granted in GetFileHandle lets them succeed while a handle is still
                        // open. The rethrow below then lets the outer catch write the log entry.
                        System.IO.File.Delete(outputPath);
                        if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                        {
                            System.IO.File.Delete(fileaux);
                        }
                        CloseHandle(outHandle);
                        if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                        {
                            CloseHandle(outputAuxHandle);
                        }
                        Environment.ExitCode = -1;
                        throw;
                    }
                    CloseHandle(outHandle);
                    if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                    {
                        CloseHandle(outputAuxHandle);
                    }
                }
                else
                {
                    byte[] chunk = new byte[8193];
                    // Only this first chunk is decoded and searched for the user name, so a
                    // "%%For: " line must lie within the first 8193 bytes of input.
                    int nbrBytesRead = Console.OpenStandardInput().Read(chunk, 0, chunk.Length);
                    string chunkText = System.Text.Encoding.ASCII.GetString(chunk);
                    // Splitting on the first character of Environment.NewLine, a carriage return
                    // on Windows, ends each piece at a line break, so "%%For: alice\r\n..." yields
                    // the user name "alice".
                    string[] lines = chunkText.Split(Environment.NewLine[0]);
                    if (outputPath.IndexOf("%username%") > 0)
                    {
                        foreach (string line in lines)
                        {
                            if (line.IndexOf("%%For: ") >= 0)
                            {
                                // Only the first line holding "%%For: " is used; the text after
                                // the marker becomes the folder name, and both outcomes of the
                                // existence check leave the loop.
                                string username = line.Substring(line.IndexOf("%%For: ") + "%%For: ".Length);
                                if (!IsValidUserFolderName(username))
                                {
                                    throw new ApplicationException("invalid user name");
                                }
                                // Every %username% occurrence is replaced; with no "%%For: " line
                                // in the first chunk the placeholder stays in the path literally.
                                outputPath = outputPath.Replace("%username%", username);
                                if (System.IO.Directory.Exists(outputPath))
                                {
                                    break;
                                }
                                System.IO.Directory.CreateDirectory(outputPath);
                                break;
                            }
                        }
                    }
                    int nbrBytesWritten = 0;
                    string fileName = "outfile_" + DateTime.Now.ToString("yyyyMMddHHmmss_ffffff") + ".tm";
                    string fileaux = null;
                    outputPath = System.IO.Path.Combine(outputPath, fileName);
                    IntPtr outHandle = GetFileHandle(ref outputPath);
                    IntPtr outputAuxHandle = IntPtr.Zero;
                    try
                    {
                        if (!string.IsNullOrEmpty(outputPathAux))
                        {
                            fileaux = System.IO.Path.Combine(outputPathAux, fileName);
                            outputAuxHandle = GetFileHandle(ref fileaux);
                        }
                        // The do-while writes the chunk already read for the user-name scan before
                        // reading more, so those first bytes reach the file.
                        do
                        {
                            bool success = WriteFile(outHandle, chunk, nbrBytesRead, ref nbrBytesWritten, IntPtr.Zero);
                            if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                            {
                                WriteFile(outputAuxHandle, chunk, nbrBytesRead, ref nbrBytesWritten, IntPtr.Zero);
                            }
                            if (!success)
                            {
                                throw new ApplicationException("write error");
                            }
                            nbrBytesRead = Console.OpenStandardInput().Read(chunk, 0, chunk.Length);
                        } while (nbrBytesRead != 0);
                        CloseHandle(outHandle);
                        if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                        {
                            CloseHandle(outputAuxHandle);
                        }
                    }
                    catch (Exception)
                    {
                        // As in binary mode, both partial output files are removed.
                        System.IO.File.Delete(outputPath);
                        CloseHandle(outHandle);
                        if (outputAuxHandle != IntPtr.Zero && outputAuxHandle.ToInt32() != INVALID_HANDLE_VALUE)
                        {
                            System.IO.File.Delete(fileaux);
                            CloseHandle(outputAuxHandle);
                        }
                        Environment.ExitCode = -1;
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached on any failure, including the rethrows from both copy paths after their
                // cleanup.
                Environment.ExitCode = -1;
                // PATHINSTALL is re-read here with the executable-folder fallback used at startup.
                string pathInstall = Go2PDFCommon.modArguments.CommandSwitch("PATHINSTALL", true);
                if (string.IsNullOrEmpty(pathInstall))
                {
                    pathInstall = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                }
                iniFile = System.IO.Path.Combine(pathInstall, "install.ini");
                section = "customer";
                key = "LogFilePath";
                string logFilePath = SP_FileIni.SP_FileIni_ReadString(ref iniFile, ref section, ref key);
                // Without LogFilePath the log goes to "logs\spooler.log" under the output folder,
                // made when missing. By this point outputPath may include the generated file name.
                string logFolder = null;
                if (string.IsNullOrEmpty(logFilePath))
                {
                    if (System.IO.Path.GetFileName(outputPath).StartsWith("outfile_"))
                        outputPath = System.IO.Path.GetDirectoryName(outputPath);
                    logFolder = System.IO.Path.Combine(outputPath, "logs");
                    logFilePath = System.IO.Path.Combine(logFolder, "spooler.log");
                }
                // Nothing is logged while outputPath is still null, which is the case when the
                // failure comes before CreationPath is read, even if LogFilePath names a file.
                if (!string.IsNullOrEmpty(outputPath))
                {
                    try
                    {
                        // logFolder is set only for the default location, so a configured
                        // LogFilePath must point into a folder that already exists.
                        if (logFolder != null)
                            System.IO.Directory.CreateDirectory(logFolder);
                        System.IO.FileStream logStream = new System.IO.FileStream(logFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                        System.IO.StreamWriter logWriter = new System.IO.StreamWriter(logStream);
                        // Each entry starts with the UTC time in the current culture's default
                        // format, then ex.ToString(), which includes the stack trace.
                        logWriter.WriteLine(DateTime.Now.ToUniversalTime().ToString() + " " + ex.ToString());
                        logWriter.Close();
                        logStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a name only if it is non-empty, not made solely of spaces and dots, and free of
        /// characters invalid in file names, path separators included; "alice" passes while "..", "
        /// . " and "a\b" fail, so the substituted value stays a single folder-name component.
        /// </summary>
        private static bool IsValidUserFolderName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Trim().Trim('.').Length == 0)
            {
                return false;
            }
            return name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Opens a new file for writing with CREATE_NEW, so an existing file is never overwritten.
        /// When the name is taken it appends "_" and retries, turning "outfile_X.tm" into
        /// "outfile_X.tm_", then "outfile_X.tm__", and hands the final name back through ref. Any
        /// other error, such as a missing folder or denied access, throws a Win32Exception with
        /// that code.
        /// </summary>
        public static IntPtr GetFileHandle(ref string outFilePath)
        {
            IntPtr handle;
            do
            {
                handle = CreateFile(ref outFilePath, GENERIC_WRITE, FILE_SHARE_DELETE + FILE_SHARE_READ, IntPtr.Zero, CREATE_NEW, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                if (handle == IntPtr.Zero || handle.ToInt32() == INVALID_HANDLE_VALUE)
                {
                    // Marshal.GetLastWin32Error reads the code saved right after CreateFile
                    // because the import sets SetLastError = true.
                    int lastError = Marshal.GetLastWin32Error();
                    if (lastError != ERROR_FILE_EXISTS && lastError != ERROR_ALREADY_EXISTS)
                    {
                        throw new System.ComponentModel.Win32Exception(lastError);
                    }
                    outFilePath = outFilePath + "_";
                }
            } while (handle == IntPtr.Zero || handle.ToInt32() == INVALID_HANDLE_VALUE);
            return handle;
        }
    }
}
