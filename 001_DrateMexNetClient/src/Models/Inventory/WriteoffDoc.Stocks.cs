using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	// Lines of a write-off: as in the other outgoing documents, a line reserves its goods on the lot.
	public partial class WriteoffDoc
	{
		public virtual (WriteoffLine, StockLog, StockReserve) AddLine(Stock stock, decimal quantity)
		{
			var line = new WriteoffLine(this, stock, quantity, out var log, out var reserve);
			Lines.Add(line);
			return (line, log, reserve);
		}

		// The reserve goes back to the free goods of the lot together with the line's codes.
		public virtual async Task DeleteLine(Config.Config config, ISessionAsync session, WriteoffLine line)
		{
			await StockMoves.Save(session, StockMoves.Release(this, line.Stock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
		}
	}
}
