/*
 * Lists product inquiries within a date range, filtered by clerk, address and search term,
 * optionally grouped by product name. The constructor wires two Rx pipelines: one rebuilds the
 * clerk list whenever the dates change or the reload token fires, the other waits out a throttle
 * after any filter change, reruns LoadData and pushes the result into Items. LoadData builds raw
 * SQL for Dapper and adds a clerk or address clause only when part of that list is deselected. It
 * then attaches the joined catalog and address to each inquiry. Delete hides inquiries by flag,
 * and Print runs a preview coroutine.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Offers;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Dapper;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class ProductInquiryes : SlimScreen, IPrintable
    {
        public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
        public NotifyValue<IList<Selectable<string>>> Users { get; set; }
        public NotifyValue<List<ProductInquiry>> Items { get; set; }
        public NotifyValue<ProductInquiry> CurrentItem { get; set; }
        public NotifyValue<bool> GroupByProduct { get; set; }
        public NotifyValue<Catalog> CurrentCatalog { get; set; }
        public SearchBehavior SearchBehavior { get; set; }

        public ProductInquiryes()
        {
            SearchBehavior = new SearchBehavior(this);
            // The default range runs from one month before today through today.
            Begin.Value = DateTime.Today.AddMonths(-1);
            End.Value = DateTime.Today;
            // LoadData reads Addresses2.Value without a null check, so it starts as an empty list
            // until Load fills it.
            Addresses2.Value = new List<Selectable<Address>>();
            DisplayName = "Запросы товаров";

            // Rebuilds the clerk choices from distinct non-null clerks in range. Adding a day to
            // End makes the end date inclusive: an End on the 10th keeps inquiries dated before
            // midnight of the 11th.
            DbReloadToken.Merge(Begin.Changed()).Merge(End.Changed())
                .SelectMany(_ => RxQuery(
                    s => s.Query<ProductInquiry>()
                        .Where(x =>
                            x.Clerk != null
                            && x.Date < End.Value.AddDays(1)
                            && x.Date >= Begin.Value)
                        .Select(x => x.Clerk)
                        .Distinct()
                        .ToList()
                        .Select(x => new Selectable<string>(x))
                        .ToList()))
                .Subscribe(Users);

            // Throttle merges a burst of filter changes into one query. The Users and Addresses2
            // branches subscribe to each item of every newly assigned list, so ticking one
            // checkbox also triggers a reload.
            DbReloadToken
				.Merge(GroupByProduct.Changed())
				.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(SearchBehavior.ActiveSearchTerm.Cast<object>())
				.Merge(Users.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Merge(Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
                .SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.None))
                .Subscribe(Items);
        }

        public override Task Load()
        {
            // Wraps each address in a Selectable; AddressFilter and the query's address parameter
            // read the selection flags from these wrappers.
            Addresses2.Value = Addresses
                .Select(x => new Selectable<Address>(x)).ToList();
            return null;
        }

        public List<ProductInquiry> LoadData(IStatelessSession session)
        {
            var items = new List<ProductInquiry>();
            var sqlJoin = "";
            // Grouped mode returns one row per product name, with count(*) as Quantity holding the
            // number of inquiries that share that name.
            if (GroupByProduct)
            {
                sqlJoin = @"select p.Id, p.Date, p.AddressId, p.Name, p.Comment, p.ProductGuidId, 
								p.Clerk, p.IsNew, count(*) as Quantity, c.*, a.*
				from ProductInquiries p 
					left join Products pp on pp.guidid = p.ProductGuidId 
					left join Catalogs c on c.guidid = pp.catalogguidid
					left join Addresses a on a.id = p.addressId
				where p.date >= @begin and p.date < @end and not p.Hidden";
                sqlJoin = UserFilter(sqlJoin);
                sqlJoin = AddressFilter(sqlJoin);
                sqlJoin = TermFilter(sqlJoin);
                // Appended after the filters because their where clauses must come before group
                // by.
                sqlJoin += " group by p.name";
            }
            else
            {
                sqlJoin = @"select p.*, c.*, a.* from ProductInquiries p 
					left join Products pp on pp.guidid = p.ProductGuidId 
					left join Catalogs c on c.guidid = pp.catalogguidid
					left join Addresses a on a.id = p.addressId
				where p.date >= @begin and p.date < @end and not p.Hidden";
                sqlJoin = UserFilter(sqlJoin);
                sqlJoin = AddressFilter(sqlJoin);
                sqlJoin = TermFilter(sqlJoin);
            }

            // Dapper splits each joined row into inquiry, catalog and address. A left join with no
            // match can give a null part, so Catalog and Address are set only when present.
            items = session.Connection.Query<ProductInquiry, Catalog, Address, ProductInquiry>(
                sqlJoin,
                (p, c, a) =>
                {
                    if (c != null)
                        p.Catalog = c;
                    if (a != null)
                        p.Address = a;
                    return p;
                },
				new {
					begin = Begin.Value, 
					end = End.Value.AddDays(1),
					users = Users.Value?.Where(x => x.IsSelected).Select(x => x.Item).ToArray() ?? new string[0],
					address = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray(),
					term = "%" + SearchBehavior.ActiveSearchTerm.Value + "%",
				}
			)
			.ToList();
            return items;
        }

        string UserFilter(string query)
        {
            // Adds the clause only when some clerks are deselected. With 3 clerks, 2 selected
            // gives "in @users", and 3 selected adds nothing. With none selected, the clause is
            // still added with an empty array.
            if (Users.Value != null && Users.Value.Count > 0)
            {
                var array = Users.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
                if (array.Length != Users.Value.Count)
                    query += "\n and p.Clerk in @users";
            }
            return query;
        }

		string AddressFilter(string query)
		{
			if (Addresses2.Value != null && Addresses2.Value.Count > 0)
			{
				var array = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				// Same rule as UserFilter, applied to address ids.
				if (array.Length != Addresses2.Value.Count)
					query += "\n and p.addressid in @address";
			}
			return query;
		}

		string TermFilter(string query)
		{
			var productName = SearchBehavior.ActiveSearchTerm.Value;
			// With no active term the clause is skipped, and the "%%" parameter goes unused.
			if (!String.IsNullOrEmpty(productName))
				query += "\n and p.name like @term ";
			return query;
		}

		public IEnumerable<IResult> TruePrint()
		{
            // The document takes a snapshot of the loaded rows along with the range and grouping
            // mode that produced them.
            var doc = new ProductInquiryesDocument(
                Items.Value.ToArray(),
                Begin,
                End,
                GroupByProduct);
			return Preview(DisplayName, doc);
		}

		public override PrintResult Print()
		{
			// Print returns no PrintResult itself; the preview comes from the coroutine's results.
			Coroutine.BeginExecute(TruePrint().GetEnumerator());
			return null;
		}

		public void ShowCatalog()
		{
			// Navigation needs an enabled order shell, a selected row and a catalog matched
			// through the product join.
			if (Shell?.IsOrderEnabled != true)
				return;
			if (CurrentItem.Value == null)
				return;
			if (CurrentItem.Value.Catalog == null)
				return;
			var model = new CatalogOfferViewModel(CurrentItem.Value.Catalog);
			Shell.Navigate(model);
		}

		public async Task Delete()
		{
			// Deletion is soft. Hidden rows drop out of the "not p.Hidden" condition in LoadData.
			if (!Confirm("Удалить выбранный запрос?"))
				return;
			if (!GroupByProduct)
			{
				CurrentItem.Value.Hidden = true;
				CurrentItem.Value.IsNew = true;
                await Execute(s => s.Update(CurrentItem.Value));
			}
			else
            {
                // A grouped row stands for every inquiry with its name, so all inquiries with that
                // name are hidden, whatever the current dates or filters.
                await Execute(s =>
                {
                    var items = s
                        .Query<ProductInquiry>()
                        .Where(x => x.Name == CurrentItem.Value.Name)
                        .ToList();
                    foreach (var item in items)
                    {
                        item.Hidden = true;
                        item.IsNew = true;
                        s.Update(item);
                    }
                });
            }
            Update();
        }
    }

	public class SimpleSupplier
	{
		public string FullName { get; set; }
	}
}
