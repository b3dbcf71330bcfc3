using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace WorkAfterReboot.Tests
{
	public class WorkAfterRebootTests
	{
		private const string Evritra = "SOFTWARE\\Evritra";
		private const string SystemUpdate = Evritra + "\\System Update";
		private const string Checker = SystemUpdate + "\\Preferences\\UserSettings\\Scheduler";
		private const string Saved = SystemUpdate + "\\SavedScheduler";
		private const string Task = Evritra + "\\Scheduler\\Tasks\\System Update";

		static WorkAfterRebootTests()
		{
			// Mono reads the registry's folder once, at the first access: a fresh one, never the machine's.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		}

		[Fact]
		public void DefaultScheduleTakesTheSavedCopy()
		{
			Seed("1", "15");
			// Only the schedule and the detection are printed: any other line is an error, such as a
			// missing reload tool.
			Assert.Equal("Monthly   1  11" + Environment.NewLine + "detect: true" + Environment.NewLine, Run());
			Assert.Equal("15", Value(Checker, "RunOn"));
			Assert.Equal("9", Value(Checker, "RunAt"));
			Assert.Equal(8, Value(Task, "Mode"));
			Assert.Equal(15, Value(Task, "DayOfMonth"));
			Assert.Equal(9, Value(Task, "Hour"));
			Assert.Null(Registry.LocalMachine.OpenSubKey(Saved));
			Assert.Equal("Yes", Value(SystemUpdate, "AppliedSchedulerPatch"));
		}

		[Theory]
		[InlineData("01")] // a day the user chose
		[InlineData(null)] // no checker on the machine
		public void OtherSchedulesAreLeftAlone(string runOn)
		{
			Seed(runOn, "15");
			Run();
			Assert.Equal(runOn, Value(Checker, "RunOn"));
			Assert.Equal(1, Value(Task, "DayOfMonth"));
			Assert.Equal("15", Value(Saved, "RunOn"));
			Assert.Null(Value(SystemUpdate, "AppliedSchedulerPatch"));
		}

		[Fact]
		public void DefaultScheduleWithoutSavedCopyStays()
		{
			Seed("1", null);
			Run();
			Assert.Equal("1", Value(Checker, "RunOn"));
			Assert.Equal(1, Value(Task, "DayOfMonth"));
			Assert.Equal("Yes", Value(SystemUpdate, "AppliedSchedulerPatch"));
		}

		[Fact]
		public void SavedDayThatIsNoNumberReachesOnlyTheCheckerAndIsKept()
		{
			Seed("1", "x");
			Run();
			Assert.Equal("x", Value(Checker, "RunOn"));
			Assert.Equal(1, Value(Task, "DayOfMonth"));
			Assert.Equal("x", Value(Saved, "RunOn"));
			Assert.Null(Value(SystemUpdate, "AppliedSchedulerPatch"));
		}

		// Lays the keys anew: the task entry on its present values, the checker's monthly schedule
		// at hour 11 on the given day and the saved copy at hour 9; null leaves a key out.
		private static void Seed(string runOn, string savedRunOn)
		{
			Registry.LocalMachine.DeleteSubKeyTree(Evritra, false);
			Write(Task, "Mode", 8, "DayOfMonth", 1, "Hour", 11);
			if(runOn != null)
			{
				Write(Checker, "Frequency", "Monthly", "RunOn", runOn, "RunAt", "11");
			}
			if(savedRunOn != null)
			{
				Write(Saved, "RunOn", savedRunOn, "RunAt", "9");
			}
		}

		private static void Write(string key, params object[] namesAndValues)
		{
			RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(key);
			for(int i = 0; i < namesAndValues.Length; i += 2)
			{
				registryKey.SetValue((string) namesAndValues[i], namesAndValues[i + 1]);
			}
			registryKey.Close();
		}

		private static object Value(string key, string name)
		{
			RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key);
			return registryKey == null ? null : registryKey.GetValue(name);
		}

		private static string Run()
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				WorkAfterReboot.Main(new String[0]);
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}
	}
}
