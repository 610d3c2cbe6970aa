using System.Windows;
using ReactiveUI;

namespace DrateMex.Net.Client
{
	/// <summary>
	/// The WPF application: the resources the views share; Program.Main creates and runs it, the bootstrapper
	/// opens the database and shows the shell on its start.
	/// </summary>
	public partial class App : Application
	{
		private readonly AppBootstrapper bootstrapper;

		public App(Config.Config config, IMessageBus bus, bool import)
		{
			InitializeComponent();
			bootstrapper = new AppBootstrapper(config, bus, import);
		}
	}
}
