/*
 * Supplies RxExceptionService for IExceptionServices requests and leaves all other Rx platform
 * services to the base provider.
 */
using System.Reactive.PlatformServices;

namespace DrateMex.Net.Client
{
	public class RxProvider : CurrentPlatformEnlightenmentProvider
	{
		public override T GetService<T>(object[] args)
		{
			if (typeof(T) == typeof(IExceptionServices))
				return (T)(object)new RxExceptionService();
			return base.GetService<T>(args);
		}
	}
}
