/*
 * Builds the totals row of a reassessment printout: the second constructor sets a fixed label and
 * sums three retail amounts over the given lines.
 */
using System.Linq;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	public class ReassessmentDocSumm
	{
		public ReassessmentDocSumm()
		{
		}
		public ReassessmentDocSumm(ReassessmentLine[] itemsReassessmentLines)
		{
			Text = "Итого:";
			// Sum throws on a null array, and an empty array gives zero totals.
			SetSrcRetailSum = itemsReassessmentLines.Sum(r => r.SrcRetailSum);
			SetRetailSum = itemsReassessmentLines.Sum(r => r.RetailSum);
			SetDifferenceRetailSum = itemsReassessmentLines.Sum(r => r.DifferenceRetailSumSrc);
		}

		public virtual string Text { get; set; }
		public virtual decimal? SetSrcRetailSum { get; set; }
		public virtual decimal? SetRetailSum { get; set; }
		public virtual decimal? SetDifferenceRetailSum { get; set; }
	}
}
