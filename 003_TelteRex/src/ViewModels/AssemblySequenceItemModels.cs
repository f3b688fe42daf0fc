/*
 * Lets a user edit a sequence criterion's module order as text and turns it back into module ids.
 * Labels come from positions in the context's module list: the constructor turns ids into M1, M2
 * and so on, and ToModel maps labels back by the same positions. Reordering the modules between
 * the two calls therefore changes which ids come out.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// One ordering criterion, edited as a comma-separated list of module
/// labels (M1, M2, ...) that map to module ids.
/// </summary>
public partial class AssemblySequenceItem : ObservableObject
{
    private readonly PlantApplicationContext _context;

    public AssemblySequenceCriterion Definition { get; }

    [ObservableProperty]
    private string _moduleOrder;

    public AssemblySequenceItem(AssemblySequenceCriterion definition, PlantApplicationContext context)
    {
        _context = context;
        Definition = definition;
        // Each id is shown as M plus its 1-based position, e.g. modules [a, b, c] and ids [c, a]
        // give "M3, M1"; an id not found, or a null context, shows the raw id.
        _moduleOrder = string.Join(", ", definition.ModuleIds.Select(id =>
            context?.Modules.ToList().FindIndex(m => m.Id == id) is int i && i >= 0 ? $"M{i + 1}" : id));
    }

    public AssemblySequenceCriterion ToModel()
    {
        Definition.ModuleIds = ModuleOrder
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(label =>
            {
                // Labels match case-insensitively, so "m2" works; an index outside 1 to the module
                // count, or text that is not M plus a number, is kept as typed and stored as an
                // id.
                if (label.StartsWith("M", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(label[1..], out var index)
                    && index > 0
                    && index <= (_context?.Modules.Count ?? 0))
                {
                    return _context!.Modules[index - 1].Id;
                }

                return label;
            })
            .ToList();
        return Definition;
    }
}

/// <summary>
/// A named, collapsible group of points with a summary line.
/// </summary>
public partial class PointGroupViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = "";

    /// <summary>
    /// Groups start collapsed and visible, with an empty name and summary.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private bool _isVisible = true;

    public System.Collections.ObjectModel.ObservableCollection<CompressorPointViewModel> Points { get; } = new();
}
