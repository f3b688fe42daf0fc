/*
 * Turns communication setup issues into per-field error lists that WPF reads through
 * INotifyDataErrorInfo. SetCommunicationIssues replaces the whole error map at once and raises
 * ErrorsChanged only for fields whose messages changed.
 */
using System.Collections;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Services;

namespace TelteRex.ViewModels;

/// <summary>
/// 에디터 행 draft. <see cref="INotifyDataErrorInfo"/>를 노출해 WPF가 셀 색상/툴팁으로 표시하게 한다.
/// </summary>
public abstract class CommunicationDraftItem : ObservableObject, INotifyDataErrorInfo
{
    private Dictionary<string, string[]> _communicationErrors = new();

    public bool HasErrors => _communicationErrors.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        if (propertyName is not null)
            return _communicationErrors.GetValueOrDefault(propertyName, Array.Empty<string>());

        return _communicationErrors.Values.SelectMany(v => v);
    }

    internal void SetCommunicationIssues(IEnumerable<CommunicationSetupIssue> issues)
    {
        // An issue naming several fields adds its detail under each of them, and repeated details
        // within a field are dropped.
        var next = issues
            .SelectMany(i => i.Fields.Select(f => (Field: f, i.Detail)))
            .GroupBy(v => v.Field)
            .ToDictionary(g => g.Key, g => g.Select(v => v.Detail).Distinct().ToArray());
        // Compares fields from both the old and new maps in order, so a field that vanished also
        // counts as changed.
        var changed = _communicationErrors.Keys
            .Concat(next.Keys)
            .Distinct()
            .Where(k => !_communicationErrors.GetValueOrDefault(k, Array.Empty<string>())
                .SequenceEqual(next.GetValueOrDefault(k, Array.Empty<string>())))
            .ToArray();
        _communicationErrors = next;
        foreach (var field in changed)
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(field));
    }
}
