using System;
using System.Data;


namespace Dapper {
	/// <summary>
	/// Flags enum: the values are powers of two, so they can be combined with bitwise OR.
	/// </summary>
	[Flags]
	public enum CommandFlags {
		/// <summary>
		/// No options
		/// </summary>
		None = 0,
		Buffered = 1,
		Pipelined = 2,
		NoCache = 4,
	}

	/// <summary>
	/// A data reader together with the command that produced it
	/// </summary>
	public interface IWrappedDataReader : IDataReader {
		/// <summary>
		/// The inner data reader
		/// </summary>
		IDataReader Reader {
			get;
		}

		/// <summary>
		/// The associated sql command
		/// </summary>
		IDbCommand Command {
			get;
		}
	}
}
