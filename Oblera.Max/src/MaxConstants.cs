/*
 * Exposes one constant naming the Max version, M2026, for shared use.
 */
namespace Oblera.Max
{
    public static class MaxConstants
    {
        public const MaxVersion MaxYearVersion = MaxVersion.M2026;
    }
}
