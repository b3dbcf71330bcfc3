// Stand-in for the scheduler's reload tool (Common Files\Evritra\Scheduler\reloadsched.exe), which
// belongs to the scheduler and can't be had here: it reads the task entry that SetScheduler wrote
// and prints it as the schedule it reloaded.
using System;
using Microsoft.Win32;

namespace ReloadSched
{
	public class ReloadSched
	{
		public static void Main(String[] args)
		{
			RegistryKey task = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Evritra\\Scheduler\\Tasks\\System Update");
			Console.WriteLine("reloaded: Mode " + task.GetValue("Mode") + ", DayOfMonth " + task.GetValue("DayOfMonth") + ", Hour " + task.GetValue("Hour"));
			task.Close();
		}
	}
}
