/*
 * Lists the check lines that carry a searched serial code and opens the check of the chosen line.
 * The constructor keeps the lines to match and ties CanEnterLine to whether CurrentLine holds a
 * line. Load queries the matching lines, and EnterLine navigates from the current line to
 * CheckDetails for its check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

#nullable enable

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class CheckSgtinSearch : SlimScreen
    {
        private CheckLineSgtin[] _searchIds;

        public CheckSgtinSearch(CheckLineSgtin[] searchIds, string sgtin)
        {
            _searchIds = searchIds;
            DisplayName = $"КИЗ '{sgtin}' найден в чеках";

            // CanEnterLine is true while a line is selected and turns false as soon as the
            // selection is cleared.
            CurrentLine.Select(x => x != null).Subscribe(CanEnterLine);
        }

        public NotifyValue<CheckLineSgtin?> CurrentLine { get; set; }
        public NotifyValue<bool> CanEnterLine { get; set; }
        public NotifyValue<List<CheckLineSgtin>> Lines { get; set; }

        public override async Task Load()
        {
            // Fetch and ThenFetch bring each line's check and that check's address in the same
            // query. Distinct keeps a line from appearing twice in the result.
            Lines.Value = await Session(s => s.Query<CheckLineSgtin>()
                    .Where(x => _searchIds.Contains(x))
                    .Fetch(x => x.Check)
                    .ThenFetch(x => x.Address)
                    .Distinct()
                    .ToList());
        }

        public void EnterLine()
        {
            if (CurrentLine.Value == null)
                return;

            Shell.Navigate(new CheckDetails(CurrentLine.Value.Check.Id));
        }
    }
}
