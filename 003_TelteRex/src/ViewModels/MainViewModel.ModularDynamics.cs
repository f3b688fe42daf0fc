/*
 * Defines immutable display rows for water storage, water loop and valve readings, all as
 * preformatted strings, plus a choice pairing a fixed key with a label that can be replaced at
 * runtime.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed record ModularWaterStorageRow(string Coordinate, string Temperature, string Flow, string Energy, string Balance, string Quality);
public sealed record ModularWaterLoopRow(string Coordinate, string Basin, string Flow, string Heat, string Rejection, string BasinStorage, string Storage, string Residual, string Quality);
public sealed record ModularValveRow(string Coordinate, string Position, string Passability, string Flow, string Quality);
public sealed class MonitorViewChoice : ObservableObject
{
    public MonitorViewChoice(string key, string label)
    {
        Key = key;
        Label = label;
    }
    public string Key { get; }
    public string Label { get; private set; }
    /// <summary>
    /// The Label setter raises no notification itself, so this explicit OnPropertyChanged is what
    /// makes bound views show the new text.
    /// </summary>
    public void Refresh(string value)
    {
        Label = value;
        OnPropertyChanged(nameof(Label));
    }
}
