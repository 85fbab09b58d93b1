using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ManyConsole;
using System.ComponentModel;

namespace Backup
{
	class Program
	{
		static int Main(string[] args)
		{
			// Each "@file" argument is replaced by the arguments in that file, and the first
			// argument then names the command to run.
			args = args.SelectMany(ExpandArgument).ToArray();
			return ConsoleCommandDispatcher.DispatchCommand(GetCommands(), args, Console.Out);
		}

		static IEnumerable<ConsoleCommand> GetCommands()
		{
			return ConsoleCommandDispatcher.FindCommandsInSameAssemblyAs(typeof(Program));
		}

		[DllImport("shell32.dll", SetLastError = true)]
		static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine, out int pNumArgs);

		static string[] CommandLineToArgs(string commandLine)
		{
			// The system call gives the program's own path for an empty line; a blank file holds no arguments.
			if (string.IsNullOrWhiteSpace(commandLine))
				return new string[0];
			int argc;
			// Strings are split with the Windows command-line quoting rules.
			var argv = CommandLineToArgvW(commandLine, out argc);
			if (argv == IntPtr.Zero)
				throw new Win32Exception();
			try
			{
				var args = new string[argc];
				for (var i = 0; i < args.Length; i++)
				{
					// The result is an array of string pointers spaced IntPtr.Size apart.
					var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
					args[i] = Marshal.PtrToStringUni(p);
				}

				return args;
			}
			finally
			{
				// The array and its strings come back as one allocation, so one free releases
				// both.
				Marshal.FreeHGlobal(argv);
			}
		}

		static IEnumerable<string> ExpandArgument(string arg)
		{
			// An argument starting with "@" is replaced by the arguments read from that file.
			// Arguments inside the file are not expanded again.
			return arg.StartsWith("@") ? CommandLineToArgs(File.ReadAllText(arg.Substring(1))) : new[] { arg };
		}
	}
}
