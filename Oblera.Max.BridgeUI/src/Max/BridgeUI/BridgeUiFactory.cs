/*
 * Gives callers an IBridgeUi backed by App around their own IBridgeService.
 */
using Oblera.Max.BridgeUI.Services;

namespace Oblera.Max.BridgeUI
{
	public static class BridgeUiFactory
	{
		public static IBridgeUi Create(IBridgeService bridgeService)
		{
			return new App(bridgeService);
		}
	}
}
