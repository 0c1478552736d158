using System;

namespace Oblera.G3d
{
    /// <summary>
    /// Flags stored with each instance of the .oblera file.
    /// </summary>
    [Flags]
    public enum InstanceFlags
    {
        None = 0,

        /// <summary>
        /// The instance is not shown by default (for example room volumes).
        /// </summary>
        Hidden = 1,
    }
}
