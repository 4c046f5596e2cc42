/*
 * Decides from command-line switches and policy settings whether to launch an app, manage a
 * startup shortcut, or show the language selection window. Main loads the configuration, reads the
 * user's culture through PowerShell, handles /remoteapp, /autostart and /removeautostart, and then
 * checks Enabled and the per-user completion flag. It then matches installed languages that have
 * language packs against Languages.json and, when there are at least two, shows MainWindow as a
 * modal dialog over a dimmed screen. RunScript and QuoteArgument launch the PowerShell scripts
 * with quoted arguments, and GetPropertyByName and GetFieldByName read PowerShell result objects
 * by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using System.IO;


namespace CountrySwitch
{
    static class Starter
    {
        /// <summary>
        /// Every entry read from Languages.json; Main replaces it with the deserialized list.
        /// </summary>
        public static List<Language> AllLanguages = new List<Language>();
        /// <summary>
        /// The subset of AllLanguages whose tags match installed languages with language packs, in
        /// tag order.
        /// </summary>
        public static List<Language> Languages = new List<Language>();
        /// <summary>
        /// Culture name reported by Get-Culture, or empty when it cannot be read.
        /// </summary>
        public static string CurrentLanguage = "";
        /// <summary>
        /// Shared PowerShell instance. Main disposes and recreates it before the second command,
        /// because AddCommand on the same instance would append to the earlier pipeline.
        /// </summary>
        private static PowerShell ps;

        /// <summary>
        /// True when /RunOnce appears on the command line, in any letter case.
        /// </summary>
        public static bool IsRunOnce;

        [STAThread]
		static void Main(string[] args)
		{
			// Read preferences via policy
			Config.GetConfiguration();

            // Parse cmdline
            IsRunOnce = args.Contains("/RunOnce", StringComparer.InvariantCultureIgnoreCase);

            // Determine current language
            ps = PowerShell.Create();
			// Reads CurrentCulture and then Name from the first result by reflection; a null at
			// either step gives an empty string.
			CurrentLanguage = ((GetPropertyByName(GetPropertyByName(ps.AddCommand("Get-Culture").Invoke()[0].BaseObject, "CurrentCulture"), "Name")) as string) ?? "";

			LogWriter.Info("Current language of the user: " + CurrentLanguage);

			// Special processing for the remote app starter
			if (args.Contains("/remoteapp", StringComparer.InvariantCultureIgnoreCase))
			{
				try
				{
					if (args.Length == 1)
					{
						string msg = "App starter function needs at least a second parameter (path to the executable";
						LogWriter.Error(msg);
						System.Windows.MessageBox.Show(msg, "Error starting Country Switch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
						return;
					}

					// The command line comes from the second argument, so /remoteapp is expected
					// first and an optional working directory third.
					var commandLine = args[1];

					int exeLength = 4;
					// The split point is the first known extension followed by a space. Example:
					// for C:\Tools\app.exe -x 1, idx is 12, appPath is C:\Tools\app.exe and
					// appParameter is " -x 1", with its leading space kept.
					int idx = commandLine.IndexOf(".exe ", StringComparison.InvariantCultureIgnoreCase);
					if (idx < 0)
					{
						idx = commandLine.IndexOf(".lnk ", StringComparison.InvariantCultureIgnoreCase);
					}
					if (idx < 0)
					{
						idx = commandLine.IndexOf(".lnk2 ", StringComparison.InvariantCultureIgnoreCase);
						// ".lnk2" is one character longer, so the path ends 5 characters after idx
						// instead of 4.
						if (idx >= 0)
							exeLength = 5;

					}
					if (idx < 0)
					{
						idx = commandLine.IndexOf(".com ", StringComparison.InvariantCultureIgnoreCase);
					}

					// Without a recognized extension followed by a space, the whole command line
					// is the path and no parameters are passed. When no third argument is given,
					// the working directory falls back to the path's root, such as C:\.
					string appPath = idx < 0 ? commandLine : commandLine.Substring(0, idx + exeLength);
					string appWorkingDir = args.Length > 2 ? args[2] : Path.GetPathRoot(appPath);
					string appExe = Path.GetFileName(appPath);
					string appParameter = idx < 0 ? "" : commandLine.Substring(idx + exeLength, commandLine.Length - idx - exeLength);
					
					// The script gets the culture and each part of the split command line, each
					// one quoted, and runs to completion before the app is started.
					if (!Config.DisableUserScriptForAppStarterMode)
					{
						RunScript("CountrySwitch-App.ps1", " -languageTag " + QuoteArgument(CurrentLanguage) + " -appCommandline " + QuoteArgument(commandLine) + " -appWorkingDir " + QuoteArgument(appWorkingDir) + " -appParameter " + QuoteArgument(appParameter) + " -appExecutable " + QuoteArgument(appExe));
					}
					var proc = new System.Diagnostics.Process();
					proc.StartInfo = new System.Diagnostics.ProcessStartInfo
					{
						Arguments = appParameter,
						WorkingDirectory = appWorkingDir,
						FileName = appPath
					};
					proc.Start();
					// Dispose only releases this object's handle; the started app keeps running.
					proc.Dispose();

					System.Threading.Thread.Sleep(3000);
				}
				catch (Exception e)
				{
					string msg = "App starter failed: " + e.Message;
					LogWriter.Error(msg);
					System.Windows.MessageBox.Show(msg, "Error starting Country Switch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				}

				return;
			}

			// Creates an all-users startup shortcut to this executable with /RunOnce, so each
			// sign-in starts the selection in run-once mode. Writing to the common startup folder
			// normally needs administrative rights.
			if (args.Contains("/autostart", StringComparer.InvariantCultureIgnoreCase))
			{
				try
				{
					string commonStartupFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
					string shortcutLocation = Path.Combine(commonStartupFolder, "Country Switch.lnk");
					var assemblyLocation = Assembly.GetExecutingAssembly().Location;

					IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
					IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);

					
					shortcut.TargetPath = assemblyLocation;
					shortcut.WorkingDirectory = Path.GetDirectoryName(assemblyLocation);
					shortcut.IconLocation = assemblyLocation;
					shortcut.Arguments = "/RunOnce";

					shortcut.Save();
				}
				catch (Exception e)
				{
					string msg = "Autostart cannot be configured (make sure to run the installation in an administrative context): " + e.Message;
					LogWriter.Error(msg);
					System.Windows.MessageBox.Show(msg, "Error starting Country Switch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
					return;
				}

				// When /RunOnce is also given, the program continues into the normal selection
				// flow; otherwise it ends here.
				if (!IsRunOnce)
					return;
			}


			if (args.Contains("/removeautostart", StringComparer.InvariantCultureIgnoreCase))
			{
				try
				{
					string commonStartupFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
					string shortcutLocation = Path.Combine(commonStartupFolder, "Country Switch.lnk");
					try
					{
						// A failed delete is ignored. File.Delete also does not throw for a
						// missing file, so removing the shortcut twice does no harm.
						File.Delete(shortcutLocation);
					}
					catch (Exception)
					{
					}
				}
				catch (Exception e)
				{
					string msg = "Autostart cannot be removed (make sure to run the installation in an administrative context): " + e.Message;
					LogWriter.Error(msg);
					System.Windows.MessageBox.Show(msg, "Error starting Country Switch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
					return;
				}

				if (!IsRunOnce)
					return;
			}


			// This check comes after the installer switches, so Enabled set to false does not
			// block /autostart or /removeautostart.
			if (!Config.Enabled)
			{
				LogWriter.Info("Enabled is false - exiting");
				return;
			}

			// Only run-once starts consult the per-user Completed flag, so a manual start is never
			// stopped by it.
			if (IsRunOnce && Config.ExitOnRunOnceCompleted)
            {
				if (Config.UserHasCompleted())
                {
					LogWriter.Info("Runonce parameter is set and the user already completed the process - exiting");
					return;
				}
			}

			
			// Get supported languages
			try
			{

                // Languages.json is read from the executable's folder, not from the working
                // directory. A read or parse error shows a message box and ends the program.
                AllLanguages = JsonConvert.DeserializeObject<List<Language>>(File.ReadAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Languages.json"));
				
				LogWriter.Info($"Reading {AllLanguages.Count} language configuration from Languages.json");
			}
			catch (Exception e)
			{
				var msg = "Cannot decode the language file Languages.json: " + e.Message;
				LogWriter.Error(msg);
				System.Windows.MessageBox.Show(msg, "Error starting Country Switch", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

				return;
			}

			// Read installed language
			ps.Dispose();
			ps = PowerShell.Create();
			// Takes the first pipeline result as a collection; its entries expose LanguageId and
			// LanguagePacks as public fields, which are read by reflection below.
			var installedLanguages = ps.AddCommand("Get-InstalledLanguage").Invoke()[0].BaseObject;


			var lpLanguages = new List<string>();
			if (installedLanguages is IEnumerable<object> lips)
			{
				foreach (object n in lips)
				{

					// Only languages with at least one language pack are offered; a language with
					// none is skipped.
					var lpsCount = (int)GetFieldByName(n, "LanguagePacks");
					if (lpsCount > 0)

						lpLanguages.Add(GetFieldByName(n, "LanguageId") as string);



				}
			}
			ps.Dispose();



			// Sorting by tag fixes the order of Languages, for example de-DE before en-US before
			// fr-FR. Tags are compared ignoring case, and installed tags with no entry in
			// Languages.json are only logged.
			foreach (var language in lpLanguages.OrderBy(n => n))
			{
				var info = AllLanguages.FirstOrDefault(n => string.Equals(n.LanguageTag, language, StringComparison.InvariantCultureIgnoreCase));
				if (info != null)
				{
					LogWriter.Info("Found local language: " + language);
					Languages.Add(info);
				}
				else
				{
					LogWriter.Warning("Installed language is not in the list of prepared languages: " + language);

				}


			}
			// With fewer than two usable languages there is nothing to choose between; setting
			// ExitOnSingleLanguage to false shows the window anyway.
			if (Languages.Count < 2 && Config.ExitOnSingleLanguage)
			{
				LogWriter.Info("Only one language is installed - exiting");
				return;
			}

			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

			MainWindow window = new MainWindow();

			window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			window.Topmost = true;
			// A borderless black window at 70% opacity, maximized over the screen, dims everything
			// behind the dialog. It is shown first so the topmost dialog appears above it.
			Window blackWindow = new Window
			{
				Background = Brushes.Black,
				Opacity = 0.7,
				AllowsTransparency = true,
				WindowStyle = WindowStyle.None,
				WindowState = WindowState.Maximized
			};
			blackWindow.Show();
			// ShowDialog blocks until MainWindow closes; the dimming window is then closed and
			// Main returns, which ends the program.
			window.ShowDialog();
			blackWindow.Close();

		}


		/// <summary>
		/// Runs a PowerShell script from the program's folder through powershell.exe with the given,
		/// already quoted parameters and waits for it to end; a failure is only logged.
		/// </summary>
		internal static void RunScript(string scriptName, string scriptParameters)
		{
			try
			{
				LogWriter.Info("Starting the PowerShell script " + scriptName);
				var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				var processInfo = new System.Diagnostics.ProcessStartInfo();

				processInfo.FileName = "powershell.exe";
				// scriptParameters is appended directly after the quoted script path, so it must
				// begin with a space and carry its own quoting, as the call in Main does.
				string psArg = "-ExecutionPolicy ByPass -File " + QuoteArgument(path + @"\" + scriptName) + scriptParameters;
				processInfo.Arguments = psArg;

				processInfo.RedirectStandardOutput = true;
				processInfo.UseShellExecute = false;
				processInfo.CreateNoWindow = true;

				var exeProcess = new System.Diagnostics.Process();
				exeProcess.StartInfo = processInfo;
				exeProcess.Start();
				// The output is read to its end, or a script that fills the pipe would never end.
				exeProcess.StandardOutput.ReadToEnd();
				exeProcess.WaitForExit();

				// ExitCode is read before Dispose, which releases the process handle the value
				// comes from.
				var exitCode = exeProcess.ExitCode;
				exeProcess.Dispose();
				if (exitCode == 0)
					LogWriter.Info($"The PowerShell script {scriptName} terminates with exit code {exitCode}");
				else
					LogWriter.Warning($"The PowerShell script {scriptName} terminates with exit code {exitCode}");

			}
			catch (Exception e)
			{
				LogWriter.Warning($"Starting the PowerShell script {scriptName} failed: " + e.Message);

			}
		}


		/// <summary>
		/// Quotes a value for a Windows command line so the receiving program parses it back as one
		/// argument. Backslashes stay literal unless they stand before a quote. Example: a\"b
		/// becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
		/// </summary>
		internal static string QuoteArgument(string value)
		{
			var sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value ?? "")
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				// Pending backslashes are written here: 2n+1 of them before an embedded quote, so
				// the last one escapes it, and n unchanged before any other character.
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so they do not escape the closing quote.
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}


		/// <summary>
		/// Finds a public property by name, ignoring case, static ones included. It returns null
		/// for a null object or when nothing matches, so calls can be chained as in Main.
		/// </summary>
		static object GetPropertyByName(object obj, string property)
        {
			if (obj != null)
			{
				var p = obj.GetType().GetProperties().FirstOrDefault(n => string.Equals(n.Name, property, StringComparison.InvariantCultureIgnoreCase));
				if (p != null)
					return p.GetValue(obj);
			}
			return null;
		}


		/// <summary>
		/// Same lookup over public fields, used for the installed-language entries.
		/// </summary>
		static object GetFieldByName(object obj, string field)
		{
			if (obj != null)
			{
				var f = obj.GetType().GetFields().FirstOrDefault(n => string.Equals(n.Name, field, StringComparison.InvariantCultureIgnoreCase));
				if (f != null)
					return f.GetValue(obj);
			}
			return null;
		}


		/// <summary>
		/// Flattens an object graph depth-first. A sequence of reference-type elements contributes
		/// only its elements' results, not itself; any other object is added first, then the
		/// results for each of its public property values. Example: an object whose only property
		/// holds a two-item list gives the object, then each item followed by its own property
		/// values.
		/// </summary>
		public static List<object> GetUnknownObjects(object obj)
		{

			List<object> list = new List<object>();
			// A null property value or element adds nothing.
			if (obj == null)
				return list;


			if (obj is IEnumerable<dynamic> newObjectList)
			{
				// Recurse
				foreach (object n in newObjectList)
				{
					list.AddRange(GetUnknownObjects(n));
				}
			}
			else
			{

				list.Add(obj);
				foreach (PropertyInfo propInfo in obj.GetType().GetProperties())
				{
					// A null property value or element adds nothing.
					var subobj = propInfo.GetValue(obj);
					list.AddRange(GetUnknownObjects(subobj));
				}
			}
			return list;

		}

	}
}
