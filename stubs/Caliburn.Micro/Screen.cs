// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Caliburn.Micro
{
	public interface IHaveDisplayName
	{
		string DisplayName { get; set; }
	}

	public interface IActivate
	{
		bool IsActive { get; }
		void Activate();
	}

	public interface IDeactivate
	{
		void Deactivate(bool close);
	}

	public interface IGuardClose
	{
		void CanClose(Action<bool> callback);
	}

	public interface IChild
	{
		object Parent { get; set; }
	}

	public interface IViewAware
	{
		void AttachView(object view, object context = null);
		object GetView(object context = null);
	}

	public interface IScreen : IHaveDisplayName, IActivate, IDeactivate, IGuardClose
	{
	}

	public interface IConductor
	{
		void ActivateItem(object item);
		void DeactivateItem(object item, bool close);
	}

	public class ViewAttachedEventArgs : EventArgs
	{
		public object View { get; set; }
		public object Context { get; set; }
	}

	/// <summary>
	/// A model that knows the views bound to it, one per context.
	/// </summary>
	public class ViewAware : PropertyChangedBase, IViewAware
	{
		public static readonly object DefaultContext = new object();

		private readonly bool cacheViews;

		/// <summary>
		/// Views attached to this model by context; kept only when the model caches its views.
		/// </summary>
		protected readonly Dictionary<object, object> Views = new Dictionary<object, object>();

		public ViewAware()
			: this(true)
		{
		}

		public ViewAware(bool cacheViews)
		{
			this.cacheViews = cacheViews;
		}

		/// <summary>
		/// Raised after a view is attached to this model.
		/// </summary>
		public event EventHandler<ViewAttachedEventArgs> ViewAttached;

		void IViewAware.AttachView(object view, object context)
		{
			if (cacheViews)
				Views[context ?? DefaultContext] = view;
			var element = view as FrameworkElement;
			OnViewAttached(view, context);
			ViewAttached?.Invoke(this, new ViewAttachedEventArgs { View = view, Context = context });
			if (element == null)
				return;
			if (element.IsLoaded) {
				OnViewLoaded(view);
			}
			else {
				RoutedEventHandler handler = null;
				handler = (s, e) => {
					element.Loaded -= handler;
					OnViewLoaded(view);
				};
				element.Loaded += handler;
			}
		}

		protected virtual void OnViewAttached(object view, object context)
		{
		}

		protected virtual void OnViewLoaded(object view)
		{
		}

		public virtual object GetView(object context = null)
		{
			Views.TryGetValue(context ?? DefaultContext, out var view);
			return view;
		}

		internal IEnumerable<object> AttachedViews => Views.Values;
	}

	/// <summary>
	/// Screen with the synchronous 1.x lifecycle: initialized once, activated, deactivated, closed.
	/// </summary>
	public class Screen : ViewAware, IScreen, IChild
	{
		private string displayName;
		private bool isActive;

		public Screen()
		{
			displayName = GetType().FullName;
		}

		public object Parent { get; set; }

		public virtual string DisplayName
		{
			get { return displayName; }
			set {
				displayName = value;
				NotifyOfPropertyChange(nameof(DisplayName));
			}
		}

		public bool IsActive
		{
			get { return isActive; }
			private set {
				isActive = value;
				NotifyOfPropertyChange(nameof(IsActive));
			}
		}

		public bool IsInitialized { get; private set; }

		void IActivate.Activate()
		{
			if (IsActive)
				return;
			if (!IsInitialized) {
				IsInitialized = true;
				OnInitialize();
			}
			IsActive = true;
			OnActivate();
		}

		void IDeactivate.Deactivate(bool close)
		{
			if (!IsActive && !close)
				return;
			if (IsActive) {
				IsActive = false;
				OnDeactivate(close);
			}
			else {
				OnDeactivate(true);
			}
		}

		protected virtual void OnInitialize()
		{
		}

		protected virtual void OnActivate()
		{
		}

		protected virtual void OnDeactivate(bool close)
		{
		}

		public virtual void CanClose(Action<bool> callback)
		{
			callback(true);
		}

		public virtual void TryClose()
		{
			Close(null);
		}

		/// <summary>
		/// Asks the conducting parent to close this screen; without one, closes the window the
		/// window manager opened for it, giving a dialog its result.
		/// </summary>
		public virtual void TryClose(bool? dialogResult)
		{
			Close(dialogResult);
		}

		private void Close(bool? dialogResult)
		{
			if (Parent is IConductor conductor) {
				conductor.DeactivateItem(this, true);
				return;
			}
			// The window part is a method of its own: a screen without a view closes where WPF does not run.
			if (Views.Count > 0)
				CloseView(dialogResult);
		}

		private void CloseView(bool? dialogResult)
		{
			foreach (var view in AttachedViews) {
				var window = view as Window ?? (view is DependencyObject d ? Window.GetWindow(d) : null);
				if (window == null || window.DataContext != this)
					continue;
				if (dialogResult != null && WindowManager.GetIsDialog(window))
					window.DialogResult = dialogResult;
				else
					window.Close();
				return;
			}
		}
	}

	/// <summary>
	/// Conductor with one active item; <see cref="Collection.OneActive"/> keeps a list of items.
	/// </summary>
	public class Conductor<T> : Screen, IConductor where T : class
	{
		private T activeItem;

		public T ActiveItem
		{
			get { return activeItem; }
			set { ActivateItem(value); }
		}

		public virtual void ActivateItem(T item)
		{
			if (item != null && item.Equals(ActiveItem)) {
				if (IsActive)
					(item as IActivate)?.Activate();
				return;
			}
			ChangeActiveItem(item, true);
		}

		public virtual void DeactivateItem(T item, bool close)
		{
			if (item == null || !item.Equals(ActiveItem))
				return;
			if (!close) {
				(item as IDeactivate)?.Deactivate(false);
				return;
			}
			CloseGuarded(item, () => ChangeActiveItem(null, true));
		}

		void IConductor.ActivateItem(object item)
		{
			ActivateItem((T)item);
		}

		void IConductor.DeactivateItem(object item, bool close)
		{
			DeactivateItem((T)item, close);
		}

		/// <summary>
		/// Deactivates (or closes) the current item, then makes newItem active and activates it
		/// when this conductor is active.
		/// </summary>
		protected virtual void ChangeActiveItem(T newItem, bool close)
		{
			(activeItem as IDeactivate)?.Deactivate(close);
			newItem = EnsureItem(newItem);
			if (IsActive)
				(newItem as IActivate)?.Activate();
			activeItem = newItem;
			NotifyOfPropertyChange(nameof(ActiveItem));
		}

		protected virtual T EnsureItem(T newItem)
		{
			if (newItem is IChild child && child.Parent != this)
				child.Parent = this;
			return newItem;
		}

		protected void CloseGuarded(T item, System.Action onClose)
		{
			if (item is IGuardClose guard)
				guard.CanClose(ok => {
					if (ok)
						onClose();
				});
			else
				onClose();
		}

		public override void CanClose(Action<bool> callback)
		{
			if (ActiveItem is IGuardClose guard)
				guard.CanClose(callback);
			else
				callback(true);
		}

		protected override void OnActivate()
		{
			(ActiveItem as IActivate)?.Activate();
		}

		protected override void OnDeactivate(bool close)
		{
			(ActiveItem as IDeactivate)?.Deactivate(close);
		}

		public static class Collection
		{
			/// <summary>
			/// Keeps a list of items of which one is active: activating an item deactivates the
			/// previous one, closing the active item activates a neighbour.
			/// </summary>
			public class OneActive : Conductor<T>
			{
				public System.Collections.ObjectModel.ObservableCollection<T> Items { get; } = new System.Collections.ObjectModel.ObservableCollection<T>();

				protected override T EnsureItem(T newItem)
				{
					if (newItem != null && !Items.Contains(newItem))
						Items.Add(newItem);
					return base.EnsureItem(newItem);
				}

				// The previous item is deactivated, not closed: it stays in Items to be returned to.
				public override void ActivateItem(T item)
				{
					if (item != null && item.Equals(ActiveItem))
						base.ActivateItem(item);
					else
						ChangeActiveItem(item, false);
				}

				public override void DeactivateItem(T item, bool close)
				{
					if (item == null)
						return;
					if (!close) {
						(item as IDeactivate)?.Deactivate(false);
						return;
					}
					CloseGuarded(item, () => {
						if (item.Equals(ActiveItem)) {
							var index = Items.IndexOf(item);
							var next = index > 0 ? Items[index - 1] : (Items.Count > 1 ? Items[1] : null);
							ChangeActiveItem(next, true);
						}
						else {
							(item as IDeactivate)?.Deactivate(true);
						}
						Items.Remove(item);
					});
				}

				public override void CanClose(Action<bool> callback)
				{
					CanCloseFrom(0, callback);
				}

				private void CanCloseFrom(int index, Action<bool> callback)
				{
					if (index >= Items.Count) {
						callback(true);
						return;
					}
					if (Items[index] is IGuardClose guard)
						guard.CanClose(ok => {
							if (ok)
								CanCloseFrom(index + 1, callback);
							else
								callback(false);
						});
					else
						CanCloseFrom(index + 1, callback);
				}

				protected override void OnDeactivate(bool close)
				{
					if (!close) {
						base.OnDeactivate(false);
						return;
					}
					foreach (var item in Items)
						(item as IDeactivate)?.Deactivate(true);
					Items.Clear();
				}
			}
		}
	}
}
