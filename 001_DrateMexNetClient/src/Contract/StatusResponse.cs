using System;

namespace DrateMex.Contract
{
	/// <summary>
	/// The server's answer about itself: where the client finds its other services. Every base URL ends with
	/// "/", so relative paths ("Stocks", "graphql") append to it.
	/// </summary>
	public class StatusResponse
	{
		public Uri Url { get; set; }
		public Uri LongRequestUrl { get; set; }
		public Uri ServiceUrl { get; set; }
		public Uri ApiUrl { get; set; }
		public Uri ReservationApiUrl { get; set; }
		public Uri IdentityServerUrl { get; set; }

		public Uri GetUrl(UrlType type)
		{
			switch (type) {
				case UrlType.Default:
					return Url;
				case UrlType.LongRequest:
					return LongRequestUrl ?? Url;
				case UrlType.Service:
					return ServiceUrl ?? Url;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}
	}

	/// <summary>Which base URL a request goes to: LongRequest serves slow calls such as the sync exchange.</summary>
	public enum UrlType
	{
		Default,
		LongRequest,
		Service,
	}
}
