// Stand-in for Prism's PrismApplication (Prism.Unity): a WPF Application that sets up the
// container and the event aggregator on startup, then creates and hands on the shell window.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Unity
{
	public abstract class PrismApplication : Application
	{
		public IContainerProvider Container { get; private set; }

		protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

		protected abstract Window CreateShell();

		/// <summary>
		/// Called once the shell is the MainWindow; shows it unless overridden.
		/// </summary>
		protected virtual void OnInitialized()
		{
			MainWindow?.Show();
		}

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			var container = new Ioc.Container();
			container.RegisterInstance<IEventAggregator>(new EventAggregator());
			Container = container;
			RegisterTypes(container);
			ViewModelLocator.ViewModelFactory = container.Resolve;
			var shell = CreateShell();
			if (shell != null)
				MainWindow = shell;
			OnInitialized();
		}
	}
}
