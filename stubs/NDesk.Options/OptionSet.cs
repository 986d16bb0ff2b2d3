// Stand-in for the NDesk.Options package (not served by any registry here): its OptionSet and OptionException
// as the code calls them, handing the parsing on to the served Mono.Options, which grew out of it.
using System;
using System.Collections.Generic;

namespace NDesk.Options
{
    public class OptionException : Exception
    {
        public OptionException(string message, string optionName, Exception innerException) : base(message, innerException)
        {
            OptionName = optionName;
        }

        public string OptionName { get; }
    }

    public class OptionSet : Mono.Options.OptionSet
    {
        /// <summary>
        /// Runs the actions of the options given; returns the arguments that are no option.
        /// </summary>
        public new List<string> Parse(IEnumerable<string> arguments)
        {
            try
            {
                return base.Parse(arguments);
            }
            catch (Mono.Options.OptionException e)
            {
                throw new OptionException(e.Message, e.OptionName, e);
            }
        }
    }
}
