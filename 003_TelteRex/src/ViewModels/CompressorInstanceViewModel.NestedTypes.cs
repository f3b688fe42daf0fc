using System.Buffers;
using System.Collections.Concurrent;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;
using TelteRex.Views;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    private readonly partial record struct AutoReturnTransitionProfile
    {
        /// <summary>
        /// The travel share never exceeds the full range, so no transition lasts longer than
        /// FullRangeSeconds.
        /// </summary>
        public double MaximumDurationSeconds => FullRangeSeconds;
    }

    /// <summary>
    /// Quantity kinds used to format limit summary values; each member fixes the unit, such as
    /// Celsius, psig, kelvin, amps or kilowatts.
    /// </summary>
    private enum LimitSummaryValueKind
    {
        TemperatureCelsius,
        PressurePsig,
        SuperheatKelvin,
        Ratio,
        CurrentAmps,
        PowerKilowatts
    }
}
