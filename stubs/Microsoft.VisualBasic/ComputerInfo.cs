// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (Microsoft.VisualBasic.dll), which Mono on Debian
// does not ship. Only the member the WorkflowEngine calls: the installed memory, read from /proc/meminfo.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.VisualBasic.Devices
{
	public class ComputerInfo
	{
		/// <summary>
		/// Total physical memory of this machine in bytes.
		/// </summary>
		public ulong TotalPhysicalMemory
		{
			get
			{
				string line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
				// MemTotal is in kB; the Visual Basic class asks Windows instead.
				return ulong.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
			}
		}
	}
}
