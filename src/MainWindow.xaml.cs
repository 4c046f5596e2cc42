using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace CountrySwitch
{
	/// <summary>
	/// The language selector: offers every language in Starter.Languages and applies the one the
	/// user picks.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();

			// Flag names a file in the program's folder.
			var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			LanguageList.ItemsSource = Starter.Languages.Select(n => new { Language = n, FlagPath = Path.Combine(path, n.Flag ?? "") }).ToList();
		}


		/// <summary>
		/// Applies the chosen language in the background while its ConfigApplyMessage shows, then
		/// logs the user off as the policy says and closes the window.
		/// </summary>
		private async void LanguageButton_Click(object sender, RoutedEventArgs e)
		{
			var language = (Language)((FrameworkElement)sender).Tag;
			LogWriter.Info("Language selected by the user: " + language.LanguageTag);

			LanguageList.IsEnabled = false;
			StatusText.Text = language.ConfigApplyMessage;

			await Task.Run(() =>
			{
				RunCommand("Set-WinUserLanguageList", new Hashtable { { "LanguageList", language.LanguageTag }, { "Force", true } });
				RunCommand("Set-WinUILanguageOverride", new Hashtable { { "Language", language.LanguageTag } });
				RunCommand("Set-Culture", new Hashtable { { "CultureInfo", language.LanguageTag } });

				if (Config.RunUserScriptAfterSelectingLanguage)
				{
					Starter.RunScript("CountrySwitch.ps1", " -languageTag " + Starter.QuoteArgument(language.LanguageTag) + " -languageHxId " + Starter.QuoteArgument(language.LanguageHxId) + " -languageDecId " + Starter.QuoteArgument(language.LanguageDecId));
				}

				Config.UserHasCompleted(true);
			});

			bool sameLanguage = string.Equals(language.LanguageTag, Starter.CurrentLanguage, StringComparison.InvariantCultureIgnoreCase);
			if (sameLanguage ? Config.LogoffUserAfterSelectingSameLanguage : Config.LogoffUserAfterSelectingNewLanguage)
			{
				LogWriter.Info("Logging off the user");
				MessageBox.Show(this, language.LogoffMessage, "Country Switch", MessageBoxButton.OK, MessageBoxImage.Information);
				try
				{
					System.Diagnostics.Process.Start("shutdown.exe", "/l");
				}
				catch (Exception ex)
				{
					string msg = "The user cannot be logged off: " + ex.Message;
					LogWriter.Error(msg);
					MessageBox.Show(this, msg, "Error in Country Switch", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else
			{
				LogWriter.Info("No logoff needed for this selection");
			}

			Close();
		}


		/// <summary>
		/// Runs one PowerShell cmdlet with named parameters; errors are logged, so one failing step
		/// does not stop the next.
		/// </summary>
		static void RunCommand(string command, Hashtable parameters)
		{
			try
			{
				using (var ps = PowerShell.Create())
				{
					ps.AddCommand(command).AddParameters(parameters).Invoke();
					if (ps.HadErrors)
						LogWriter.Error($"{command} failed: " + string.Join("; ", ps.Streams.Error.Select(n => n.ToString())));
					else
						LogWriter.Info($"{command} completed");
				}
			}
			catch (Exception e)
			{
				LogWriter.Error($"{command} failed: " + e.Message);
			}
		}
	}
}
