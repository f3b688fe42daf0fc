/*
 * Unit systems for showing system points, and the kinds of tree nodes.
 */
namespace TelteRex.ViewModels;

public enum SystemPointDisplayUnitSystem
{
    Engineering,
    Metric,
    Imperial
}

public enum SystemPointTreeItemKind
{
    Connection,
    Device,
    Category
}
