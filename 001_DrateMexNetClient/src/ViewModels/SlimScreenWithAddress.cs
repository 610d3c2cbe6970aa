/*
 * After the base class loads addresses, picks the one whose id matches the shell's current address
 * and raises a change notification so bound views update.
 */
using System.Linq;
using System.Threading.Tasks;

namespace DrateMex.Net.Client.ViewModels
{
	public class SlimScreenWithAddress : SlimScreen, IHasCurrentAddress
	{
		public Models.Address Address { get; set; }

		protected override async Task LoadAddresses()
		{
			await base.LoadAddresses();
			// Address becomes null if there is no shell, no current address or no matching entry.
			Address = Addresses.FirstOrDefault(x => x.Id == Shell?.CurrentAddress.Value?.Id);
			OnPropertyChanged(nameof(Address));
		}
	}
}
