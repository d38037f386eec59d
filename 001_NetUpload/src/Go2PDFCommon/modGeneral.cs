/*
 * Static helpers for a Windows Forms application: picking temporary and user folders, opening
 * documents through the shell, changing forms through Win32 calls, starting processes, checking
 * paths and file types, and cleaning file names. Some folder helpers build on others:
 * GetGo2PdfTemporaryDirectory starts from GetUserBaseDirectory and adds subfolders, and
 * GetTempPath picks between GetMyLocalAppData and GetMyAppData. No method keeps state between
 * calls. The form helpers need a form whose window handle exists or can be created.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Principal;

namespace Go2PDFCommon {
  public static class modGeneral {

#region Temporary directory
    /// <summary>
    /// Uses local application data on versions above ModVersionInfo.viMajorWindows9x_NT4 and
    /// roaming application data otherwise. If GetFolderPath returns an empty string, a fixed output
    /// folder is used instead.
    /// </summary>
    public static string GetTempPath() {
      string path;
      if (ModVersionInfo.Major > ModVersionInfo.viMajorConstants.viMajorWindows9x_NT4)
        path = GetMyLocalAppData();
      else
        path = GetMyAppData();
      if (string.IsNullOrEmpty(path))
        path = @"C:\output\";
      return path;
    }

    ///<summary>http://msdn.microsoft.com/en-us/library/aa364992.aspx
    ///C:\Users\<user>\AppData\Local\Temp\2
    ///</summary>
    public static string GetTempPathApi() {
      int lenPath; 
      System.Text.StringBuilder lpBuffer = new System.Text.StringBuilder(Win32.MAX_PATH);

      // GetTempPath returns the number of characters it copied, or 0 on failure; on failure the
      // drive root is returned.
      lenPath = (int)Win32.GetTempPath(Win32.MAX_PATH, lpBuffer);
      if(lenPath>0)
        return lpBuffer.ToString();
      else
        return @"c:\";
    }
    #endregion
#region ShellExecute
    public static void OpenDocument(string filename) {
      int hr;
      IntPtr hwnd = Win32.GetDesktopWindow();

      // Runs the shell "open" verb with SW_SHOW (5), using the desktop window as parent.
      hr = Win32.ShellExecute(hwnd, "open", filename, string.Empty, string.Empty, 5);

      // If no program is associated with the file type, the Open With dialog is started through
      // rundll32 from the system directory, so the user can choose an application.
      if (hr == Win32.SE_ERR_NOASSOC) {
        System.Text.StringBuilder winsysdir = new System.Text.StringBuilder(Win32.MAX_PATH);

        Win32.GetSystemDirectory(winsysdir, winsysdir.Capacity);
        Win32.ShellExecute(hwnd, string.Empty, "RUNDLL32.EXE", "shell32.dll,OpenAs_RunDLL " + filename, winsysdir.ToString(), 5);
      }
    }
#endregion

#region Set Form Font
    public static void SetFont(System.Windows.Forms.Form frm, string Fontname, byte Charset, float Fontsize) {
      // Only the form's direct child controls get the font explicitly; nested controls change only
      // if they inherit their font from their parent.
      foreach (System.Windows.Forms.Control ctrl in frm.Controls)
        ctrl.Font = new System.Drawing.Font(Fontname, Fontsize, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Charset);
    }
#endregion
#region Remove Close Button
    public static void RemoveX(System.Windows.Forms.Form frm) {
      IntPtr MenuHandle = Win32.GetSystemMenu(frm.Handle, false);
      if (MenuHandle != IntPtr.Zero) {
        int MenuItemCount = Win32.GetMenuItemCount(MenuHandle);

        // Both positions come from the count read before any removal, so the last item must go
        // first. Removing count-2 first would shift the last item down, leaving count-1 past the
        // end.
        Win32.RemoveMenu(MenuHandle, MenuItemCount - 1, Win32.MF_REMOVE | Win32.MF_BYPOSITION); //close
        Win32.RemoveMenu(MenuHandle, MenuItemCount - 2, Win32.MF_REMOVE | Win32.MF_BYPOSITION);
        Win32.DrawMenuBar(frm.Handle);
      }
    }
#endregion
#region GetUserName System
    public static string GetUserName() {
      System.Text.StringBuilder username = new System.Text.StringBuilder(128);

      // Any false result from the call, such as a name longer than the 128-character buffer, is
      // reported as an ApplicationException.
      if (Win32.GetUserName(username, username.Capacity))
        return username.ToString();
      else
        throw new ApplicationException("Error while retrieving user name");
    }
#endregion
    public static bool IsFormLoaded(Form form) {
      return form.IsHandleCreated;
    }

#region Folders
    public static string GetDesktop() {
      return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
    }

    public static string GetMyFiles() {
      return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    }

    public static string GetMyAppData() {
      return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    public static string GetMyLocalAppData() {
      return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public static bool CheckPath (string pathOrFile) {
      return System.IO.File.Exists(pathOrFile) || System.IO.Directory.Exists(pathOrFile);
    }

    /// <summary>
    /// Trims first so trailing spaces cannot hide a final backslash. For example, " C:\temp "
    /// becomes "C:\temp\", and "C:\temp\" comes back unchanged.
    /// </summary>
    public static string CompletePath(string path) {
      if (string.IsNullOrEmpty(path))
        throw new ArgumentException("Path is empty");
      path=path.Trim();
      if (path.EndsWith("\\"))
        return path;
      else
        return path+ "\\";
    }

    /// <summary>
    /// The whole string becomes FileName and no Arguments are set, so it must name a program or
    /// document without parameters. The call blocks until the process exits and returns its exit
    /// code.
    /// </summary>
    public static int RunProgramWait(string strCmdLine, bool showWindow) {
      ProcessStartInfo cmd = new ProcessStartInfo();

      cmd.FileName = strCmdLine;

      if (showWindow)
        cmd.WindowStyle = ProcessWindowStyle.Normal;
      else
        cmd.WindowStyle = ProcessWindowStyle.Hidden;

      using (Process process = Process.Start(cmd)) {
        process.WaitForExit();
        return process.ExitCode;
      }


    }

    public static void RunProgramNoWait(string strCmdLine, bool showWindow) {
      ProcessStartInfo cmd = new ProcessStartInfo();

      cmd.FileName = strCmdLine;
      if (showWindow)
        cmd.WindowStyle = ProcessWindowStyle.Normal;
      else
        cmd.WindowStyle = ProcessWindowStyle.Hidden;
      // Disposes only the Process object straight away; the started program keeps running.
      using (Process process = Process.Start(cmd)) { }
    }
#endregion

    public static bool IsGoodDrive(string tDrive) {
      // Checks only the first two characters, so "D:\docs\a.pdf" is tested as "D:". A string
      // shorter than two characters makes Substring throw ArgumentOutOfRangeException.
      return System.IO.Directory.Exists(tDrive.Substring(0, 2));
    }

    ///<summary>Is this path valid(no check on existence)</summary>
    public static bool IsValidPath(string Path) {
      bool notInvalid = Path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) == -1;
      // IsPathRooted also accepts "\docs", which has no drive letter. A relative "docs\a.pdf" is
      // rejected.
      bool pathIsFullyQualified = System.IO.Path.IsPathRooted(Path);

      return notInvalid && pathIsFullyQualified;
    }
 #region FormInTaskbar
    /// <summary>Source Deprecated</summary>
    public static void FormInTaskbarD2P(System.Windows.Forms.Form form, bool ShowInTaskBar, bool NoFlicker) {
      // Same steps as FormInTaskbar, except that the form always ends up visible, even if it was
      // hidden before the call.
      long lngWinStyle;
      bool blnVisible = true;
      //optional to avoid flicker
      if (NoFlicker && blnVisible)
        Win32.LockWindowUpdate(Win32.GetDesktopWindow());
      //hide the form
      form.Visible = false;
      //retrieve the extended windowstyles
      lngWinStyle = Win32.GetWindowLong(form.Handle, Win32.GWL_EXSTYLE);
      if (ShowInTaskBar)
        // Add The Not Minimized WS_EX_APPWINDOW Flag To the window's extended style.
        lngWinStyle = lngWinStyle | Win32.WS_EX_APPWINDOW;
      else
        lngWinStyle = (lngWinStyle & ~Win32.WS_EX_APPWINDOW);

      Win32.SetWindowLong(form.Handle, Win32.GWL_EXSTYLE, lngWinStyle);
      form.Refresh();
      //show the form
      form.Visible = blnVisible;
      //remove form update
      if (NoFlicker && blnVisible)
        Win32.LockWindowUpdate(IntPtr.Zero);
    }

    public static void FormInTaskbar(System.Windows.Forms.Form form, bool ShowInTaskBar, bool NoFlicker) {
      long lngWinStyle;
      // Remembers visibility so a hidden form stays hidden. The desktop lock is taken only when
      // the form will be shown again.
      bool blnVisible = form.Visible;
      //optional to avoid flicker
      if (NoFlicker && blnVisible)
        Win32.LockWindowUpdate(Win32.GetDesktopWindow());
      //hide the form
      form.Visible = false;
      //retrieve the extended windowstyles
      lngWinStyle = Win32.GetWindowLong(form.Handle, Win32.GWL_EXSTYLE);
      // The form is hidden before WS_EX_APPWINDOW is changed and shown again afterwards, because
      // the taskbar picks up the changed style when the window reappears.
      if (ShowInTaskBar)
        // Add The Not Minimized WS_EX_APPWINDOW Flag To the window's extended style.
        lngWinStyle = lngWinStyle | Win32.WS_EX_APPWINDOW;
      else
        lngWinStyle = (lngWinStyle & ~Win32.WS_EX_APPWINDOW);

      Win32.SetWindowLong(form.Handle, Win32.GWL_EXSTYLE, lngWinStyle);
      form.Refresh();
      //show the form
      form.Visible = blnVisible;
      //remove form update
      if (NoFlicker && blnVisible)
        Win32.LockWindowUpdate(IntPtr.Zero);
    }
#endregion

    public static void HTMLHelp_ShowTopic(string sTopicFile) {

      // Looks for the help file beside the running executable and opens it with HH_DISPLAY_TOPIC
      // (0x0000) and no topic given.
      string chmfile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "Doc2Post.chm");
      Win32.HtmlHelp(IntPtr.Zero, chmfile , 0x0000, 0);
    }
    #region Library
    ///<summary>Free a library</summary>
    ///<returns>Number of retries</returns>
    public static int UnloadDLLComplete(IntPtr DLLHandle) {
      int cpt = 0;
      if (DLLHandle != IntPtr.Zero) {
        // Keeps calling FreeLibrary until it fails, pumping messages between calls; the returned
        // count is how many calls succeeded.
        while (Win32.FreeLibrary(DLLHandle)) {
          cpt++;
          System.Windows.Forms.Application.DoEvents();
        }
      }
      return cpt;
    }
    #endregion

   public static  bool FileISPrintable (string filename) {
      if (string.IsNullOrEmpty(filename))
        return false;
      string ext = System.IO.Path.GetExtension(filename);

      if (string.IsNullOrEmpty(ext))
        return false;

      // Only class registrations under HKEY_LOCAL_MACHINE are read. The default value of the
      // extension key names the file type; for example, ".txt" gives "txtfile".
      RegistryKey classkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\CLASSES\\" + ext);

      if (classkey == null)
        return false;
      
      object val = classkey.GetValue(String.Empty);

      classkey.Close();
      if (val == null)
        return false;

      string filetype = val.ToString();

      //test if a print method exist
      classkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\CLASSES\\" + filetype + "\\shell\\print");
      // A print verb under the file type's shell key means the shell can print it. The key is
      // opened only to test that it exists.
      if (classkey==null)
        return false;
      classkey.Close();
      return true;
    }

    ///<summary>Retrieve user base directory from token</summary>
    ///<returns>Base directory as a string (X:\Users\[user\Application Data for vista and older or X:\Documents and Settings\[user]</returns>
    public static string GetUserBaseDirectory () {
      System.Text.StringBuilder lpProfileDir = new System.Text.StringBuilder(Win32.MAX_PATH);
      // pcchSize passes the buffer capacity in characters by reference to GetUserProfileDirectory,
      // which reads the current user's token.
      int pcchSize = lpProfileDir.Capacity;

      using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
        Win32.GetUserProfileDirectory(identity.Token, lpProfileDir, ref pcchSize);
      return lpProfileDir.ToString();
    }

    public static string GetGo2PdfTemporaryDirectory(bool createIfNotExists) {
      string path = GetUserBaseDirectory();
      
      if (ModVersionInfo.Major < ModVersionInfo.viMajorConstants.viMajorWindows2000_VISTA)
        path = System.IO.Path.Combine(path, "Application Data");
      else
        path = System.IO.Path.Combine(path, "AppData");

      path = System.IO.Path.Combine(path, "Temp");
      // Each level is created only when requested. With createIfNotExists false, the path is
      // returned even if it does not exist.
      if (createIfNotExists && !System.IO.Directory.Exists(path))
        System.IO.Directory.CreateDirectory(path);

      path = System.IO.Path.Combine(path, modDoc2Post.AppName);
      if (createIfNotExists && !System.IO.Directory.Exists(path))
        System.IO.Directory.CreateDirectory(path);

      return path;
    }

    public static string GetGo2PdfTemporaryDirectory() {
      return GetGo2PdfTemporaryDirectory(true);
    }

    
    // remplace les caractères interdits par replacechar
    public static string ReplaceForbiddenChars(string chkStr, string replacechar)
    {
          // Example: "a:b?.pdf" with "_" gives "a_b_.pdf". Because replacechar is a string, it may
          // be several characters, or empty to drop the character.
          char[] forbiddenchars = System.IO.Path.GetInvalidFileNameChars();
          System.Text.StringBuilder sb = new System.Text.StringBuilder();

          foreach(char c in chkStr)
          {
            if(Array.IndexOf(forbiddenchars, c) < 0 )
            {
            	sb.Append(c);
            }else
            {
            	sb.Append(replacechar);
            }

          }
          return sb.ToString();
    }
  }
}
