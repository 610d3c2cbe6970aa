/*
 * Shows the MKB catalog as a lazily loaded tree with search. Each change of the active search term
 * runs LocalSearch and its result replaces Items, whose first root node is then marked selected.
 * LoadChilds and ClearChilds fill and reset a node's children on demand, using IsLoaded to avoid
 * repeat queries. EnterItem either expands a node that has children or, for a leaf, passes the
 * node and a breadcrumb text to the stored callback, which TryClose drops.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Common.NHibernate;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Util;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class MkbCatalog : SlimScreen, ICancelable
    {
        //Хранение обратного вызова
        private Action<MkbTreeNode, string> SingleSelectCallBack;


        //По умолчанию  "Справочник заболеваний/симптомов", пустой фильтр, результат не выбран
        public MkbCatalog() : this(null, null)
        {
        }

        public NotifyValue<MkbTreeNode> CurrentItem { get; protected set; } = new NotifyValue<MkbTreeNode>();

        //Сохраняем callback
        public MkbCatalog(string initTerm, Action<MkbTreeNode, string> singleSelectCallBack)
        {
            DisplayName = "Справочник заболеваний/симптомов";
            WasCancelled = true;
            SearchBehavior = new SearchBehavior(this, 3);
            // A null initial term becomes empty, which LocalSearch treats as a request for the
            // top-level entries.
            SearchBehavior.ActiveSearchTerm.Value = initTerm ?? "";
            SearchBehavior.ActiveSearchTerm.Subscribe(x =>
            {
                LocalSearch(x).Subscribe(Items);
            });
            SingleSelectCallBack = singleSelectCallBack;
            Items.Subscribe(x =>
            {
                // The list can be null or empty; only the first root node gets selected.
                var rootNode = x?.FirstOrDefault();
                if (rootNode != null)
                {
                    rootNode.IsSelected = true;
                }
            });
        }


        public SearchBehavior SearchBehavior { get; set; }

        public NotifyValue<ObservableCollection<MkbTreeNode>> Items { get; protected set; }
        public bool WasCancelled { get; set; }

        //Запомнить позицию
        public void SetCurrent(MkbTreeNode node)
        {
            CurrentItem.Value = node;
        }

        //Функция снять метку выбранного элемента
        protected void ClearCurrent()
        {
            // Clears IsSelected on the nodes reached from Items through each node's Childs.
            Items.Value.Flat(x => x.Childs.Value).ForEach(x => x.IsSelected = false);
        }

        //Локальный поиск
        protected IObservable<ObservableCollection<MkbTreeNode>> LocalSearch(string searchText)
        {
            // Whitespace-only terms count as empty, giving entries with no parent, sorted by name,
            // at most 1000.
            if (String.IsNullOrWhiteSpace(searchText))
            {
                return RxQuery(IsAsyncOperationInProgress,
                    s => 
                    MkbTreeNode.ToMKBViewModels(
                    s.Query<MkbCatalogName>()
                    .Where(x => x.Parent == null)
                    .OrderBy(x => x.Name)
                    .Take(1000).ToList()), SlimScreen.ErrorHanding.None);
            }
            else
            {
                // Matches any entry whose code or name contains the term, at any depth, capped at
                // 1000. Parent is fetched because the MkbTreeNode constructor reads model.Parent
                // to build each node's parent. Example: the term "J45" matches every code
                // containing "J45".
                return RxQuery(IsAsyncOperationInProgress,
                    s =>
                    MkbTreeNode.ToMKBViewModels(
                    s.Query<MkbCatalogName>()
                    .Fetch(x => x.Parent)
                    .OrderBy(x => x.Name)
                    .Where(q =>
                    q.Code.Contains(searchText)
                    || q.Name.Contains(searchText))
                    .Take(1000).ToList()), SlimScreen.ErrorHanding.None);
            }
        }

        

        public void CancelSearch()
        {
            SearchBehavior.ActiveSearchTerm.Value = "";
        }

        public void LoadChilds(MkbTreeNode item)
        {
            // Nothing to do for a missing node, one already loaded, or one whose NodeCount says it
            // has no children.
            if (item == null || item.IsLoaded || item.NodeCount == 0)
                return;
            // The result replaces the whole Childs collection, including the placeholder child
            // added when the node was built.
            RxQuery(IsAsyncOperationInProgress, s =>
            MkbTreeNode.ToMKBViewModels(
                    s.Query<MkbCatalogName>().Fetch(x => x.Parent)
                .Where(x => x.Parent.Id == item.Id).ToList()
                , item), SlimScreen.ErrorHanding.None)
                .Subscribe(item.Childs);
            // Set right away rather than when results arrive, so a second call during the
            // asynchronous query does not start another one.
            item.IsLoaded = true;
        }

        public void ClearChilds(MkbTreeNode item)
        {
            if (item == null || item.Childs == null || item.Childs.Value == null)
                return;
            // The first child is kept so the node still shows as expandable; the other children
            // have their Parent property cleared before removal.
            var saveItem = item.Childs.Value.FirstOrDefault();
            item.Childs.Value.ForEach(x => 
            { 
                if (x != saveItem) 
                    x.Parent = null; 
            });
            item.Childs.Value.Clear();
            if (saveItem!=null)
                item.Childs.Value.Add(saveItem);
            // Marks the node unloaded so the next LoadChilds queries its children again.
            item.IsLoaded = false;
        }

        public void EnterItem()
        {
            if (CurrentItem.Value == null)
                return;
            if (CurrentItem.Value.NodeCount > 0)
            {
                if (!CurrentItem.Value.IsExpanded)
                {
                    LoadChilds(CurrentItem.Value);
                    CurrentItem.Value.IsExpanded = true;
                }
            }
            else if (SingleSelectCallBack != null)
            {
                var strResult = CurrentItem.Value.Code + " " + CurrentItem.Value.Name;
                // Only one parent level is prepended. Example: a leaf "J45.0 Name" under "J45
                // Group" gives "Справочник МКБ 10 -> J45 Group -> J45.0 Name".
                if (CurrentItem.Value.Model.Parent != null)
                {
                    strResult = CurrentItem.Value.Model.Parent.Code + " " + CurrentItem.Value.Model.Parent.Name
                        + " -> " + strResult;
                }

                strResult = "Справочник МКБ 10 -> " + strResult;

                SingleSelectCallBack.Invoke(CurrentItem.Value, strResult);
            }
        }

        public override void TryClose()
        {
            // Dropping the callback stops later EnterItem calls from passing results after the
            // screen closes.
            SingleSelectCallBack = null;
            base.TryClose();
        }
    }
}
