using System;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A message that closes itself when its time runs out; CountDown shows the seconds left, Закрыть closes it at once.
	/// </summary>
	public class SelfClose : SlimScreen
	{
		private int secondsLeft;

		public SelfClose(string message, string displayName, int seconds)
		{
			DisplayName = displayName;
			Message = message;
			secondsLeft = seconds;
			CountDown.Value = GetCountDown();
		}

		public string Message { get; }
		public NotifyValue<string> CountDown { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			OnCloseDisposable.Add(Observable.Interval(TimeSpan.FromSeconds(1), UiScheduler).Subscribe(_ => {
				secondsLeft--;
				CountDown.Value = GetCountDown();
				if (secondsLeft <= 0)
					TryClose();
			}));
		}

		private string GetCountDown()
		{
			return $"Окно закроется через {secondsLeft} сек.";
		}
	}
}
