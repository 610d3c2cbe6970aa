/*
 * Extension check that decides whether a count of scanned marking codes fits a stock line, with
 * rules chosen by the check mode.
 */
using DrateMex.Net.Client.Models.Inventory;

#pragma warning disable 659

namespace DrateMex.Net.Client.ViewModels.Parts
{
    public static class MarkingUtils
    {
        public static bool CheckSgtinCount<T>(this T line, int sgtinCount, MarkingCheckMode mode)
            where T : BaseStock
        {
            // Old mode needs an exact match, while Mix mode on a non-strict line accepts any count
            // up to the expected one.
            if (mode == MarkingCheckMode.Old)
            {
                return line.GetExpectedStingsCount() == sgtinCount;
            }

            if (mode == MarkingCheckMode.Mix && !line.GetIsStrictMarking())
            {
                return line.GetExpectedStingsCount() >= sgtinCount;
            }

            // Otherwise a positive required count must match exactly, the count may not exceed the
            // expected one, and quantity must be positive; for example required 0, expected 5,
            // count 3, quantity 1 passes.
            var required = line.GetRequiredSgtinsCount();
            if (required > 0 && required != sgtinCount)
            {
                return false;
            }

            if (sgtinCount > line.GetExpectedStingsCount())
            {
                return false;
            }

            return line.Quantity > 0;
        }
    }
}
