/*
 * Drives the operation log screen: it keeps date, cashier, document type and search-term filters,
 * turns the selected ones into a where clause with named parameters, and posts that clause to the
 * OperationReport/Search API to fill Items. The constructor merges every filter change and
 * DbReloadToken into one throttled reload. Each reload runs Build and pushes its result into
 * Items, which then reselects CurrentItem. Load must run before Build returns rows, because it
 * fills Cashiers and DocTypes. For a selected row, GetDetails opens a details dialog, and Open
 * finds the matching local document by number and timestamp and asks Shell to open it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Views;
using Common.Tools;
using Common.Tools.Calendar;
using GraphQL;
using Newtonsoft.Json;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using Caliburn.Micro;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XSSF.UserModel.Extensions;
using ReactiveUI;
using Address = DrateMex.Net.Client.Models.Address;
using Settings = DrateMex.Net.Client.Models.Settings;
using NPOI.HSSF.UserModel;  
using Waybill = DrateMex.Net.Client.Models.Waybill;
using System.Collections;

namespace DrateMex.Net.Client.ViewModels
{
	public class ActionLog : SlimScreen
	{
    /// <summary>
    /// Document type set by the filtering constructors. When IsFilterByDocTypeName is set, Load
    /// uses it to deselect every other type.
    /// </summary>
    private DrateMex.Contract.LogDocType filterDocTypeName;
    private bool _isFilterByDocTypeName;

    public NotifyValue<DateTime> Begin { get; set; }
    public NotifyValue<DateTime> End { get; set; }
    public NotifyValue<IList<Selectable<uint>>> Cashiers { get; set; }
    public SearchBehavior SearchBehavior { get; set; }
    public NotifyValue<IList<Selectable<DrateMex.Contract.LogDocType>>> DocTypes { get; set; }
    public NotifyValue<List<ActionLogItem>> Items { get; set; }
    public ActionLogItem SelectedItem { get; set; }
    public NotifyValue<ActionLogItem> CurrentItem { get; set; }

    /// <summary>
    /// Raises a change notification, so a view can react when a filtering constructor turns it on.
    /// </summary>
    public bool IsFilterByDocTypeName
    {
        get { return _isFilterByDocTypeName;}
        set
        {
            _isFilterByDocTypeName = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Runs the parameterless constructor first, so the default range and the reload pipeline
    /// already exist. The type filter itself is applied only later, in Load, once DocTypes holds
    /// entries.
    /// </summary>
    public ActionLog(DrateMex.Contract.LogDocType docTypeName) : this () // Фильтр в журнале операции по типу документа
    {
        filterDocTypeName = docTypeName;
        IsFilterByDocTypeName = true;
    }

    /// <summary>
    /// Chained through the type constructor to the parameterless one, so it overwrites the
    /// seven-day default set there. With the default mounth of 3, Begin becomes today minus three
    /// months. Setting the search term feeds ActiveSearchTerm, which is also a reload source.
    /// </summary>
    public ActionLog(DrateMex.Contract.LogDocType docTypeName, string numberDoc, int mounth = 3) : this(docTypeName) // Фильтр в журнале операции по номеру документа
    {
        SearchBehavior.ActiveSearchTerm.Value = numberDoc;
        Begin.Value = DateTime.Today.AddMonths(-mounth);
    }

    public ActionLog()
    {
      DisplayName = "Журнал операций";
      // Both bounds are dates at midnight. GetFilter widens End so that End's whole day is
      // covered.
      End.Value = DateTime.Today;
      Begin.Value = DateTime.Today.AddDays(-7);
      SearchBehavior = new SearchBehavior(this);
      DocTypes.Value = new List<Selectable<DrateMex.Contract.LogDocType>>();
      // Merges every reload trigger into one stream: the reload token, either date, a property
      // change on any cashier or document type entry, and the active search term. SelectMany
      // subscribes to the entries of each new list assigned in Load, and a null list adds nothing.
      // Throttle waits Consts.TextInputLoadTimeout after the last change, so a burst of clicks or
      // keystrokes causes a single request.
      DbReloadToken
        .Merge(RxHelper.Changed(Begin))
        .Merge(RxHelper.Changed(End))
        .Merge(Cashiers.SelectMany(x => x?.Select(p => RxHelper.Changed(p)).Merge() ?? Observable.Empty<System.Reactive.EventPattern<PropertyChangedEventArgs>>()))
        .Merge(DocTypes.SelectMany(x => x?.Select(p => RxHelper.Changed(p)).Merge() ?? Observable.Empty<System.Reactive.EventPattern<PropertyChangedEventArgs>>()))
        .Merge(SearchBehavior.ActiveSearchTerm)
        .Throttle(Consts.TextInputLoadTimeout, UiScheduler)
        .Subscribe(a => {
          // The busy level is a counter, so overlapping reloads keep the indicator on until the
          // last one ends. The Do below lowers it on both the value path and the error path.
          IsAsyncOperationInProgress.Level++;
          Observable.StartAsync(async () => await Build())
            .Catch<List<ActionLogItem>, Exception>(y => {
              // A failed build is logged and turned into a null result. Items then receives null,
              // and the outer subscription keeps running for later changes.
              Log.Error("Ошибка построения отчета", y );
              return Observable.Return((List<ActionLogItem>)null);
            })
            .ObserveOn(UiScheduler)
            .Do(_ => IsAsyncOperationInProgress.Level--, _ => IsAsyncOperationInProgress.Level--)
            .Subscribe(Items);
        });
      // Keeps the highlighted row across reloads by matching Id. Example: if row Id 5 was current
      // and the new list still holds Id 5, that new instance becomes current. If Id 5 is gone,
      // CurrentItem becomes null. If nothing was current, the first row is taken. A null list
      // clears it.
      RxHelper.Changed(Items).Subscribe( _ => {
        CurrentItem.Value = Items.Value == null ? null : CurrentItem.Value == null ? Items.Value.FirstOrDefault() : Items.Value.Where(x => x.Id == CurrentItem.Value.Id).FirstOrDefault();
      });
    }

    public override async Task Load()
    {
      // Assigning a new list also makes the pipeline's SelectMany start watching these entries, so
      // ticking a cashier triggers a reload.
      Cashiers.Value = await Query(s => s.Query<Cashier>().OrderBy(x => x.Name)
        .Select(x => new Selectable<uint>(x.Id, x.Name)).ToList());

      // Builds one entry per LogDocType value, in the order Enum.GetValues returns them. Each
      // entry is labelled with the text of that value's Description attribute.
      DocTypes.Value = Enum.GetValues(typeof(DrateMex.Contract.LogDocType)).Cast<DrateMex.Contract.LogDocType>().Select(value => new
      {
        Description = (Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(DescriptionAttribute)) as DescriptionAttribute).Description,
        Value = value
      })
        .Select(x => new Selectable<DrateMex.Contract.LogDocType>(x.Value, x.Description)).ToList();

        // если мы открываем этот экран из заказов или платежей накладных, документ был выбран заранее
        if (IsFilterByDocTypeName)
        {
            // Only entries other than the preset type are cleared. The preset entry keeps whatever
            // selection Selectable gave it.
            foreach (var docType in DocTypes.Value.Where(x => x.Item != this.filterDocTypeName))
            {
                docType.IsSelected = false;
            }
        }
    }
    //сбор документов по выбранным фильтрам
    public async Task<List<ActionLogItem>> Build()
    {
      // Covers the time before Load fills Cashiers, when the pipeline can already fire from the
      // constructor's values.
      if (Cashiers.Value == null)
        return new List<ActionLogItem>();

      var selectedCashiers = Cashiers.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
      // With no cashier ticked, no request is sent and the list comes back empty.
      if (!selectedCashiers.Any())
        return new List<ActionLogItem>();

      var parameters = new Dictionary<string,object>();
      // GetFilter adds the values its conditions name to parameters, so the clause and the
      // dictionary must travel in the same request.
      var filter = GetFilter(parameters);

      // An empty filter means no document type is selected. In that case the list is cleared
      // rather than queried for every type.
      if (!filter.Any())
        return new List<ActionLogItem>();

      var order = filter.Any() ? "where " + filter.Implode(" and ") : String.Empty;
      // order carries the where clause, for example "where ol.Login_Id in @selectedCashiers and
      // ol.type_doc in @selectedDocTypes", sent together with its parameter values.
      var request = new DrateMex.Contract.ReportRequest(order, parameters);

      // The client is disposed after the call, and the request is tied to CloseCancellation.Token.
      using(var client = await GetHttpClient())
      {
          var items = await client.PostApi<List<ActionLogItem>>("OperationReport/Search", request, CloseCancellation.Token);

          return items;    
      }
    }

    /// <summary>
    /// Builds the condition list and adds the matching named parameters to the caller's dictionary.
    /// begin and end are always added, even though no condition here names them. It returns an
    /// empty list when no document type is selected, and callers read that as show nothing. The
    /// dictionary must be new for each call, because Dictionary.Add throws on a repeated key.
    /// </summary>
    public List<string> GetFilter(Dictionary<string, object> parameters)
    {
      parameters.Add("begin", Begin.Value);
      // Passes the day after End. For example, End on day 10 gives day 11 at 00:00, the instant
      // that closes day 10.
      parameters.Add("end", End.Value.AddDays(1));

      var filter = new List<String>();
      var selectedCashiers = Cashiers.Value.Where(x => x.IsSelected).Select(x => x.Item).ToArray();
      if (selectedCashiers.Any())
      {
        filter.Add("ol.Login_Id in @selectedCashiers");
        parameters.Add("selectedCashiers", selectedCashiers);
      }

      // Sends enum values as their integer codes, to compare with the type_doc column.
      var docTypes = DocTypes.Value.Where(x => x.IsSelected).Select(x => (int)x.Item).ToArray();

      if (docTypes.Any())
      {
        filter.Add("ol.type_doc in @selectedDocTypes");
        parameters.Add("selectedDocTypes", docTypes);
      }
      else
      {
        return filter = new List<String>();
      }

      if (!string.IsNullOrEmpty(SearchBehavior.ActiveSearchTerm.Value))
      {
        var numberDoc = SearchBehavior.ActiveSearchTerm.Value;
        filter.Add("ol.document_number like @searchDocNum");
        // The term is passed as typed, with no wildcards added. So like matches loosely only
        // through pattern characters the user enters.
        parameters.Add("searchDocNum", $"{numberDoc}");
      }

      return filter;
    }

    /// <summary>
    /// Rows with a description get the dialog, and so do failed actions even without one. Any other
    /// row gets only a warning.
    /// </summary>
    public async Task GetDetails()
    {
      if (SelectedItem == null) return;

      // A Fail action skips this check, so its details open even when ActionDescription is empty.
      if (SelectedItem.Action != DrateMex.Contract.DocumentLogAction.Fail &&String.IsNullOrEmpty(SelectedItem.ActionDescription))
        {
            Manager.Warning("Детализация журнала операций для текущей строки отсутствует");
            return;
        }

      var details = new ActionLogDetails(SelectedItem);
      await Dialog(details, false);
      var valid = details.WasCancelled;
    }

    //Это для фильтров на шапке
    public async Task GetData()
    {
        // Unlike Build, this assigns Items directly and does not check cashiers. An empty filter
        // clears Items. The busy level is restored in finally, even if the request throws.
        IsAsyncOperationInProgress.Level++;
        try
        {
            var parameters = new Dictionary<string, object>();
            var filter = GetFilter(parameters);
            if (!filter.Any())
            {
                Items.Value = new List<ActionLogItem>();
                return;
            }

            var order = "where " + filter.Implode(" and ");

            var request = new DrateMex.Contract.ReportRequest(order, parameters);


            using (var client = await GetHttpClient())
            {
                var items = await client.PostApi<List<ActionLogItem>>("OperationReport/Search", request, CloseCancellation.Token);
                // Assigned directly, so the CurrentItem reselection runs here just as it does for
                // pipeline reloads.
                Items.Value = items;
            }
        }
        finally
        {
            IsAsyncOperationInProgress.Level--;
        }
    }

        /// <summary>
        /// Each supported TypeDoc queries its own document table by number. It then picks the
        /// record whose timestamp equals the row's Date: Date for Change, AcceptDate for a
        /// displacement Post, and CloseDate otherwise. Waybills differ, as noted below. The first
        /// match wins. If there is none, id stays Guid.Empty and a warning is shown.
        /// </summary>
        public async Task Open()
    {
      if (SelectedItem == null)
        return;

      Guid id = Guid.Empty;

      switch (SelectedItem.TypeDoc)
      {

        case DrateMex.Contract.InventoryDocType.Waybill:
        {
            // Matches waybills in two ways: downloaded ones by DownloadId as text, and
            // user-created ones by ProviderDocumentId. Because && binds tighter than ||, each
            // match pairs with its own IsCreatedByUser test.
            var queryable=  await Query(s => s.Query<Waybill>().Where(x => !x.IsCreatedByUser && x.DownloadId.ToString() == SelectedItem.DocumentNumber || x.IsCreatedByUser && x.ProviderDocumentId == SelectedItem.DocumentNumber));
                    if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            // A Change row matches a write time strictly within one minute of the
                            // logged date. For example, a log at 12:00:30 accepts 11:59:31 through
                            // 12:01:29, but not 11:59:30.
                            var parsedQuery = queryable.Where(x=> x.WriteTime < SelectedItem.Date.AddMinutes(1) && x.WriteTime > SelectedItem.Date.AddMinutes(-1));
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            // Any other waybill action must match AcceptDate exactly.
                            var parsedQuery = queryable.Where(x => x.AcceptDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }

        break;
      }

        case DrateMex.Contract.InventoryDocType.Invent:
        {
            var queryable = await Query(s => s.Query<InventoryDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                    if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            // The match is exact, so a Date that differs from the logged time by
                            // even one tick finds nothing.
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Return:
        {
            var queryable = await Query(s => s.Query<ReturnDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Reassessment:
        {
            var queryable = await Query(s => s.Query<ReassessmentDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Displacement:
        {
            var queryable = await Query(s => s.Query<DisplacementDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Post)
                        {
                            var parsedQuery = queryable.Where(x => x.AcceptDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Writeoff:
        {
            var queryable = await Query(s => s.Query<WriteoffDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                    else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Delivery:
        {
            var queryable = await Query(s => s.Query<Inventory2Doc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                        else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }                      
            break;
        }

        case DrateMex.Contract.InventoryDocType.Shipping:
        {
            var queryable = await Query(s => s.Query<ShippingDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                        else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Unpacking:
        {   
            var queryable = await Query(s => s.Query<UnpackingDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                        else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        case DrateMex.Contract.InventoryDocType.Quarantine:
        {
            var queryable = await Query(s => s.Query<QuarantineDoc>().Where(x => x.NumberDoc == SelectedItem.DocumentNumber));
                        if (SelectedItem.Action == DrateMex.Contract.DocumentLogAction.Change)
                        {
                            var parsedQuery = queryable.Where(x => x.Date == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
                        else
                        {
                            var parsedQuery = queryable.Where(x => x.CloseDate == SelectedItem.Date);
                            if (parsedQuery.Any())
                                id = parsedQuery.First().Id;
                        }
            break;
        }

        default:
              // Types with no mapping here stop before any lookup, so Shell is never asked to open
              // them.
              Manager.Warning("Отсутствует документ на данное действие");
              return;
      }

      // Guid.Empty marks that no local record matched the number and timestamp.
      if(id != Guid.Empty)
           Shell.OpenDoc(id, SelectedItem.TypeDoc);
      else
           Manager.Warning("Документ отсутствует в локальной базе данных");

    }
  }
}
