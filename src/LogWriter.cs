/*
 * Appends timestamped, categorized lines to a log file under the user's application data folder,
 * and rotates it to a single .old copy once it grows past MaxFileSize bytes. All four public
 * methods go through WriteToFile, which serializes writes with a lock and swallows errors from
 * rotation and writing.
 */
using System;
using System.IO;
using System.Threading;

namespace CountrySwitch
{
	public static class LogWriter
	{
		private static readonly ReaderWriterLockSlim LockSlim = new ReaderWriterLockSlim();

		public static string FileName { get; set; } = "CountrySwitch.log";
		public static string FilePath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RalreZa";
		public static int MaxFileSize = 10000000;
		public static bool Verbose { get; set; } = false;

		public static void Info(string message)
		{
			WriteToFile(message, "Information");
		}

		public static void Warning(string message)
		{
			WriteToFile(message, "Warning");
		}

		public static void Error(string message)
		{
			WriteToFile(message, "Error");
		}

		public static void Debug(string message)
		{
			WriteToFile(message, "Debug");
		}


		private static void WriteToFile(string message, string category)
		{
			Directory.CreateDirectory(FilePath);

			// The 23-character stamp padded to 24, plus the category padded to 13, puts every
			// message at column 37.
			var timeStamp = DateTime.Now.ToString("yyyy.MM.dd-HH:mm:ss:fff").PadRight(24);
			timeStamp += category.PadRight(13);
			var sValue = timeStamp + message;
			var sSpaces = "";

			// FileInfo.Length throws when the log does not exist yet; the empty catch covers that
			// and any rotation failure. Rotation runs before the lock is taken.
			try
			{
				var fi = new FileInfo(FilePath + "\\" + FileName);
				if (fi.Length > MaxFileSize)
				{
					if (File.Exists(FilePath + "\\" + FileName + ".old"))
					{
						File.Delete(FilePath + "\\" + FileName + ".old");
					}

					File.Move(FilePath + "\\" + FileName, FilePath + "\\" + FileName + ".old");
				}
			}
			catch
			{
			}


			LockSlim.EnterWriteLock();
			try
			{
				using (var sw = new StreamWriter(FilePath + "\\" + FileName, true))
				{
					foreach (var sLine in sValue.Split('\n'))
					{
						sw.WriteLine(sSpaces + sLine);
						// Every line after the first gets 37 spaces, so multi-line messages line
						// up under the first line's text.
						sSpaces = "".PadRight(37);
					}
                    if (Verbose)
                    {
						// On the console the 9-character "Verbose: " prefix adds to the 37, so
						// each newline becomes a newline plus 46 spaces.
						sValue = sValue.Replace("\n","\n".PadRight(47));
						Console.WriteLine("Verbose: " + sValue);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				LockSlim.ExitWriteLock();
			}
		}
	}
}
