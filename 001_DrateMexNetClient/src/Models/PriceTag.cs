/*
 * Defines the stored entities for price tags. PriceTag is a template with its size, tag type and
 * border, and PriceTagItem is one element of a template with position, font, margins, borders and
 * either automatic or fixed size. PriceTagSettings ties an address and its settings to a template
 * and a tag type, with flags choosing which fields print. CustomStyle holds a named background
 * colour.
 */
using System;

namespace DrateMex.Net.Client.Models
{
	// Price tag and racking map templates; the columns are those of the PriceTagIdToGuid
	// migration. Not to be confused with the migration class Models.Commands.Migrations.PriceTag.
	public class PriceTag : BaseSync
	{
		public virtual Guid Id { get; set; }
		public virtual int Version { get; set; }
		public virtual string Name { get; set; }
		public virtual double Height { get; set; }
		public virtual double Width { get; set; }
		public virtual TagType TagType { get; set; }
		public virtual double BorderThickness { get; set; }
		public virtual string Error { get; set; }
	}

	public class PriceTagItem : BaseSync
	{
		public virtual Guid Id { get; set; }
		public virtual int Version { get; set; }
		/// <summary>
		/// Links the element to the template it belongs to.
		/// </summary>
		public virtual PriceTag PriceTag { get; set; }
		public virtual int Position { get; set; }
		public virtual string Name { get; set; }
		public virtual string Text { get; set; }
		public virtual bool IsNewLine { get; set; }
		public virtual int TextAlignment { get; set; }
		public virtual double FontSize { get; set; }
		public virtual bool Wrap { get; set; }
		public virtual bool Bold { get; set; }
		public virtual bool Italic { get; set; }
		public virtual bool Underline { get; set; }
		public virtual double LeftMargin { get; set; }
		public virtual double TopMargin { get; set; }
		public virtual double BottomMargin { get; set; }
		public virtual double RightMargin { get; set; }
		public virtual double BorderThickness { get; set; }
		public virtual bool LeftBorder { get; set; }
		public virtual bool TopBorder { get; set; }
		public virtual bool RightBorder { get; set; }
		public virtual bool BottomBorder { get; set; }
		public virtual bool IsAutoWidth { get; set; }
		/// <summary>
		/// Width and Height are nullable alongside the IsAutoWidth and IsAutoHeight flags.
		/// </summary>
		public virtual double? Width { get; set; }
		public virtual bool IsAutoHeight { get; set; }
		public virtual double? Height { get; set; }
	}

	// What to print on the tags of an address.
	public class PriceTagSettings
	{
		public virtual Guid Id { get; set; }
		public virtual int Version { get; set; }
		public virtual Settings Settings { get; set; }
		public virtual Address Address { get; set; }
		/// <summary>
		/// The template these settings print with.
		/// </summary>
		public virtual PriceTag Template { get; set; }
		public virtual PriceTagType Type { get; set; }
		/// <summary>
		/// PrintEmpty and HideNotPrinted default to false.
		/// </summary>
		public virtual bool PrintEmpty { get; set; }
		public virtual bool HideNotPrinted { get; set; }
		/// <summary>
		/// Every field flag defaults to true, so a new settings row prints all fields until one is
		/// turned off.
		/// </summary>
		public virtual bool PrintFullName { get; set; } = true;
		public virtual bool PrintProduct { get; set; } = true;
		public virtual bool PrintCountry { get; set; } = true;
		public virtual bool PrintProducer { get; set; } = true;
		public virtual bool PrintPeriod { get; set; } = true;
		public virtual bool PrintProviderDocumentId { get; set; } = true;
		public virtual bool PrintSupplier { get; set; } = true;
		public virtual bool PrintSerialNumber { get; set; } = true;
		public virtual bool PrintDocumentDate { get; set; } = true;
	}

	// A user's row style (the Style attribute named Name) persisted in CustomStyles.
	public class CustomStyle
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual string Background { get; set; }
		public virtual bool IsBackground { get; set; }
	}
}
