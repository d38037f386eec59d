/*
 * Reports process bitness as "32" or "64" from pointer size, used to pick the Ghostscript DLL
 * name, and the application version with two fallbacks.
 */
using System;
using Microsoft.Win32;
using System.Reflection;
using System.Security;
namespace Go2PDFCommon
{
  public static partial class ModVersionInfo
  {
    public static string GetWindowsArchitecture()
    {
      return System.IntPtr.Size == 4 ? "32" : "64"; 
    }
    public static string applicationVersion()
    {
		try
		{
			return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
		}
		catch
		{
			try
			{
				return System.Windows.Forms.Application.ProductVersion;
			}
			catch
			{
				return "1.0.6";
			}
		}
    }
  }
}
