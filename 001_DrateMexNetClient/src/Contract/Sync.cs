using System;
using System.Linq;

namespace DrateMex.Contract
{
	/// <summary>
	/// The "meta" entry of a sync upload. PrevToken is the token of the last exchange whose answer the client
	/// imported: the server sends what changed since then; Token names this exchange (also sent as the
	/// Request-Token header) so a repeated upload can be told apart.
	/// </summary>
	public class StockSyncRequest
	{
		public StockSyncRequest(DateTime serverLastSync, uint[] addressIds)
		{
			ServerLastSync = serverLastSync;
			AddressIds = addressIds;
			Token = Guid.NewGuid();
		}

		public DateTime ServerLastSync { get; set; }
		public uint[] AddressIds { get; set; }
		public Guid? PrevToken { get; set; }
		public Guid Token { get; set; }
		public SyncOperation[] SyncOperations { get; set; }

		public override string ToString()
		{
			return $"ServerLastSync = {ServerLastSync:O}, PrevToken = {PrevToken}, Token = {Token}, "
				+ $"AddressIds = {string.Join(",", AddressIds ?? new uint[0])}, "
				+ $"SyncOperations = {string.Join(",", (SyncOperations ?? new SyncOperation[0]).Select(x => x.ToString()))}";
		}
	}

	/// <summary>An order the client gives the server about one document during a sync.</summary>
	public class SyncOperation
	{
		public SyncOperation(InventoryDocType targetType, Guid targetId, SyncOperationCommand command)
		{
			TargetType = targetType;
			TargetId = targetId;
			Command = command;
		}

		public InventoryDocType TargetType { get; set; }
		public Guid TargetId { get; set; }
		public SyncOperationCommand Command { get; set; }

		public override string ToString()
		{
			return $"{Command} {TargetType} {TargetId}";
		}
	}

	public enum SyncOperationCommand
	{
		/// <summary>Refuse a document that came from another workstation (a read-only displacement).</summary>
		EdiReject,
	}
}
