using System;
using CommandLine;

namespace Tallavel.Messaging
{
    public class CommandOptions
    {
        [Option('h', "help", DefaultValue = false, HelpText = "Show the options of this command")]
        public bool Help { get; set; }

        /// <summary>
        /// Prints help and returns true only when Help is set, which tells the caller to stop
        /// handling the command.
        /// </summary>
        public bool HandleHelp()
        {
            if (!Help)
            {
                return false;
            }
            Console.Write(Parser.GetHelpText(this));
            return true;
        }
    }
}
