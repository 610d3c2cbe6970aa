using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrateMex.Net.Client.Helpers
{
	public class BaseNotify : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		// When false, no PropertyChanged event is raised.
		public bool IsNotifying { get; set; } = true;

		public void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			if (IsNotifying)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		// Stores the value and raises PropertyChanged; false when the value is unchanged.
		protected bool OnPropertyChanged<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;
			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
