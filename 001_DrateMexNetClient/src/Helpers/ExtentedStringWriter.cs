/*
 * A StringWriter whose Encoding property reports a caller-chosen encoding instead of the base one.
 * Each constructor mirrors a base constructor and stores that encoding; those without an encoding
 * argument use UTF-16 little-endian without a byte order mark. The written text still collects as
 * a string.
 */
using System;
using System.IO;
using System.Text;

namespace DrateMex.Net.Client.Helpers
{
	public sealed class ExtentedStringWriter : StringWriter
	{
		private readonly Encoding stringWriterEncoding;

		public ExtentedStringWriter() : base()
		{
			// UnicodeEncoding(false, false) means little-endian with no byte order mark; the three
			// constructors below without an encoding argument use the same value.
			stringWriterEncoding = new UnicodeEncoding(false, false);
		}

		public ExtentedStringWriter(StringBuilder builder) : base(builder)
		{
			stringWriterEncoding = new UnicodeEncoding(false, false);
		}

		public ExtentedStringWriter(IFormatProvider formatProvider) : base(formatProvider)
		{
			stringWriterEncoding = new UnicodeEncoding(false, false);
		}

		public ExtentedStringWriter(StringBuilder builder, IFormatProvider formatProvider) : base(builder, formatProvider)
		{
			stringWriterEncoding = new UnicodeEncoding(false, false);
		}

		public ExtentedStringWriter(Encoding desiredEncoding) : base()
		{
			stringWriterEncoding = desiredEncoding;
		}

		public ExtentedStringWriter(StringBuilder builder, Encoding desiredEncoding) : base(builder)
		{
			stringWriterEncoding = desiredEncoding;
		}

		public ExtentedStringWriter(IFormatProvider formatProvider, Encoding desiredEncoding) : base(formatProvider)
		{
			stringWriterEncoding = desiredEncoding;
		}

		public ExtentedStringWriter(StringBuilder builder, IFormatProvider formatProvider, Encoding desiredEncoding) : base(builder, formatProvider)
		{
			stringWriterEncoding = desiredEncoding;
		}

		/// <summary>
		/// Only the reported encoding changes; written characters are stored as string data
		/// whatever this returns.
		/// </summary>
		public override Encoding Encoding
		{
			get { return stringWriterEncoding; }
		}
	}
}
