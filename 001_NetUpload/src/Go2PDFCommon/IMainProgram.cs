/*
 * Host calls available to components: report a step and percentage, set a document type, show a
 * window through a delegate, and read a configuration path.
 */
using System;
using System.Windows.Forms;

namespace Go2PDFCommon
{
      public interface IMainProgram
      {
            void SetStepAsync(string step, int percentage);
            void SetDocumentTypeAsync(string documentType);
            object ShowWindow(Delegate d, params object[] args);
            string PluginsConfigurationPath { get; }
      }

}
