// Stand-in for NDesk.Options (not served by NuGet): DrateMex.Net only imports the namespace; its option parser is
// Mono.Options' OptionSet, the same parser under its later name.
namespace NDesk.Options
{
	public class OptionSet : Mono.Options.OptionSet
	{
	}
}
