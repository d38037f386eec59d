/*
 * Exception whose overridden Message returns the string stored by the constructor, not the base
 * message.
 */
using System;

namespace ResidentSpooler
{
    public class PluginInitializationException : Exception
    {
        private string _message;

        public PluginInitializationException(string message)
        {
            _message = message;
        }

        public override string Message
        {
            get { return _message; }
        }
    }
}
