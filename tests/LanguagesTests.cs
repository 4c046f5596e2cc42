/*
 * Reads Languages.json from the test output folder and checks that at least two languages ship,
 * each with a tag, a name and a flag file next to the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace CountrySwitch.Tests
{
	public class LanguagesTests
	{
		[Fact]
		public void ShippedLanguagesHaveTagNameAndFlag()
		{
			var folder = AppDomain.CurrentDomain.BaseDirectory;
			var languages = JsonConvert.DeserializeObject<List<Language>>(File.ReadAllText(Path.Combine(folder, "Languages.json")));

			Assert.True(languages.Count >= 2);
			foreach (var language in languages)
			{
				Assert.False(string.IsNullOrEmpty(language.LanguageTag));
				Assert.False(string.IsNullOrEmpty(language.Name));
				Assert.True(File.Exists(Path.Combine(folder, language.Flag)), language.Flag);
			}
		}
	}
}
