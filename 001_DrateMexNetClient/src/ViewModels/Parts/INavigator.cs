/*
 * Screen navigation: a stack of screens with navigate, reset to root, back, release and close all,
 * plus edit callbacks.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Parts
{
	public interface INavigator
	{
		IEnumerable<IScreen> NavigationStack { get; }

		void Navigate(IScreen item);
		void NavigateRoot(IScreen screen);
		void NavigateBack();
		void Release(IScreen screen);
		void CloseAll();
	}

	public interface IEditor
	{
		void Updated();
		void Committed();
	}
}
