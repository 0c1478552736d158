/*
 * View model load stage: Loading ends in Success, Failed, or Idle on cancel or dismiss.
 */
namespace Oblera.Max.BridgeUI
{
	public enum LoadingState
	{
		Idle,
		Loading,
		Success,
		Failed,
	}
}
