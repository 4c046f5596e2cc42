/*
 * Holds one entry of Languages.json: a language's tag, identifiers, flag and the texts shown for
 * it.
 */
namespace CountrySwitch
{
	public class Language
	{
		public string Name { get; set; }
		public string Flag { get; set; }
		public string LanguageTag { get; set; }
		public string LanguageHxId { get; set; }
		public string LanguageDecId { get; set; }
		public string WelcomeMessage { get; set; }
		public string LogoffMessage { get; set; }
		public string ConfigApplyMessage { get; set; }

	}
}
