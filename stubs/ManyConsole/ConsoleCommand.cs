// Stand-in for ManyConsole's ConsoleCommand (the package is not served here), written from its
// callers: a command names itself with IsCommand, declares its options with HasOption and does
// its work in Run. Only the members that the commands call are here.
using System;
using Mono.Options;

namespace ManyConsole
{
    public abstract class ConsoleCommand
    {
        public string Command { get; private set; }

        public string OneLineDescription { get; private set; }

        /// <summary>
        /// The options declared with HasOption, parsed by ConsoleCommandDispatcher before Run.
        /// </summary>
        public OptionSet Options { get; } = new OptionSet();

        public ConsoleCommand IsCommand(string command, string oneLineDescription = "")
        {
            Command = command;
            OneLineDescription = oneLineDescription;
            return this;
        }

        /// <summary>
        /// Declares an option in Mono.Options' prototype syntax, for example "b|bucket=" for an
        /// option with a value or "incremental" for a flag.
        /// </summary>
        public ConsoleCommand HasOption(string prototype, string description, Action<string> action)
        {
            Options.Add(prototype, description, action);
            return this;
        }

        /// <summary>
        /// Runs the command with the arguments that no option took, and returns the exit code.
        /// </summary>
        public abstract int Run(string[] remainingArguments);
    }
}
