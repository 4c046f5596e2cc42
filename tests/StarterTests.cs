using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CountrySwitch.Tests
{
	/// <summary>
	/// The script runner shared by the app starter and the selector. Runs on Linux: a shell script
	/// named powershell.exe, first on PATH, takes the place of Windows PowerShell.
	/// </summary>
	public class StarterTests : IDisposable
	{
		readonly string logPath = LogWriter.FilePath;
		readonly string searchPath = Environment.GetEnvironmentVariable("PATH");
		readonly string folder = Path.Combine(Path.GetTempPath(), "CountrySwitchTests", Guid.NewGuid().ToString());

		public StarterTests()
		{
			Directory.CreateDirectory(folder);
			LogWriter.FilePath = folder;
			Environment.SetEnvironmentVariable("PATH", folder + ":" + searchPath);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("PATH", searchPath);
			LogWriter.FilePath = logPath;
			Directory.Delete(folder, true);
		}

		[Fact]
		public async Task ScriptWritingMoreThanThePipeHoldsEnds()
		{
			var script = Path.Combine(folder, "powershell.exe");
			File.WriteAllText(script, "#!/bin/sh\nhead -c 1000000 /dev/zero\nexit 0\n");
			Process.Start("chmod", "+x " + script).WaitForExit();

			var run = Task.Run(() => Starter.RunScript("CountrySwitch-App.ps1", ""));

			Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
			Assert.Contains("CountrySwitch-App.ps1 terminates with exit code 0", File.ReadAllText(Path.Combine(folder, LogWriter.FileName)));
		}
	}
}
