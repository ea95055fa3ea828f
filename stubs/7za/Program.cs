// Stand-in for 7za.exe, the 7-Zip console program that WorkflowRunner.CleanUpSearchResults starts:
// hands its arguments on to Debian's 7za (package p7zip-full), whose switch for deleting the archived
// files is -sdel where 7za.exe took -df.
using System;
using System.Diagnostics;
using System.Linq;

static class Program
{
	static int Main(string[] args)
	{
		string arguments = string.Join(" ", args.Select(a => a == "-df" ? "-sdel" : "\"" + a + "\""));
		using (Process process = Process.Start(new ProcessStartInfo("7za", arguments) { UseShellExecute = false }))
		{
			process.WaitForExit();
			return process.ExitCode;
		}
	}
}
