/*
 * Prism application that shows the bridge window around one IBridgeService given to its
 * constructor. That instance is registered in the container, so resolving BridgeWindow as the
 * shell injects the same object. After the shell exists, the service's InitializedAction decides
 * whether the window opens modally at once or waits for a ShowDialog call.
 */
using System.Windows;
using Prism.Ioc;
using Prism.Unity;
using Oblera.Max.BridgeUI.Services;
using Oblera.Max.BridgeUI.Views;
using Oblera.Wpf.Common;

namespace Oblera.Max.BridgeUI
{
	public partial class App : PrismApplication, IBridgeUi
	{
		private readonly IBridgeService _bridgeService;

		public App(IBridgeService bridgeService)
		{
			_bridgeService = bridgeService;
		}

		/// <summary>
		/// The parameterless path builds the app around BridgeServiceStub instead of a caller's
		/// service.
		/// </summary>
		private App() : this(new BridgeServiceStub()) { }

		#region Environment Setup

		protected override void RegisterTypes(IContainerRegistry containerRegistry)
		{
			containerRegistry.RegisterInstance<IBridgeService>(_bridgeService);
		}

		#endregion

		#region Shell Setup and Running

		/// <summary>
		/// The base is not called, so Prism does not show the shell itself; with DoNothing the
		/// window stays unshown until ShowDialog.
		/// </summary>
		protected override void OnInitialized()
		{
			if (_bridgeService.InitializedAction == InitializedAction.ShowDialog)
			{
				MainWindow?.ShowDialog();
			}
		}

		protected override Window CreateShell()
		{
			return Container.Resolve<BridgeWindow>();
		}

		public bool? ShowDialog()
		{
			return MainWindow?.ShowDialog();
		}

		#endregion

		public static bool TryGetObleraFilepathFromDialog(out string filepath)
		{
			return OpenObleraFileDialog.TryGetObleraFilepath(out filepath);
		}

		public Window GetMainWindow()
		{
			return MainWindow;
		}
	}
}
