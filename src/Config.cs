/*
 * Holds the program's switches as static bool properties with built-in defaults, and maps them by
 * reflection to registry values named like the properties. GetConfiguration overrides the defaults
 * from the machine policy key and logs every value, StoreConfiguration writes every property back
 * to that key, and UserHasCompleted reads or sets a per-user Completed flag. GetConfiguration has
 * to run before the switches are read, otherwise only the defaults apply.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace CountrySwitch
{
	public static class Config
	{

		/// <summary>
		/// Each default below stays in force when the policy key, or the value of the same name in
		/// it, is absent.
		/// </summary>
		public static bool Enabled { get; set; } = true;
		public static bool ExitOnRunOnceCompleted { get; set; } = true;
		public static bool ExitOnSingleLanguage { get; set; } = true;
		public static bool LogoffUserAfterSelectingNewLanguage { get; set; } = true;
		public static bool LogoffUserAfterSelectingSameLanguage { get; set; } = false;
		public static bool RunUserScriptAfterSelectingLanguage { get; set; } = true;
		public static bool DisableUserScriptForAppStarterMode { get; set; } = false;

		const string RegKeyPolicyBase = @"SOFTWARE\Policies\RalreZa\CountrySwitch";      // HKLM Policy
		const string RegKeyUserBase= @"SOFTWARE\RalreZa\CountrySwitch";                  // HKCU User
 

		public static void GetConfiguration()
		{
			// Every public static property counts as a setting, so a property added here is read,
			// logged and stored with no further change, as long as it is a bool, int or string.
			PropertyInfo[] myPropertyInfo = typeof(Config).GetProperties();

			// Read from Policy
			RegistryKey hklm = Registry.LocalMachine.OpenSubKey(RegKeyPolicyBase, false);
			if (hklm != null)
			{
				try
				{
					foreach (PropertyInfo propInfo in myPropertyInfo)
					{
						// A missing value keeps the default. For a bool, a DWORD of 1 gives true
						// and any other number gives false, so 0 and 2 both mean false.
						if (hklm.GetValue(propInfo.Name) is object regValue)
						{

							if (regValue.GetType() == typeof(string))
							{
								propInfo.SetValue(null, regValue);
							}
							else if (propInfo.PropertyType == typeof(bool))
							{
								propInfo.SetValue(null, (int)regValue == 1);
							}
							else
							{
								propInfo.SetValue(null, (int)regValue);
							}
						}
					}
				}
				catch (Exception e)
				{
					// An error stops the loop, but properties already set before it keep their
					// registry values.
					LogWriter.Info("Cannot read configuration from registry, using default values: " + e.Message);
				}
				hklm.Close();
			}
			else
			{
				LogWriter.Info("Cannot read configuration from registry, using default values.");
			}

			foreach (PropertyInfo propInfo in myPropertyInfo)
			{
				
				// Logs the value now in effect for every setting, whether it came from the
				// registry or from the default.
				LogWriter.Info($"Configuration: {propInfo.Name} = {propInfo.GetValue(null)}");
			}
		}



		public static void StoreConfiguration()
        {
			PropertyInfo[] myPropertyInfo = typeof(Config).GetProperties();

			try
			{
				// Opens the policy key for writing and creates it when it does not exist; any
				// failure, such as denied access, is only logged below and nothing is rethrown.
				using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(RegKeyPolicyBase, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? Registry.LocalMachine.CreateSubKey(RegKeyPolicyBase, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{
					foreach (PropertyInfo propInfo in myPropertyInfo)
					{
						if (propInfo.PropertyType == typeof(string))
						{
							hklm.SetValue(propInfo.Name, propInfo.GetValue(null), RegistryValueKind.String);
						}
						else if (propInfo.PropertyType == typeof(bool))
						{
							// Booleans are stored as 1 or 0, which GetConfiguration turns back
							// into the same bool.
							hklm.SetValue(propInfo.Name, (bool)propInfo.GetValue(null) ? 1 : 0, RegistryValueKind.DWord);
						}
						else
						{
							hklm.SetValue(propInfo.Name, (int)propInfo.GetValue(null), RegistryValueKind.DWord);
						}
					}
				}
				
			}
			catch (Exception e)
			{
				LogWriter.Error("Cannot write configuration to registry: " + e.Message);
			}

		}


		/// <summary>
		/// With no argument, returns whether the stored Completed value is 1. With true or false,
		/// stores it as 1 or 0 and returns that value. A missing value or any registry error yields
		/// false, and the key is created even when only reading.
		/// </summary>
		public static bool UserHasCompleted(bool? value = null)
        {
            try
            {
				
				using (RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(RegKeyUserBase, RegistryKeyPermissionCheck.ReadWriteSubTree) ?? Registry.CurrentUser.CreateSubKey(RegKeyUserBase, RegistryKeyPermissionCheck.ReadWriteSubTree))
				{


					if (value == null)
					{
						if (hkcu.GetValue("Completed") is object v)
						{
							return (int)v == 1;
						}
						else
						{
							return false;
						}
					}
					else
					{
						hkcu.SetValue("Completed", value.Value ? 1 : 0, RegistryValueKind.DWord);
						return value.Value;
					}
				}
			}
			catch (Exception e)
			{
				LogWriter.Error("Cannot read/write Completed to registry: " + e.Message);
			}

			return false;
		}

	}
}
