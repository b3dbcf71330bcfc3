/*
 * Restores a machine-wide update schedule from a saved copy in the registry, but only when the
 * current schedule holds exactly monthly, day 1, hour 11. Main runs the steps in a fixed order. It
 * checks the schedule, copies the saved run day and hour as strings into the preferences key, then
 * writes them as numbers into the task key and launches a reload program. Last, it deletes the
 * saved copy and writes a marker value. Each step opens its own HKLM keys for writing and closes
 * them in finally. Errors are printed and swallowed, and only the check and the task step return a
 * result.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace WorkAfterReboot
{
	public class WorkAfterReboot
	{
		[STAThread]
		public static void Main(String[] args)
		{
			WorkAfterReboot work = new WorkAfterReboot();
			if(work.DetectSchedulerSettings())
			{
                // Order matters: both Set methods read SavedScheduler, so it must be deleted only
                // after them, and the flag is set last; when the scheduler fails to take the saved
                // copy, both are skipped and the copy is kept.
                work.SetTvsuScheduler();
				if(work.SetScheduler())
				{
					work.DeleteRegistryEntries();
					work.SetupFlag();
				}
			}
		}
		
		
		/// <summary>
		/// Opening these HKLM keys for writing needs administrative rights; without them OpenSubKey
		/// throws, and each method's catch absorbs it.
		/// </summary>
		private readonly string tvsuScheduler = "SOFTWARE\\Evritra\\System Update\\Preferences\\UserSettings\\Scheduler";
		private readonly string scheduler = "SOFTWARE\\Evritra\\Scheduler\\Tasks\\System Update";
		private readonly string savedScheduler = "SOFTWARE\\Evritra\\System Update\\SavedScheduler";
		private readonly string systemUpdate = "SOFTWARE\\Evritra\\System Update";
		

		/// <summary>
		/// Any failure, including a missing key (rk stays null), is ignored silently, so Main
		/// cannot tell whether the marker was written.
		/// </summary>
		private void SetupFlag()
		{
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine.OpenSubKey(this.systemUpdate, true);
				rk.SetValue("AppliedSchedulerPatch", "Yes");
			}
			catch(Exception)
			{}
			finally
			{
				if(rk != null)
				{
					rk.Close();
				}
			}
		}
		
		private bool DetectSchedulerSettings()
		{
			RegistryKey systemUpdateRegistryKey = null;
			try
			{
				systemUpdateRegistryKey = Registry.LocalMachine.OpenSubKey(this.tvsuScheduler, true);
				String frequency = (String) systemUpdateRegistryKey.GetValue("Frequency");
				String runOn = (String) systemUpdateRegistryKey.GetValue("RunOn");
				String runAt = (String) systemUpdateRegistryKey.GetValue("RunAt");
				Console.WriteLine(frequency + "   " +runOn + "  " + runAt);
				// Frequency is matched ignoring case, so "Monthly" passes, but "01" or "11 " fail.
				// A missing value makes ToUpper throw on null, and a missing key makes GetValue
				// throw; both end in the catch and return false.
				if((frequency.ToUpper() == "MONTHLY") && (runOn == "1") && (runAt == "11"))
				{
					Console.WriteLine("detect: true");
					return true;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
			finally
			{
				if(systemUpdateRegistryKey != null)
				{
					systemUpdateRegistryKey.Close();
				}
			}
			return false;
		}
		
		private void DeleteRegistryEntries()
		{
			RegistryKey systemUpdateRegistryKey = null;
			try
			{
				systemUpdateRegistryKey = Registry.LocalMachine.OpenSubKey(this.systemUpdate, true);
				// Passing false means an already deleted SavedScheduler raises no error.
				systemUpdateRegistryKey.DeleteSubKey("SavedScheduler", false);
			}
			catch(Exception e)
			{
                Console.WriteLine(e.Message);     
			}
			finally
			{
				if(systemUpdateRegistryKey != null)
				{
					systemUpdateRegistryKey.Close();
				}
			}
		}
		
		
		/// <summary>
		/// With no saved copy nothing changes. If saved RunAt is missing, SetValue throws on null
		/// after RunOn is written, so the key is left half updated.
		/// </summary>
		private void SetTvsuScheduler()
		{
			RegistryKey systemUpdateRegistryKey = null;
			RegistryKey saveScheduler = null;
			try
			{
				systemUpdateRegistryKey = Registry.LocalMachine.OpenSubKey(this.tvsuScheduler, true);
				saveScheduler = Registry.LocalMachine.OpenSubKey(this.savedScheduler, true);
				if(saveScheduler != null)
				{
					String runOn = (String) saveScheduler.GetValue("RunOn");
					String runAt = (String) saveScheduler.GetValue("RunAt");
					systemUpdateRegistryKey.SetValue("RunOn", runOn);
					systemUpdateRegistryKey.SetValue("RunAt", runAt);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
			}
			finally
			{
				if(systemUpdateRegistryKey != null)
				{
					systemUpdateRegistryKey.Close();
				}
				if(saveScheduler != null)
				{
					saveScheduler.Close();
				}
			}
		}
		
		/// <summary>
		/// Returns true also when no saved copy exists, so Main still deletes and sets the marker.
		/// </summary>
		private bool SetScheduler()
		{
			RegistryKey schedulerRegistryKey = null;
			RegistryKey saveScheduler = null;
			try
			{
				schedulerRegistryKey = Registry.LocalMachine.OpenSubKey(this.scheduler, true);
				saveScheduler = Registry.LocalMachine.OpenSubKey(this.savedScheduler, true);
				if(saveScheduler != null)
				{
					// Throws if a saved value is missing or not numeric; the catch then skips the
					// scheduler values and the reload together, and returns false.
					int runOn = int.Parse((String) saveScheduler.GetValue("RunOn"));
					int runAt = int.Parse((String) saveScheduler.GetValue("RunAt"));
					// The values are boxed ints, so they are stored as DWORDs; saved "15" and "3"
					// give DayOfMonth 15 and Hour 3.
					schedulerRegistryKey.SetValue("Mode", 8);
					schedulerRegistryKey.SetValue("DayOfMonth", runOn);
					schedulerRegistryKey.SetValue("Hour", runAt);

					String reloadApp = @"Common Files\Evritra\Scheduler\reloadsched.exe";
					// Start does not wait for the program. If it cannot start, the throw returns
					// false even though the values above are already written.
					reloadApp = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), reloadApp);
					Process reload = new Process();
					reload.StartInfo.FileName = reloadApp;
					reload.Start();
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				return false;
			}
			finally
			{
				if(schedulerRegistryKey != null)
				{
					schedulerRegistryKey.Close();
				}
				if(saveScheduler != null)
				{
					saveScheduler.Close();
				}
			}
			return true;
		}
	}
}
