# Run by "CountrySwitch.exe /remoteapp" before it starts the application, with the user's current
# language. An administrator puts per-language settings for the application here.
param(
	[string]$languageTag,
	[string]$appCommandline,
	[string]$appWorkingDir,
	[string]$appParameter,
	[string]$appExecutable
)

exit 0
