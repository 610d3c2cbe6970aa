using System;
using System.ComponentModel;

namespace DrateMex.Contract
{
	/// <summary>
	/// One operations journal entry: the client writes it (table document_logs) and uploads it in a sync as
	/// "operation-logs"; the server answers journal searches with it.
	/// </summary>
	public class DocumentLog
	{
		public virtual Guid Id { get; set; }
		public virtual DocumentLogAction Action { get; set; }
		public virtual string PropertyName { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual uint UserId { get; set; }
		public virtual uint LoginId { get; set; }
		public virtual string DocumentNumber { get; set; }
		public virtual InventoryDocType TypeDoc { get; set; }
		public virtual string DocumentType { get; set; }
		public virtual string ActionDescription { get; set; }
		public virtual string DocumentLine { get; set; }
		public virtual DocumentLogSettingsAction SettingsAction { get; set; }
	}

	public enum DocumentLogAction
	{
		Create,
		Change,
		Post,
		Deleted,
		Fail,
		Scan,
		Sum,
		UpdateGtin,
		ResetGtin,
	}

	/// <summary>
	/// What a settings change did; the journal details show the description when the entry has no text of its
	/// own. Document entries keep None.
	/// </summary>
	public enum DocumentLogSettingsAction
	{
		[Description("Описание отсутствует")] None,
		[Description("Изменено значение настройки")] Change,
	}
}
