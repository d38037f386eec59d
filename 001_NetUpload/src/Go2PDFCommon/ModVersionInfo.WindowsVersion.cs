/*
 * Reports which Windows version the program runs on by reading Environment.OSVersion, and says
 * whether it runs in a terminal server session. Major and Minor cast the raw version numbers onto
 * the enums below. WinVersion combines the platform, major and minor numbers into one
 * viWinVersionConstants value, and WinVersionText turns that value into a display name. No state
 * is cached, so each property reads the current OS version again.
 */
using System;
using System.IO;
using System.Windows.Forms;


namespace Go2PDFCommon
{
    public static partial class ModVersionInfo
	{
		// Windows Version Constants
        public enum viWinVersionConstants
		{
		    /// <summary>
		    /// Being first, viWinUnknown has the value 0, so a default-initialised variable of this
		    /// type holds it; WinVersion also returns it for every combination it does not
		    /// recognise.
		    /// </summary>
		    viWinUnknown,
            viWin95,
            viWin98,
		    viWinME,
		    viWinNT351,
			viWinNT4,
			viWin2000,
			viWinXP,
			viWin2003,
            viWinVISTA,
            viWinSeven
		}

		//======================================
		// Elements of OSVERSIONINFO structure
		//======================================

		// Major Constants
		public enum viMajorConstants
		{
			viMajorWindowsNT351 = 3,
			viMajorWindows9x_NT4 = 4,
			viMajorWindows2000_XP = 5,
			viMajorWindows2000_VISTA = 6
		}

		// Minor Constants
		public enum viMinorConstants
		{
			viMinorWindows95_NT4_2000 = 0,
			viMinorXP_Seven = 1,
			/// <summary>
			/// Has the same value, 0, as viMinorWindows95_NT4_2000, so both names stand for one
			/// value; WinVersion tests for Vista through viMinorWindows95_NT4_2000.
			/// </summary>
			viMinorVISTA = 0,
			viMinor2003 = 2,
			viMinorWindows98 = 10,
			viMinorWindowsNT351 = 51,
			viMinorWindowsMe = 90
		}

		// PlatformId Constants
		public enum viPlatformIdConstants
		{
			/// <summary>
			/// These values match System.PlatformID (Win32S = 0, Win32Windows = 1, Win32NT = 2), so
			/// a PlatformID can be cast to this enum directly.
			/// </summary>
			viPlatformWIN32s = 0,
			viPlatformWIN32_9x = 1,
			viPlatformWIN32_NT = 2
		}

		// ProductType Constants
		public enum viProductTypeConstants
		{
			viPTWorkstation = 1,
			viPTDomainController = 2,
			viPTServer = 3
		}

		//==============================================================
		//==============================================================
		//=============================
		//  Elements of OSVERSIONINFO
		//=============================

		// Retrieve Actual Build for Windows

		public static int BuildNumber
		{
            get { return Environment.OSVersion.Version.Build; }
        }

		// Retrieve Major Version for Windows
		public static viMajorConstants Major
		{
			get
			{
				// The cast accepts any integer, so a major version such as 10 becomes an enum
				// value with no name, and WinVersion then finds no case for it.
				return (viMajorConstants)(Environment.OSVersion.Version.Major);
			}
		}

		// Retrieve Minor Version for Windows
		public static viMinorConstants Minor
		{
			get
			{
                try
                {
                    return (viMinorConstants)(Environment.OSVersion.Version.Minor);
                }
                catch (Exception)
                {
                    return viMinorConstants.viMinorWindows95_NT4_2000;
                }
			}
		}


		// Retrieve Platform Id for Windows (Win32s, Windows 9x, Windows NT...)
		public static System.PlatformID PlatformID
		{
			get
			{
				return Environment.OSVersion.Platform;
			}
		}

