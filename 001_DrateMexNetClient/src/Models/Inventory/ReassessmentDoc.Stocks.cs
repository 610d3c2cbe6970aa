using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ReassessmentDoc
	{
		// The lot's reserve goes back to its free goods together with the line's codes.
		public virtual async Task DeleteLine(ISessionAsync session, ReassessmentLine line)
		{
			await StockMoves.Save(session, StockMoves.Release(this, line.SrcStock, line.Quantity));
			await SgtinAction.DeleteDocumentLine(session, line);
			Lines.Remove(line);
			await session.Delete(line);
		}
	}
}
