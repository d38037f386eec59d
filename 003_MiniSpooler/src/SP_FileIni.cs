/*
 * Reads and writes single values in INI files through the ANSI Win32 private-profile functions,
 * and modMain uses the reader to fetch each customer setting from install.ini. Strings go by
 * reference only because the imports marshal them as VBByRefStr.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace MiniSpooler
{
    internal static class SP_FileIni
    {
        [DllImport("Kernel32", EntryPoint = "WritePrivateProfileStringA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int WritePrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpApplicationName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpString, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lplFileName);

        [DllImport("Kernel32", EntryPoint = "GetPrivateProfileStringA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetPrivateProfileString([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpApplicationName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpKeyName, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpDefault, StringBuilder lpReturnedString, int nSize, [MarshalAs(UnmanagedType.VBByRefStr)] ref string lpFileName);

        /// <summary>
        /// Returns "" when the file or key is missing, because the empty default makes the API copy
        /// zero characters; a key present with an empty value also gives "". Longer values are cut
        /// to fit the 500-character buffer.
        /// </summary>
        public static string SP_FileIni_ReadString(ref string fname, ref string Section, ref string key)
        {
            StringBuilder buffer = new StringBuilder(500);
            string defaultValue = "";
            int length = GetPrivateProfileString(ref Section, ref key, ref defaultValue, buffer, buffer.Capacity, ref fname);
            if (length == 0)
            {
                return "";
            }
            return buffer.ToString();
        }

        /// <summary>
        /// A nonzero API result means the value was stored; on failure the cause stays in the last
        /// Win32 error because SetLastError is on.
        /// </summary>
        public static bool SP_FileIni_WriteString(ref string fname, ref string Section, ref string key, ref string value)
        {
            int written = WritePrivateProfileString(ref Section, ref key, ref value, ref fname);
            return written != 0;
        }
    }
}
