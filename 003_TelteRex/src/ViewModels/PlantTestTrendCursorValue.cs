/*
 * Carries one chart's cursor reading: its value, label text and drawing brush.
 */
using System.Windows.Media;

namespace TelteRex.ViewModels;

public sealed record PlantTestTrendCursorValue(PlantTestTrendChart Chart, double Y, string Text, Brush Brush);
