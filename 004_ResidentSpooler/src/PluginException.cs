/*
 * Three exception types with no extra state, except PluginStoppedProcessingException, which stores
 * the constructor's message and returns it from the overridden Message.
 */
using System;

namespace ResidentSpooler
{
	public class PluginCancelProcessingException : Exception
	{
        public PluginCancelProcessingException() { }
    }

    public class PluginFileAnalysisException : Exception
    {
        public PluginFileAnalysisException() { }
    }

    public class PluginStoppedProcessingException : Exception
    {
        private string _message;

        public PluginStoppedProcessingException(string message)
        {
			_message = message;
        }

        public override string Message
        {
            get { return _message; }
        }
    }
}
