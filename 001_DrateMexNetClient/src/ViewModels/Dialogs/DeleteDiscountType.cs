/*
 * Loads one discount type by its id, then the visible cards bound to it and the other active
 * discount types those cards could move to. Bonus types work with bonus cards; Cumulative and Fix
 * types work with discount cards and can replace each other. Load must run before Ok, because Ok
 * acts only on the card lists Load filled. Ok can rebind every card to the chosen type, hide every
 * card, or do both, each in its own session. WasCancelled stays true unless Ok runs to its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI.Legacy;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    public class DeleteDiscountType : SlimScreen, ICancelable
    {
        /// <summary>
        /// Set once at construction; used both to load the discount type and to leave it out of the
        /// replacement candidates.
        /// </summary>
        private Guid id;

        public DeleteDiscountType(Guid id)
        {
            this.id = id;
            // The dialog counts as cancelled until Ok completes.
            WasCancelled = true;
            // Rebinding cards to another discount type is the preselected action.
            IsNewSet.Value = true;
            DisplayName = "Удаление скидки";
        }

        public NotifyValue<DiscountType> Doc { get; set; }
        public NotifyValue<List<DiscountType>> DiscountTypes { get; set; }
        public NotifyValue<DiscountType> CurrentDiscountType { get; set; }

        public NotifyValue<List<BonusCard>> BonusCards { get; set; }
        public NotifyValue<List<DiscountCard>> DiscountCards { get; set; }

        public bool WasCancelled { get; private set; }

        public NotifyValue<bool> IsNewSet { get; set; }
        public NotifyValue<bool> IsDelete { get; set; }

        public override async Task Load()
        {
            Doc.Value = await Query(s => s.Query<DiscountType>().FirstOrDefault(x => x.Id == id));

            if (!Doc.HasValue)
            {
                throw new EndUserException("Скидка не найдена");
            }

            // Only one card list is loaded, chosen by algorithm. For any algorithm other than
            // Bonus, Cumulative or Fix, neither list is loaded, so Ok finds no cards to change.
            if (Doc.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus)
            {
                BonusCards.Value = await Query(s => s.Query<BonusCard>().Fetch(x => x.Address)
                    .Where(x => x.DiscountType.Id == id && !x.Hidden)
                    .ToList());

                // Candidates are active, use the same algorithm and exclude the type being
                // deleted; their Ranges are fetched with them, and they are sorted by name.
                DiscountTypes.Value = await Query(s => s.Query<DiscountType>()
                    .Where(x => x.IsActive && x.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus
                     && x.Id != id)
                        .Fetch(x => x.Ranges)
                        .OrderBy(x => x.Name)
                        .ToList());
            }
            else if (Doc.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
                || Doc.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix ) 
            {
                DiscountCards.Value = await Query(s => s.Query<DiscountCard>().Fetch(x => x.Address)
                    .Where(x => x.DiscountType.Id == id && !x.Hidden)
                    .ToList());

                // A card on a Fix type may move to a Cumulative type and the other way round,
                // because either algorithm qualifies here.
                DiscountTypes.Value = await Query(s => s.Query<DiscountType>()
                    .Where(x => x.IsActive && (x.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
                        || x.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix)
                     && x.Id != id)
                        .Fetch(x => x.Ranges)
                        .OrderBy(x => x.Name)
                        .ToList());
            }
        }

        public async Task Ok()
        {
            if (IsNewSet.Value)
            {
                // Without a target type, returning here leaves WasCancelled true and the dialog
                // open.
                if (!CurrentDiscountType.HasValue)
                {
                    Manager.Warning("Не выбрана скидка для привязки к дисконтным картам");
                    return;
                }

                if (BonusCards.HasValue || DiscountCards.HasValue)
                {
                    await Session(s => {
                        BonusCards.Value?.ForEach(x => {
                            x.DiscountType = CurrentDiscountType.Value;
                            // Every card that is moved gets IsNew set, whether it is a bonus card
                            // or a discount card.
                            x.IsNew = true;
                            s.Update(x);
                        });

                        DiscountCards.Value?.ForEach(x => {
                            x.DiscountType = CurrentDiscountType.Value;
                            x.IsNew = true;                            
                            s.Update(x);
                        });
                    });
                }
            }

            // When both flags are set, the rebinding is saved in the first session and the hiding
            // in this second one, so hidden cards also keep the new type.
            if (IsDelete.Value)
                if (BonusCards.HasValue || DiscountCards.HasValue)
                {
                    await Session(s => {
                        BonusCards.Value?.ForEach(x => {
                            // Each card stays in the database; it is marked by Hide() and written
                            // back with Update instead of being deleted.
                            x.Hide();
                            s.Update(x);
                        });

                        DiscountCards.Value?.ForEach(x => {
                            x.Hide();                            
                            s.Update(x);
                        });
                    });
                }
            // Set only once the cards are dealt with, so leaving after the warning above reports
            // the dialog as cancelled.
            WasCancelled = false;
            TryClose();
        }
    }
}
