// Stand-in for the Devart.Data namespace of dotConnect (not served by NuGet): DrateMex.Net only imports it.
namespace Devart.Data
{
	public static class DevartData
	{
	}
}
