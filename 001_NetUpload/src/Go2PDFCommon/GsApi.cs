using System;
using System.Runtime.InteropServices;

namespace Go2PDFCommon
{
	/// <summary>
	/// Loads the Ghostscript DLL at run time with LoadLibrary and binds its exported API through
	/// delegates. The library is unloaded after every call.
	/// </summary>
	public class GsApi
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct GSVersion
        {
            [MarshalAs(UnmanagedType.LPStr)]
            internal string product; // Version string for Ghostscript's product name.

            [MarshalAs(UnmanagedType.LPStr)]
            internal string copyright; // Copyright string, typically shown in the About box.

            [MarshalAs(UnmanagedType.I4)]
            internal int revision; // Revision number, 805 means version 8.05.

            [MarshalAs(UnmanagedType.I4)]
            internal int revisionDate; // Date the revision was released.
        };

        // Delegate used to communicate with Ghostscript.
        // The definition is platform independent.
        private delegate int gsdll_stdin_delegate(IntPtr gsInstanceHandle,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder buf, int len);

        // Delegate used to communicate with Ghostscript.
        // The definition is platform independent.
        private delegate int gsdll_stdout_delegate(IntPtr gsInstanceHandle,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder buf, int len);

        // Delegate used to communicate with Ghostscript.
        // The definition is platform independent.
        private delegate int gsdll_stderr_delegate(IntPtr gsInstanceHandle,
            [MarshalAs(UnmanagedType.LPStr)] System.Text.StringBuilder buf, int len);

        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_new_instance]
        private delegate int GsApiNewInstanceInvoker(ref IntPtr instance,
            IntPtr callerHandle);

        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_init_with_args]
        private delegate int GsApiInitWithArgsInvoker(IntPtr instance,
            int argumentCount,
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)]
            string[] arguments
        );

        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_exit]
        private delegate int GsApiExitInvoker(IntPtr instance);

        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_delete_instance]
        private delegate int GsApiDeleteInstanceInvoker(IntPtr instance);

        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_revision]
        private delegate int GsApiRevisionInvoker(
            IntPtr version,
            int len /* sizeof(gsapi_revision_t) */
        );
        // Delegate used to load Ghostscript dynamically.
        // The definition is platform independent.
        // [Ghostscript API function gsapi_set_stdio]
        private delegate int GsApiSetStdioInvoker(
            IntPtr instance,
            gsdll_stdin_delegate stdin_fn,
            gsdll_stdout_delegate stdout_fn,
            gsdll_stderr_delegate stderr_fn
        );
        //---------------------------------------------------------------
        private static IntPtr _gsPtr = IntPtr.Zero;
        /// <summary>
        /// These delegates stay valid only while _gsPtr holds the loaded library. After ReleaseGS
        /// they point into freed memory until InitGs binds them again.
        /// </summary>
        private static GsApiNewInstanceInvoker gsapi_new_instance = null;
        private static GsApiInitWithArgsInvoker gsapi_init_with_args = null;
        private static GsApiExitInvoker gsapi_exit = null;
        private static GsApiDeleteInstanceInvoker gsapi_delete_instance = null;
        private static GsApiRevisionInvoker gsapi_revision = null;
        private static GsApiSetStdioInvoker gsapi_set_stdio = null;

        [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi,
           SetLastError = true, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern int FreeLibrary(IntPtr hModule);

        // Helper function that loads the dll and imports the functions.
        //---------------------------------------------------------------
        private static void InitGs()
        {
            // The load is skipped if the library is already loaded. Every caller pairs this with
            // ReleaseGS, so in practice each call loads the DLL again.
            if (_gsPtr == IntPtr.Zero)
            {
                // The DLL name depends on the process bitness (gsdll32.dll or gsdll64.dll), and
                // the file is looked up in the configured Ghostscript folder.
                _gsPtr = LoadLibrary(System.IO.Path.Combine(modOptions.Options.DirectoryGhostscriptBinaries,GsDllName));
                if (_gsPtr == IntPtr.Zero)
                  throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");
                // If an export is missing, GetProcAddress returns zero and
                // GetDelegateForFunctionPointer throws ArgumentNullException before the null check
                // is reached.
                gsapi_delete_instance = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_delete_instance"),
                    typeof(GsApiDeleteInstanceInvoker)) as GsApiDeleteInstanceInvoker;
                if (gsapi_delete_instance == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");

                gsapi_exit = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_exit"),
                    typeof(GsApiExitInvoker)) as GsApiExitInvoker;
                if (gsapi_exit == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");
                
                gsapi_init_with_args = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_init_with_args"),
                    typeof(GsApiInitWithArgsInvoker)) as GsApiInitWithArgsInvoker;
                if (gsapi_init_with_args == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");

                gsapi_new_instance = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_new_instance"),
                    typeof(GsApiNewInstanceInvoker)) as GsApiNewInstanceInvoker;
                if (gsapi_new_instance == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");

      
                gsapi_revision = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_revision"),
                    typeof(GsApiRevisionInvoker)) as GsApiRevisionInvoker;
                if (gsapi_revision == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");

                gsapi_set_stdio = Marshal.GetDelegateForFunctionPointer(
                    GetProcAddress(_gsPtr, "gsapi_set_stdio"),
                    typeof(GsApiSetStdioInvoker)) as GsApiSetStdioInvoker;
                if (gsapi_set_stdio == null)
                    throw new System.ApplicationException("Erreur à l'initialisation de ghostscript");


            }
        }

        /// <summary>
        /// Safe to call when nothing is loaded. Resetting _gsPtr makes the next InitGs load the
        /// library again.
        /// </summary>
        private static void ReleaseGS()
        {
            if (_gsPtr != IntPtr.Zero)
            {
                FreeLibrary(_gsPtr);
                _gsPtr = IntPtr.Zero;
            }
        }

        // Called from Ghostscript on stdin.
        //---------------------------------------------------------------
        private static int gsdll_stdin(IntPtr gsInstance,
                                  System.Text.StringBuilder buf,
                                  int len)
        {
            return 0;
        }

        // Called from Ghostscript on stdout.
        //---------------------------------------------------------------
        private static int gsdll_stdout(IntPtr gsInstance,
                                   System.Text.StringBuilder buf,
                                   int len)
        {
            return len;
        }

        // Called from Ghostscript on stderr.
        //---------------------------------------------------------------
        private static int gsdll_stderr(IntPtr gsInstance,
                                   System.Text.StringBuilder buf,
                                   int len)
        {
            return len;
        }

      /// <summary>
      /// The name must match the DLL's bitness, because a 64-bit process cannot load a 32-bit DLL.
      /// </summary>
      public static string GsDllName 
      {
        get 
        {
          return  "gsdll" + ModVersionInfo.GetWindowsArchitecture() + ".dll";
        }
      }

        //---------------------------------------------------------------
        public static bool CallGS(string[] args)
        {
            int retry = 0;
            while (retry < 4) // pour toujours retourner une erreur générique
            {
                // Reset on each attempt so that a failed attempt's handle is not reused.
                IntPtr gsInstance = IntPtr.Zero;
                InitGs();
                try
                {
  
                    // Call the Ghostscript function to create a handle to Ghostscript.
                    int rc = gsapi_new_instance(ref gsInstance, IntPtr.Zero);
                    if (rc < 0)
                        throw new Exception("Unable to create ghostscript instance");

                    // Set the callbacks for stdin, stdout and stderr with a call
                    // to the Ghostscript function gsapi_set_stdio.
                    gsdll_stdin_delegate gsdll_stdin_dgt = new gsdll_stdin_delegate(gsdll_stdin);                    
                    // The delegates are held in locals and kept alive below, so they stay
                    // reachable while native code may call them, up to gsapi_exit.
                    gsdll_stdout_delegate gsdll_stdout_dgt = new gsdll_stdout_delegate(gsdll_stdout);                    
                    gsdll_stderr_delegate gsdll_stderr_dgt = new gsdll_stderr_delegate(gsdll_stderr);
                    gsapi_set_stdio(gsInstance,
                                   gsdll_stdin_dgt,
                                   gsdll_stdout_dgt,
                                   gsdll_stderr_dgt);

                    // Call the Ghostscript function to initialize Ghostscript.
                    rc = gsapi_init_with_args(gsInstance,
                                             args.Length, //argc is the number of strings in argv
                                             args         //argv is the set of strings from the command line             
                    );

          
                    // Call the Ghostscript function to shutdown Ghostscript.
                    gsapi_exit(gsInstance);

                    // Call the Ghostscript function to delete the handle.
                    gsapi_delete_instance(gsInstance);
                    GC.KeepAlive(gsdll_stdin_dgt);
                    GC.KeepAlive(gsdll_stdout_dgt);
                    GC.KeepAlive(gsdll_stderr_dgt);

                    if (rc < 0)
                        throw new Exception("Unable to generate file " + rc);
                    return true;
                }
                catch (System.Exception)
                {
                    retry++;
                }
                finally
                {
                    // Runs after both success and failure, so the library is unloaded before the
                    // next retry or before the method returns.
                    ReleaseGS();
                }
            }
            throw new Exception("PDF conversion failed");
        }
        /// <summary>
        /// Loads the library only to read the revision, then unloads it. The string fields are
        /// copied into managed strings before ReleaseGS runs; the library's own strings are not
        /// freed.
        /// </summary>
        internal static GSVersion GetGhostscriptRevision()
        {
          InitGs();
          IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(GSVersion)));
          try
          {
            // Call the Ghostscript function to get the revision numbers.
            // The struct size is passed so that Ghostscript can check it against its own
            // gsapi_revision_t. A nonzero return means the size does not match.
            int rc = gsapi_revision(buffer, Marshal.SizeOf(typeof(GSVersion)));
            if (rc != 0)
              throw new System.ApplicationException("Unable to get ghostscript revision");
            return (GSVersion)Marshal.PtrToStructure(buffer, typeof(GSVersion));
          }
          finally
          {
            Marshal.FreeHGlobal(buffer);
            ReleaseGS();
          }
        }

	}
}
