/*
 * Wraps one MkbCatalogName entry as a tree node, exposing its fields read-only along with
 * expanded, selected and loaded state that raise change notifications. A node whose model has
 * children gets a placeholder child at once, so the tree shows it as expandable until MkbCatalog
 * loads the real children. A node whose model has a parent gets a parent node built from that
 * parent model. ToMKBViewModels turns query results into a collection of such nodes.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Common.Tools;
using DynamicData;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NHibernate.Util;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    //Каждый элемент справочника МКБ-10
    public class MkbTreeNode : BaseNotify
    {
        private MkbCatalogName _model;

        public NotifyValue<MkbTreeNode> Parent { get; set; } = new NotifyValue<MkbTreeNode>();

       
        public NotifyValue<ObservableCollection<MkbTreeNode>> Childs { get; set; }
            = new NotifyValue<ObservableCollection<MkbTreeNode>>();

        //Создание пустой вьюмодели по модели
        public MkbTreeNode(MkbTreeNode parent)
        {
            // Placeholder child: it shares the parent's model, so its Id, Name and Code equal the
            // parent's until real children replace it.
            _model = parent.Model;
            Parent.Value = parent;
            Childs.Value = new ObservableCollection<MkbTreeNode>();
        }

        public MkbTreeNode(MkbCatalogName model, MkbTreeNode parentViewModel)
        {
            _model = model;
            // A new node is built for the parent model, and its constructor does the same for its
            // own parent, so a chain up to the root is created. These parent nodes are new
            // objects, separate from any nodes already in the tree.
            if (model.Parent != null)
                Parent.Value = new MkbTreeNode(model.Parent, this);
            Childs.Value = new ObservableCollection<MkbTreeNode>();
            // Only a placeholder is added here; real children come later from a database query.
            if (model.NodeCount > 0)
                Childs.Value.Add(new MkbTreeNode(this));
        }

        //Внутренняя модель
        public MkbCatalogName Model
        {
            get { return _model; }
        }

        //Id
        public int Id { get { return _model.Id; } }

        //Id родителя
        public int? ParentId { get { return _model.Parent?.Id; } }

        //Имя
        public string Name { get { return _model.Name; } }

        //Код
        public string Code { get { return _model.Code; } }

        //Код родителя
        public string ParentCode { get { return _model.ParentCode; } }

        //Количество подэлементов
        public int NodeCount { get { return _model.NodeCount; } }

        //Содержимое дополнительного поля
        public string AdditionalInfo { get { return _model.AdditionalInfo ?? ""; } }

        //Конвертация из списка моделей
        public static ObservableCollection<MkbTreeNode> ToMKBViewModels(IEnumerable<MkbCatalogName> source, MkbTreeNode parentViewModel=null)
        {
            // A null source yields an empty collection instead of an exception.
            if (source == null)
                return new ObservableCollection<MkbTreeNode>();

            var newCol = new ObservableCollection<MkbTreeNode>();
            source.ForEach(x => newCol.Add(new MkbTreeNode(x, parentViewModel)));
            return newCol;
        }

        //Находится ли в развернутом состоянии
        //Можно развернуть только, если есть подэлементы (NodeCount>0)
        private bool _isExpanded;
        public bool IsExpanded
        {
            get { return _isExpanded; }
            // The setters raise a notification even when the value is unchanged.
            set { _isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }

        //Выбран ли в данный момент
        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; OnPropertyChanged("IsSelected"); }
        }

        //Загружены ли дочерние элементы
        //Если нет, то при развертывании для них необходимо сделать запрос к БД
        private bool _isLoaded;
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set { _isLoaded = value; OnPropertyChanged("IsLoaded"); }
        }
    }


}
