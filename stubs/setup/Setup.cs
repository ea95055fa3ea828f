// Stand-in for setup.exe, the WorkflowEngine installer that a server hands out at WorkflowEngine/setup.exe
// (SearchEngine.Install downloads and starts it). It installs nothing: it says that it ran.
using System;

static class Setup
{
	static void Main()
	{
		Console.WriteLine("setup.exe ran from " + AppDomain.CurrentDomain.BaseDirectory);
	}
}
