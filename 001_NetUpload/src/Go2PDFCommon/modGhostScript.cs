using System;
using System.IO;

namespace Go2PDFCommon
{
    /// <summary>
    /// Conversions through the Ghostscript library (GsApi).
    /// </summary>
    public static class modGhostScript
    {
        public enum tGhostscriptDevice
        {
            PDF
        }

        /// <summary>
        /// Converts input into output with the given device; throws when the conversion fails.
        /// </summary>
        public static void CallGScript(string input, string output, modOptions.tOptions options, tGhostscriptDevice device)
        {
            string deviceName;
            switch (device)
            {
                case tGhostscriptDevice.PDF:
                    deviceName = "pdfwrite";
                    break;
                default:
                    throw new ArgumentException("Unknown device " + device);
            }
            string[] args = { "gs", "-q", "-dNOPAUSE", "-dBATCH", "-dSAFER", "-sDEVICE=" + deviceName, "-sOutputFile=" + output, input };
            GsApi.CallGS(args);
            if (!File.Exists(output))
                throw new ApplicationException("Ghostscript wrote no " + output);
        }
    }
}
