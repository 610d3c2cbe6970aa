/*
 * Empty class with only a parameterless constructor; it holds no state.
 */
using DrateMex.Net.Client.ViewModels;
using Common.NHibernate;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class GiftCardsGroupAddresses
	{
		public GiftCardsGroupAddresses()
		{
		}
	}
}
