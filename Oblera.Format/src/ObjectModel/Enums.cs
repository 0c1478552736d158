using System;

namespace Oblera.Format.ObjectModel
{
    /// <summary>
    /// How an element takes part in a system (stored as ElementInSystem.Roles).
    /// </summary>
    [Flags]
    public enum ElementInSystemRole
    {
        None = 0,
        Element = 1,
        Equipment = 2,
    }

    /// <summary>
    /// The kind of a System row made by the exporter. The names are part of the stored keys.
    /// </summary>
    public enum SystemType
    {
        Unknown = 0,
        StairsRailingHost,
        WallSweepHost,
        StackedWallHost,
        CurtainWallHost,
        CurtainSystemHost,
        UnassignedElectrical,
        UnassignedPiping,
        UnassignedHvac,
    }

    /// <summary>
    /// The storage type of a parameter's value (stored as ParameterDescriptor.StorageType).
    /// </summary>
    public enum ParameterDescriptorStorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }
}
