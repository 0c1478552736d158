/*
 * ShowDialog makes App open the window modally right after startup; DoNothing leaves that to the
 * caller.
 */
namespace Oblera.Max.BridgeUI
{
	public enum InitializedAction
	{
		DoNothing,
		ShowDialog,
	}
}
