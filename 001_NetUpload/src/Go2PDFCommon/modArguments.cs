using System;
using System.Collections.Generic;
using System.Collections.Specialized;


namespace Go2PDFCommon
{
    public static class modArguments
    {
        // IMPLANTATIONS EN PRIVATE
        //   ( VARIABLES, METHODES )

        // à retourner pour "CommandLine"
        static string _commandLine;

        // STRING COLLECTION pour "_arguments"
        static StringCollection _arguments;

        /// <summary>
        /// Gets or sets the command line.
        /// </summary>
        /// <value>The command line.</value>
        public static string CommandLine
        {
            get { return _commandLine; }
            set { _commandLine = value.Trim(); }
        }



        /// <summary>
        /// Gets the command arguments count.
        /// </summary>
        /// <value>The command arguments count.</value>
        public static int CommandArgumentsCount
        {
            get { zInitArguments(); return _arguments.Count; }
        }

        /// <summary>
        /// Commands the argument.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="ReducedQuotes">if set to <c>true</c> [reduced quotes].</param>
        /// <returns></returns>
        public static string CommandArgument(int index, bool ReducedQuotes)
        {
            zInitArguments();
            if (ReducedQuotes)
                return ReduceQuotes(_arguments[index]);
            else
                return _arguments[index];
        }

        /// <summary>
        /// Commands the switch.
        /// </summary>
        /// <param name="switchName">The switch name.</param>
        /// <param name="ReducedQuotes">if set to <c>true</c> [reduced quotes].</param>
        /// <returns></returns>
        public static string CommandSwitch(string switchName, bool ReducedQuotes)
        {
            _GetArguments();
            foreach (string str in _arguments)
            {
                if ((str.StartsWith("-")) || (str.StartsWith("/")))
                {
                    if (str.IndexOf(switchName, StringComparison.InvariantCultureIgnoreCase) == 1)
                    {
                        int index = switchName.Length + 1;
                        if (index < str.Length)
                        {
                            if (ReducedQuotes)
                                return ReduceQuotes(str.Substring(index));
                            return str.Substring(index);
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Reduces the quotes.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns></returns>
        public static string ReduceQuotes(string arg)
        {
            if (arg.Length > 2)
            {
                if ((arg[0] == '"') && (arg[arg.Length - 1] == '"'))
                    return arg.Substring(1, arg.Length - 2);
                else if (arg.EndsWith("\""))
                    return arg.Substring(0, arg.Length - 1);
                else
                    return arg;
            }
            else
                return arg;
        }


        /// <summary>
        /// To get the arguments.
        /// </summary>
        public static void _GetArguments()
        {
            _arguments = new StringCollection();
            _arguments.AddRange(System.Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Initializes the arguments.
        /// </summary>
        private static void zInitArguments()
        {
            if(_arguments == null)
                _GetArguments();
        }


    }
}
