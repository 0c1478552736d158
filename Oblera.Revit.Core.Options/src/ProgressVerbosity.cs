namespace Oblera.Revit.Core;

/// <summary>
/// Options for controlling console output for progress logs
/// </summary>
public enum ProgressVerbosity
{
    None,
    Quiet,
    Verbose
}
