using System;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// An object read through a stateless session, identified by a Guid.
	/// </summary>
	public abstract class BaseStatelessObject2
	{
		public abstract Guid Id { get; set; }
	}
}
