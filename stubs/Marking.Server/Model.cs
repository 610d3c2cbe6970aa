// Stand-in for the national medicine-marking system's API: what the server holds (participants, their places of
// activity, API clients, marking codes, documents with their receipts, batch halts).
using System;
using System.Collections.Generic;

namespace Marking.Server
{
	// A participant (system_subj_id) with its places of activity and safe-keeping warehouses.
	public class MarkingMember
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public string Name { get; set; }
		public string Inn { get; set; }
		public string Kpp { get; set; }
		public List<MarkingPlace> Places { get; } = new List<MarkingPlace>();
	}

	// A place of activity (branch) or a warehouse; its id is what documents carry as subject_id, receiver_id...
	public class MarkingPlace
	{
		public MarkingPlace(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public string Address { get; set; }
		public bool IsWarehouse { get; set; }
		public Guid AddressId { get; set; } = Guid.NewGuid();
		public Guid HouseId { get; set; } = Guid.NewGuid();
	}

	// An account system registered with the API (client_id, client_secret), acting for a participant.
	public class MarkingClient
	{
		public string ClientId { get; set; }
		public string Secret { get; set; }
		public MarkingMember Member { get; set; }
	}

	public class MarkingToken
	{
		public MarkingMember Member { get; set; }
		// The thumbprint of the certificate that signed the authorization code.
		public string UserId { get; set; }
		public DateTime Expires { get; set; }
	}

	// A marking code of one pack as the registry keeps it.
	public class MarkingSgtin
	{
		public string Id { get; set; }
		public string Gtin { get; set; }
		// The box (tertiary package) holding the pack, null when unpacked.
		public string Sscc { get; set; }
		// The place of activity that owns the pack.
		public string Owner { get; set; }
		// The registry status, a lowercase name as the API writes it (in_circulation, in_realization...).
		public string Status { get; set; }
		// The place the pack was shipped to and that has yet to accept it (415/417 waiting for a 701).
		public string Receiver { get; set; }
		public string Batch { get; set; }
		public string ProdName { get; set; }
		public string SellName { get; set; }
		public string FormName { get; set; }
		public string Dosage { get; set; }
		public string RegDate { get; set; }
		public string RegNumber { get; set; }
		public string RegHolder { get; set; }
	}

	// A document the server holds: sent through the API (SenderMember set, with its receipt once processed) or a
	// notice addressed to a place (SenderMember null: 601, 605, 607).
	public class MarkingServerDocument
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public string RequestId { get; set; }
		public int Type { get; set; }
		public DateTime Date { get; set; }
		public string Sender { get; set; }
		public Guid SenderSysId { get; set; }
		public string Receiver { get; set; }
		public MarkingMember SenderMember { get; set; }
		public string Xml { get; set; }
		// The receipt (<result action_id="200">), null until the document is processed.
		public string Ticket { get; set; }
		// Accepted or Rejected, null until processed.
		public string Result { get; set; }
		public List<MarkingError> Errors { get; } = new List<MarkingError>();

		public string Status => SenderMember == null || Result == "Accepted" ? "PROCESSED_DOCUMENT"
			: Result == null ? "PROCESSING_DOCUMENT" : "FAILED_RESULT_READY";
	}

	public class MarkingError
	{
		public string ObjectId { get; set; }
		public string Code { get; set; }
		public string Text { get; set; }

		public override string ToString() => $"{Code} {ObjectId}: {Text}";
	}

	// A halt (HaltType 0) or its lifting (1) of one batch of one GTIN.
	public class MarkingHalt
	{
		public string HaltId { get; set; } = Guid.NewGuid().ToString();
		public int HaltType { get; set; }
		public string Gtin { get; set; }
		public string Batch { get; set; }
		public string Inn { get; set; }
		public string HaltDocNum { get; set; }
		public DateTime HaltDocDate { get; set; }
		public DateTime HaltDate { get; set; }
		public DateTime OpDate { get; set; }
		public DateTime RegDate { get; set; }
		public string RegNumber { get; set; }
	}
}
