/*
 * Hide makes BridgeWindow cancel a close and hide instead; Close lets it close.
 */
namespace Oblera.Max.BridgeUI
{
	public enum ClosedAction
	{
		Close,
		Hide,
	}
}
