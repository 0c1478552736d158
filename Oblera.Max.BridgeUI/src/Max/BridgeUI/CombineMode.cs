/*
 * Combine mode passed to LoadOblera; only CombineByGroup needs grouping entries before loading can
 * start.
 */
namespace Oblera.Max.BridgeUI
{
	public enum CombineMode
	{
		CombineNone,
		CombineAll,
		CombineByGroup,
	}
}
