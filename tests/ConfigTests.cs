/*
 * Checks Config against the registry. Each test starts with no policy or user key, writes values
 * or calls StoreConfiguration, then reads them back through GetConfiguration or UserHasCompleted.
 * The constructor snapshots every Config property and Dispose writes the snapshot back, so one
 * test's changes do not reach the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The tests share Config's and LogWriter's static state and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CountrySwitch.Tests
{
	/// <summary>
	/// Policy and per-user values in Mono's registry; every test restores the properties and
	/// removes the keys it wrote.
	/// </summary>
	public class ConfigTests : IDisposable
	{
		const string PolicyKey = @"SOFTWARE\Policies\RalreZa\CountrySwitch";
		const string UserKey = @"SOFTWARE\RalreZa\CountrySwitch";

		readonly PropertyInfo[] properties = typeof(Config).GetProperties();
		readonly object[] defaults;
		readonly string logPath = LogWriter.FilePath;

		public ConfigTests()
		{
			// This snapshot is taken before the constructor changes anything, so Dispose can
			// restore each property to its value at the start of the test.
			defaults = properties.Select(n => n.GetValue(null)).ToArray();
			LogWriter.FilePath = Path.Combine(Path.GetTempPath(), "CountrySwitchTests");
			// With false, a missing key passes without an exception, so a clean start needs no
			// check first.
			Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
			Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
		}

		public void Dispose()
		{
			for (int i = 0; i < properties.Length; i++)
				properties[i].SetValue(null, defaults[i]);
			Registry.LocalMachine.DeleteSubKeyTree(PolicyKey, false);
			Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
			LogWriter.FilePath = logPath;
		}

		[Fact]
		public void PolicyValuesOverrideDefaultsUntilAMistypedValue()
		{
			using (var key = Registry.LocalMachine.CreateSubKey(PolicyKey))
			{
				key.SetValue("Enabled", 0, RegistryValueKind.DWord);
				key.SetValue("LogoffUserAfterSelectingSameLanguage", 1, RegistryValueKind.DWord);
				// This is a String where a DWord is expected. The test expects it to be ignored,
				// so RunUserScriptAfterSelectingLanguage stays true and the DWord 1 after it
				// leaves DisableUserScriptForAppStarterMode false.
				key.SetValue("RunUserScriptAfterSelectingLanguage", "no", RegistryValueKind.String);
				key.SetValue("DisableUserScriptForAppStarterMode", 1, RegistryValueKind.DWord);
			}

			Config.GetConfiguration();

			Assert.False(Config.Enabled);
			Assert.True(Config.LogoffUserAfterSelectingSameLanguage);
			Assert.True(Config.RunUserScriptAfterSelectingLanguage);
			Assert.False(Config.DisableUserScriptForAppStarterMode);
		}

		[Fact]
		public void StoredConfigurationIsReadBack()
		{
			Config.Enabled = false;
			Config.DisableUserScriptForAppStarterMode = true;
			Config.StoreConfiguration();
			// These are flipped after storing, so the assertions pass only if GetConfiguration
			// replaces them with the stored values.
			Config.Enabled = true;
			Config.DisableUserScriptForAppStarterMode = false;

			Config.GetConfiguration();

			Assert.False(Config.Enabled);
			Assert.True(Config.DisableUserScriptForAppStarterMode);
			Assert.True(Config.ExitOnRunOnceCompleted);
		}

		[Fact]
		public void UserHasCompletedOnlyAfterItIsSet()
		{
			Assert.False(Config.UserHasCompleted());
			Assert.True(Config.UserHasCompleted(true));
			Assert.True(Config.UserHasCompleted());
		}
	}
}
