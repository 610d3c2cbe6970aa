// Stand-in for Caliburn.Micro 1.x (not served by NuGet): only the members DrateMex.Net calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
	public interface IWindowManager
	{
		bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);
		void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
	}

	/// <summary>
	/// Shows a model in a window or dialog made from its view; the window activates the
	/// model, asks it before closing and deactivates it when closed.
	/// </summary>
	public class WindowManager : IWindowManager
	{
		private static readonly DependencyProperty IsDialogProperty =
			DependencyProperty.RegisterAttached("IsDialog", typeof(bool), typeof(WindowManager), new PropertyMetadata(false));

		internal static bool GetIsDialog(Window window) => (bool)window.GetValue(IsDialogProperty);

		public virtual bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null)
		{
			var window = CreateWindow(rootModel, true, context, settings);
			window.SetValue(IsDialogProperty, true);
			return window.ShowDialog();
		}

		public virtual void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
		{
			CreateWindow(rootModel, false, context, settings).Show();
		}

		protected Window CreateWindow(object rootModel, bool isDialog, object context, IDictionary<string, object> settings)
		{
			var view = EnsureWindow(rootModel, ViewLocator.LocateForModel(rootModel, null, context), isDialog);
			ViewModelBinder.Bind(rootModel, view, context);
			if (rootModel is IHaveDisplayName && BindingOperations.GetBinding(view, Window.TitleProperty) == null)
				view.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Mode = BindingMode.TwoWay });
			ApplySettings(view, settings);
			Conduct(rootModel, view);
			return view;
		}

		/// <summary>
		/// Uses the view when it is a window, else wraps it in one owned by the active window.
		/// </summary>
		protected Window EnsureWindow(object model, object view, bool isDialog)
		{
			if (view is Window window) {
				var owner = InferOwnerOf(window);
				if (owner != null && isDialog)
					window.Owner = owner;
				return window;
			}
			window = new Window {
				Content = view,
				SizeToContent = SizeToContent.WidthAndHeight
			};
			window.SetValue(View.IsGeneratedProperty, true);
			var inferred = InferOwnerOf(window);
			if (inferred != null) {
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				window.Owner = inferred;
			}
			else {
				window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			return window;
		}

		protected Window InferOwnerOf(Window window)
		{
			var application = Application.Current;
			if (application == null)
				return null;
			var active = application.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
			active = active ?? (application.MainWindow != null && application.MainWindow.IsVisible ? application.MainWindow : null);
			return active == window ? null : active;
		}

		protected void ApplySettings(object target, IDictionary<string, object> settings)
		{
			if (settings == null)
				return;
			var type = target.GetType();
			foreach (var pair in settings)
				type.GetProperty(pair.Key)?.SetValue(target, pair.Value, null);
		}

		/// <summary>
		/// Unlike Caliburn.Micro's WindowConductor, this does not listen to the model's Deactivated
		/// event, so a model that closes itself leaves its window open; only closing the window
		/// deactivates the model, with close set to true.
		/// </summary>
		private static void Conduct(object model, Window window)
		{
			(model as IActivate)?.Activate();
			var closing = false;
			if (model is IGuardClose guard)
				window.Closing += (s, e) => {
					if (closing)
						return;
					var async = false;
					var decided = false;
					guard.CanClose(ok => {
						decided = true;
						if (!async) {
							e.Cancel = !ok;
							return;
						}
						if (ok) {
							closing = true;
							window.Close();
						}
					});
					if (!decided) {
						async = true;
						e.Cancel = true;
					}
				};
			if (model is IDeactivate deactivate)
				window.Closed += (s, e) => deactivate.Deactivate(true);
		}
	}
}
