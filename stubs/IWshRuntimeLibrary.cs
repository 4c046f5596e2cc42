// Stand-in for the Windows Script Host Object Model (the COM type library IWshRuntimeLibrary),
// compiled where there is no COM. It holds only what /autostart calls; Save() writes the
// shortcut's values to its file as plain text instead of a Windows shell link.
using System.IO;

namespace IWshRuntimeLibrary
{
	/// <summary>
	/// A shortcut file and the values it points with.
	/// </summary>
	public interface IWshShortcut
	{
		string TargetPath { get; set; }
		string WorkingDirectory { get; set; }
		string IconLocation { get; set; }
		string Arguments { get; set; }
		void Save();
	}

	public class WshShell
	{
		/// <summary>
		/// Returns a shortcut for the given path; nothing is written until Save().
		/// </summary>
		public object CreateShortcut(string pathLink)
		{
			return new WshShortcut(pathLink);
		}
	}

	class WshShortcut : IWshShortcut
	{
		readonly string fullName;

		public WshShortcut(string fullName)
		{
			this.fullName = fullName;
		}

		public string TargetPath { get; set; }
		public string WorkingDirectory { get; set; }
		public string IconLocation { get; set; }
		public string Arguments { get; set; }

		public void Save()
		{
			File.WriteAllLines(fullName, new[]
			{
				"TargetPath=" + TargetPath,
				"WorkingDirectory=" + WorkingDirectory,
				"IconLocation=" + IconLocation,
				"Arguments=" + Arguments
			});
		}
	}
}
