using System.IO;

namespace Go2PDFCommon
{
    /// <summary>
    /// Options read from install.ini of the install folder.
    /// </summary>
    public static class modOptions
    {
        public class tOptions
        {
            public string DirectoryGhostscriptBinaries;
        }

        public static tOptions Options = new tOptions();

        /// <summary>
        /// The install folder is the PATHINSTALL switch, else the executable's folder. The
        /// Ghostscript folder is [customer] GhostscriptDirectory, else the install folder.
        /// </summary>
        public static void ReadOptions()
        {
            string pathInstall = modArguments.CommandSwitch("PATHINSTALL", true);
            if (string.IsNullOrEmpty(pathInstall))
                pathInstall = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

            tOptions options = new tOptions();
            options.DirectoryGhostscriptBinaries = SP_FileIni.SP_FileIni_ReadString(Path.Combine(pathInstall, "install.ini"), "customer", "GhostscriptDirectory");
            if (string.IsNullOrEmpty(options.DirectoryGhostscriptBinaries))
                options.DirectoryGhostscriptBinaries = pathInstall;
            Options = options;
        }
    }
}
