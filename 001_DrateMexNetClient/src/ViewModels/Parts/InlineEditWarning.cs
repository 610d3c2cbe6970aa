using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using Caliburn.Micro;
using Common.Tools;
using ReactiveUI;
using Message = Common.Tools.Message;

namespace DrateMex.Net.Client.ViewModels.Parts
{
    public class InlineEditWarning : ViewAware
    {
        public InlineEditWarning(WindowManager manager)
        {
            _manager = manager;

            // Throttle restarts its timer on every new non-empty warning, so the text clears
            // WarningTimeout after the last one set. The null written back is filtered out by
            // Where, so clearing never schedules another clear.
            this.ObservableForProperty(m => m.OrderWarning)
                .Where(m => !string.IsNullOrEmpty(m.Value))
                .Throttle(Consts.WarningTimeout, Env.Current.UiScheduler)
                .Subscribe(m => {
                    OrderWarning = null;
                    ShowInfo = false;
                });
            
            this.ObservableForProperty(m => m.InfoMessage)
                .Where(m => !string.IsNullOrEmpty(m.Value))
                .Throttle(Consts.InfoTimeout, Env.Current.UiScheduler)
                .Subscribe(m => {
                    InfoMessage = null;
                    ShowInfo = false;
                });
        }

        private string _orderWarning;
        private string _infoMessage;
        private bool _showInfo;
        private WindowManager _manager;

        public string OrderWarning
        {
            get => _orderWarning;
            set
            {
                // Null or empty text hides the panel; any other text shows it.
                _orderWarning = value;
                ShowInfo = !string.IsNullOrEmpty(value);
                NotifyOfPropertyChange("OrderWarning");
            }
        }

        public bool ShowInfo
        {
            get => _showInfo;
            set
            {
                _showInfo = value;
                NotifyOfPropertyChange("ShowInfo");
            }
        }

        public string InfoMessage
        {
            get => _infoMessage;
            set
            {
                _infoMessage = value;
                ShowInfo = !string.IsNullOrEmpty(value);
                NotifyOfPropertyChange("InfoMessage");
            }
        }

        public void ClearInfoMessage()
        {
            InfoMessage = null;
        }

        public void ShowInfoMessage(string info)
        {
            InfoMessage = info;
        }

        public void Show(Message message)
        {
            Show(new List<Message> {message});
        }

        public void Show(List<Message> messages)
        {
            // All warnings are joined into one text, one per line. With no warnings, the current
            // warning is left as it is, not cleared.
            var warning = messages.Where(m => m.IsWarning).Implode(Environment.NewLine);
            if (!string.IsNullOrEmpty(warning))
            {
                OrderWarning = warning;
            }

            var errors = messages.Where(m => m.IsError);
            // Each error opens its own dialog, in list order.
            foreach (var message in errors)
            {
                _manager.Warning(message.MessageText);
            }
        }

        public override string ToString()
        {
            return OrderWarning;
        }

        public void Warning(string message)
        {
            Show(Message.Warning(message));
        }
    }
}