		/// viWinVersion is deprecated
		public static viWinVersionConstants WinVersion
		{
			get
			{
                // Example: Win32NT with major 6 and minor 1 gives viWinSeven, and major 5 with
                // minor 2 gives viWin2003; major 6 with minor 2 matches no branch and returns
                // viWinUnknown.
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32Windows:
                        switch (Minor)
                        {
                            case viMinorConstants.viMinorWindows95_NT4_2000:
                                return viWinVersionConstants.viWin95;
                            case viMinorConstants.viMinorWindows98:
                                return viWinVersionConstants.viWin98;
                            case viMinorConstants.viMinorWindowsMe:
                                return viWinVersionConstants.viWinME;
                        }
                        // A 9x minor number other than 0, 10 or 90 leaves this inner switch and
                        // ends at the viWinUnknown return below.
                        break;

                    case PlatformID.Win32NT:
                        switch (Major)
                        {
                            case viMajorConstants.viMajorWindowsNT351:
                                return viWinVersionConstants.viWinNT351;

                            case viMajorConstants.viMajorWindows9x_NT4:
                                return viWinVersionConstants.viWinNT4;

                            case viMajorConstants.viMajorWindows2000_XP:
                                if (Minor == viMinorConstants.viMinor2003)
                                    return viWinVersionConstants.viWin2003;
                                else if (Minor == viMinorConstants.viMinorXP_Seven)
                                    return viWinVersionConstants.viWinXP;
                                else if (Minor == viMinorConstants.viMinorWindows95_NT4_2000)
                                    return viWinVersionConstants.viWin2000;
                                else
                                    return viWinVersionConstants.viWinUnknown;

                            case viMajorConstants.viMajorWindows2000_VISTA:
                                if (Minor == viMinorConstants.viMinorWindows95_NT4_2000)
                                    return viWinVersionConstants.viWinVISTA;
                                else if (Minor == viMinorConstants.viMinorXP_Seven)
                                    return viWinVersionConstants.viWinSeven;
                                else
                                    return viWinVersionConstants.viWinUnknown;
                        }
                        break;
                }

                return viWinVersionConstants.viWinUnknown;
			}
		}
        public static string WinVersionText
        {
            get
            {
                switch (WinVersion)
                {
                    case viWinVersionConstants.viWin95:
                        return "Windows 95";
                    case viWinVersionConstants.viWin98:
                        return "Windows 98";
                    case viWinVersionConstants.viWinME:
                        return "Windows ME";
                    case viWinVersionConstants.viWinNT351:
                        return "Windows NT 3.51";
                    case viWinVersionConstants.viWinNT4:
                        return "Windows NT 4.0";
                    case viWinVersionConstants.viWin2000:
                        return "Windows 2000";
                    case viWinVersionConstants.viWinXP:
                        return "Windows XP";
                    case viWinVersionConstants.viWin2003:
                        return "Windows 2003";
                    case viWinVersionConstants.viWinVISTA:
                        return "Windows VISTA";
                    case viWinVersionConstants.viWinSeven:
                        return "Windows Seven";
                    default:
                        // For viWinUnknown, including any version newer than those listed, the
                        // text is the framework's own version string rather than a fixed name.
                        return Environment.OSVersion.VersionString;
                }
            }
		}

		// SuiteMask Constants
		public enum viSuiteMaskConstants
		{

			/// <summary>
			/// Each value is a single bit, so several suites can be combined with bitwise OR and
			/// tested with AND.
			/// </summary>
			viSMSmallBusiness = 0x00000001,
			viSMEnterprise = 0x00000002,
			viSMBackOffice = 0x00000004,
			viSMCommunications = 0x00000008,
			viSMTerminal = 0x00000010,
			viSMSmallBusinessRestricted = 0x00000020,
			viSMEmbeddedNT = 0x00000040,
			viSMDataCenter = 0x00000080
		}

        public static bool IsTerminalServer()
        {
            // True when the process runs inside a Remote Desktop (terminal services) client
            // session.
            return System.Windows.Forms.SystemInformation.TerminalServerSession;
        }


	}
}
