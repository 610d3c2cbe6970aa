using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// A menu command that runs the Caliburn results of a screen method as a coroutine.
	/// </summary>
	public class Command : ICommand
	{
		private readonly Func<IEnumerable<IResult>> action;

		public Command(Func<IEnumerable<IResult>> action)
		{
			this.action = action;
		}

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		// A method that yields nothing (returns null) does nothing.
		public void Execute(object parameter)
		{
			var results = action();
			if (results != null)
				Coroutine.BeginExecute(results.GetEnumerator());
		}
	}

	/// <summary>
	/// A named command of a screen, listed by the command palette; enabled while canExecute is true.
	/// </summary>
	public class NamedCommand : ICommand
	{
		private readonly Func<Task> action;
		private readonly NotifyValue<bool> canExecute;

		public NamedCommand(string name, Func<Task> action, NotifyValue<bool> canExecute = null)
		{
			Name = name;
			this.action = action;
			this.canExecute = canExecute;
			canExecute?.Subscribe(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
		}

		public string Name { get; }

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return canExecute?.Value ?? true;
		}

		public void Execute(object parameter)
		{
			action().LogResult();
		}

		public override string ToString()
		{
			return Name;
		}
	}

	// A printed form of the screen.
	public class PrintCommand : NamedCommand
	{
		public PrintCommand(string name, Func<Task> action)
			: base(name, action)
		{
		}
	}

	// An export of the screen to a file.
	public class ExportCommand : NamedCommand
	{
		public ExportCommand(string name, Func<Task> action)
			: base(name, action)
		{
		}
	}
}
