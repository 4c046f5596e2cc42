/*
 * Points LogWriter at a fresh temporary folder for each test, then checks line layout and size
 * rollover. Dispose restores the path and size limit and deletes the folder.
 */
using System;
using System.IO;
using Xunit;

namespace CountrySwitch.Tests
{
	public class LogWriterTests : IDisposable
	{
		readonly string logPath = LogWriter.FilePath;
		readonly int maxFileSize = LogWriter.MaxFileSize;
		readonly string folder = Path.Combine(Path.GetTempPath(), "CountrySwitchTests", Guid.NewGuid().ToString());

		public LogWriterTests()
		{
			LogWriter.FilePath = folder;
		}

		public void Dispose()
		{
			LogWriter.FilePath = logPath;
			LogWriter.MaxFileSize = maxFileSize;
			Directory.Delete(folder, true);
		}

		[Fact]
		public void SecondLineStandsUnderTheMessage()
		{
			LogWriter.Warning("first\nsecond");

			var lines = File.ReadAllLines(Path.Combine(folder, LogWriter.FileName));
			Assert.Equal(2, lines.Length);
			// The level starts at column 24 and the message text at 37. The second line gets 37
			// spaces so it lines up under the text.
			Assert.StartsWith("Warning", lines[0].Substring(24));
			Assert.Equal("first", lines[0].Substring(37));
			Assert.Equal(new string(' ', 37) + "second", lines[1]);
		}

		[Fact]
		public void FileOverMaxSizeBecomesOld()
		{
			// With a 10-byte limit, the file holding "one" is already over size, so writing "two"
			// first moves it to the .old file.
			LogWriter.MaxFileSize = 10;
			LogWriter.Info("one");
			LogWriter.Info("two");

			Assert.EndsWith("one", File.ReadAllText(Path.Combine(folder, LogWriter.FileName + ".old")).TrimEnd());
			Assert.EndsWith("two", File.ReadAllText(Path.Combine(folder, LogWriter.FileName)).TrimEnd());
		}
	}
}
