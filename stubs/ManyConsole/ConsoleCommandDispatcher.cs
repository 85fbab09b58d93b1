// Stand-in for ManyConsole's ConsoleCommandDispatcher (the package is not served here), written
// from its callers: the program finds its commands with FindCommandsInSameAssemblyAs and hands
// them its arguments with DispatchCommand. Only the members that the program calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Options;

namespace ManyConsole
{
    public static class ConsoleCommandDispatcher
    {
        /// <summary>
        /// Creates one instance of each concrete ConsoleCommand in the assembly of the given type
        /// that has a public parameterless constructor, sorted by command name.
        /// </summary>
        public static IEnumerable<ConsoleCommand> FindCommandsInSameAssemblyAs(Type typeInSameAssembly)
        {
            return typeInSameAssembly.Assembly.GetTypes()
                .Where(type => typeof(ConsoleCommand).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                .Select(type => (ConsoleCommand)Activator.CreateInstance(type))
                .OrderBy(command => command.Command, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Runs the command named by the first argument with the options that follow it, and
        /// returns its exit code. No command, an unknown command, a bad option or an argument that
        /// no option takes prints the usage and returns 1; an exception thrown by the command
        /// prints its messages and returns 1.
        /// </summary>
        public static int DispatchCommand(IEnumerable<ConsoleCommand> commands, string[] arguments, TextWriter console)
        {
            var list = commands.ToList();

            if (arguments.Length == 0)
            {
                console.WriteLine("No command given.");
                WriteUsage(list, console);
                return 1;
            }

            var command = list.FirstOrDefault(c => string.Equals(c.Command, arguments[0], StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                console.WriteLine("Unknown command \"{0}\".", arguments[0]);
                WriteUsage(list, console);
                return 1;
            }

            string[] remaining;
            try
            {
                remaining = command.Options.Parse(arguments.Skip(1)).ToArray();
            }
            catch (OptionException e)
            {
                console.WriteLine(e.Message);
                WriteUsage(new[] { command }, console);
                return 1;
            }

            // Mono.Options passes on what it does not know, such as a misspelt option. No
            // command here takes arguments besides its options, so anything left is refused.
            if (remaining.Length > 0)
            {
                console.WriteLine("Unknown argument(s): {0}", string.Join(" ", remaining));
                WriteUsage(new[] { command }, console);
                return 1;
            }

            try
            {
                return command.Run(remaining);
            }
            catch (Exception e)
            {
                // The commands wait on tasks, so the cause is often inside an AggregateException
                // or an InnerException: every message down the chain is printed.
                WriteMessages(e, console);
                return 1;
            }
        }

        static void WriteMessages(Exception e, TextWriter console)
        {
            console.WriteLine(e.Message);

            if (e is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                    WriteMessages(inner, console);
            }
            else if (e.InnerException != null)
            {
                WriteMessages(e.InnerException, console);
            }
        }

        static void WriteUsage(IEnumerable<ConsoleCommand> commands, TextWriter console)
        {
            console.WriteLine();
            console.WriteLine("Commands:");

            foreach (var command in commands)
            {
                console.WriteLine("  {0,-12}{1}", command.Command, command.OneLineDescription);
                command.Options.WriteOptionDescriptions(console);
                console.WriteLine();
            }
        }
    }
}
