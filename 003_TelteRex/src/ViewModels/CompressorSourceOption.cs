/*
 * Pairs a display label with an integer value for one source choice.
 */
namespace TelteRex.ViewModels;

public sealed record CompressorSourceOption(string Label, int Value);
