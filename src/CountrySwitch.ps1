# Run by Country Switch after the user has chosen a language, when RunUserScriptAfterSelectingLanguage
# is set. An administrator puts per-language settings for the user here.
param(
	[string]$languageTag,
	[string]$languageHxId,
	[string]$languageDecId
)

exit 0
