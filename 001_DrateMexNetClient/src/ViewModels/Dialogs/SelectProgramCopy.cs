/*
 * Dialog letting a login pick one of several program copies; OK warns and keeps the dialog open,
 * with WasCancelled still true, until an item is selected.
 */
using System;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class SelectProgramCopy : SlimScreen 
	{
		public bool WasCancelled { get; private set; }

		public IList<AppItem> Items { get; set; }
		public AppItem CurrentItem { get; set; }

		public string Title { get; set; }
		public string Message { get; set; }

		public SelectProgramCopy(List<AppItem> apps, string login)
		{
			// Only the first app's Name is shown; an empty list gives FirstOrDefault null, which
			// concatenates as empty text, giving "<>".
			Title = "Сотрудник <" + apps.Select(x => x.Name).FirstOrDefault() + "> - <" + login + "> \r\n" + "имеет доступ к нескольким копиям программы:";
			Message = "Выберите, какую из указанных программ " + "\r\n" + "Вы хотите установить на этом компьютере?";
			WasCancelled = true;
			// Items holds the same list instance passed in.
			Items = apps;
		}

		public void OK()
		{
			if ( CurrentItem == null)
			{
				Manager.Notify("Не выбрана копия программы! " + "\r\n" + "Выберите, какую из указанных копий " + "\r\n" + "Вы хотите установить на этом компьютере ? ");
				return;
			}

			WasCancelled = false;
			TryClose();
		}
	}

	public class AppItem
	{
		public UInt32 AppId { get; set; }
		public string Name { get; set; }
		public string AppName { get; set; }
		/// <summary>
		/// For AppId 7 and AppName "X" this yields "[7] - &lt;X&gt;".
		/// </summary>
		public string DisplayName { get { return String.Format("[{0}] - <{1}>", AppId, AppName); } }
	}
}
