/*
 * Handle for callers: show the window modally and reach the UI dispatcher, which App inherits from
 * Application.
 */
using System.Windows;
using System.Windows.Threading;

namespace Oblera.Max.BridgeUI
{
	public interface IBridgeUi
	{
		bool? ShowDialog();
		Dispatcher Dispatcher { get; }
	}
}
