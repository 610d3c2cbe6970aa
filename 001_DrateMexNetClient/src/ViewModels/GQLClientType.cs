/*
 * Kinds of GQL client: Api, Service or Reservation.
 */
namespace DrateMex.Net.Client.ViewModels
{
	public enum GQLClientType
	{
		Api,
		Service,
		Reservation
	}
}
