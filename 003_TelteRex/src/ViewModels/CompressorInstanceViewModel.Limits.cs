/*
 * Builds the limit information shown on a compressor's system cards and trend charts. Summary
 * rows, slider markers and trend markers come from the fault manager's alert definitions, plus
 * display-only reference lines for actual power. Each slider range is derived from three sources:
 * min/max values trained from a behavior-table JSON file, the current reading, and every limit
 * value for that point; the result is then widened, padded and clamped.
 * RebuildTrainedSystemPointRanges fills _trainedSystemPointRanges and
 * _behaviorReferenceLimitOverrides, which range building and GetActualPowerReferenceLimits read,
 * and RaiseSystemPointSliderRangePropertyChanges makes bindings re-read the ranges. Every
 * displayed value is converted according to IsMetricUnit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    /// <summary>
    /// Builds one limit-summary row. Margin is the room left before the limit: limit minus current
    /// for a rising limit, current minus limit for a falling one. A negative margin means the
    /// reading has crossed the limit.
    /// </summary>
    private CompressorLimitSummaryItem CreateLimitSummaryItem(AlertDefinition definition, LimitSummaryPointBinding binding, CompressorSystemData systemData, bool isAlarmLimit, double faultManagerLimit)
    {
        double currentValue = ConvertLimitSummaryValueToDisplay(binding.ValueKind, binding.CurrentValueAccessor(systemData));
        double limitValue = ConvertLimitSummaryValueToDisplay(binding.ValueKind, faultManagerLimit);
        // Definitions without Parameters are treated as rising limits.
        ThresholdDirection direction = definition.Parameters?.Direction ?? ThresholdDirection.Rising;
        // Example: a falling limit of 35 with a current reading of 30 gives margin -5, so the row
        // is "Over limit". A rising limit of 250 with a current reading of 240 gives margin 10,
        // which is "Near" if 10 is within the near band for that value kind.
        double margin = direction == ThresholdDirection.Falling ? currentValue - limitValue : limitValue - currentValue;
        bool isOverLimit = margin < 0d;
        bool isActive = _faultManager?.IsAlertActive(definition.AlertId) ?? false;
        // Near is only reported when the alert is neither active nor over the limit. This keeps
        // the status precedence Active, then Over limit, then Near, then OK.
        bool isNearLimit = !isActive && !isOverLimit && margin <= GetNearLimitBand(binding.ValueKind);
        string status = isActive ? "Active" : isOverLimit ? "Over limit" : isNearLimit ? "Near" : "OK";
        // Warning rows read the alarm-limit register and fault rows the fault-limit register. With
        // no register, both texts fall back to "Runtime default" and GetLimitSourceText is not
        // called.
        int? limitRegister = isAlarmLimit ? definition.Parameters?.AlarmLimitRegister : definition.Parameters?.FaultLimitRegister;
        string registerText = limitRegister.HasValue
            ? "Reg. " + limitRegister.Value.ToString(CultureInfo.InvariantCulture)
            : "Runtime default";
        string sourceText = limitRegister.HasValue
            ? GetLimitSourceText(definition.AlertId, isAlarmLimit)
            : "Runtime default";

        // The margin column shows the absolute distance, so the status text carries the side. The
        // highlight flag is raised for active or over-limit rows, and the near flag is passed
        // separately.
        return new CompressorLimitSummaryItem(
            isAlarmLimit ? "Warning" : "Fault",
            binding.PointName,
            FormatLimitSummaryValue(binding.ValueKind, currentValue),
            FormatLimitSummaryValue(binding.ValueKind, limitValue),
            FormatLimitSummaryValue(binding.ValueKind, Math.Abs(margin)),
            direction == ThresholdDirection.Falling ? "Low limit" : "High limit",
            registerText,
            sourceText,
            status,
            isActive || isOverLimit,
            isNearLimit);
    }

    /// <summary>
    /// Yields slider markers for one alert definition. Definitions without a condition check,
    /// parameters or a point binding yield nothing. AlertType is either ConditionAlarm or
    /// ConditionFault, so each definition gives at most one marker, and none if its limit value is
    /// null or the point has no slider range.
    /// </summary>
    private IEnumerable<EngineeringLimitMarker> BuildEngineeringLimitMarkers(AlertDefinition definition)
    {
        if (definition.ConditionCheck == null || definition.Parameters == null ||
            !LimitSummaryPointBindings.TryGetValue(definition.AlertId, out var binding))
        {
            yield break;
        }

        if (definition.AlertType == AlertType.ConditionAlarm && definition.Parameters.AlarmLimit is double alarmLimit &&
            TryCreateEngineeringLimitMarker(definition, binding, true, alarmLimit, out var alarmMarker))
        {
            yield return alarmMarker;
        }

        if (definition.AlertType == AlertType.ConditionFault && definition.Parameters.FaultLimit is double faultLimit &&
            TryCreateEngineeringLimitMarker(definition, binding, false, faultLimit, out var faultMarker))
        {
            yield return faultMarker;
        }
    }

    /// <summary>
    /// Display-only markers exist only for ActualPower: one per power reference line whose slider
    /// range can be built.
    /// </summary>
    private IEnumerable<EngineeringLimitMarker> BuildDisplayOnlyEngineeringLimitMarkers()
    {
        foreach (var (limitDefinition, isSavedReference) in GetActualPowerReferenceLimits())
        {
            if (TryCreateDisplayOnlyEngineeringLimitMarker("ActualPower", limitDefinition, isSavedReference, out var marker))
            {
                yield return marker;
            }
        }
    }

    /// <summary>
    /// The default ActualPowerKW reference lines for this compressor type. A line the behaviour
    /// table saved a value for (key "ActualPowerKW|type|index") takes that value and counts as
    /// saved.
    /// </summary>
    private IEnumerable<(LimitLineDef Definition, bool IsSavedReference)> GetActualPowerReferenceLimits()
    {
        // Defaults are matched to saved overrides by their position in the registry list.
        // Reordering the registry therefore changes which saved value each line receives.
        var defaults = LimitLineRegistry.GetLimits("ActualPowerKW", CompressorType);
        for (int index = 0; index < defaults.Count; index++)
        {
            yield return _behaviorReferenceLimitOverrides.TryGetValue($"ActualPowerKW|{CompressorType}|{index}", out var saved)
                ? (defaults[index] with { Value = saved }, true)
                : (defaults[index], false);
        }
    }

    /// <summary>
    /// Makes a marker for a reference line that is drawn on the slider but is not a protection
    /// limit, so its active flag is always false. It returns false when the point has no slider or
    /// the range has no width.
    /// </summary>
    private bool TryCreateDisplayOnlyEngineeringLimitMarker(string pointKey, LimitLineDef definition, bool isSavedReference, [NotNullWhen(true)] out EngineeringLimitMarker? marker)
    {
        marker = null;
        if (!TryGetSliderRange(pointKey, out double sliderMin, out double sliderMax) || sliderMax <= sliderMin)
        {
            return false;
        }

        LimitSummaryValueKind valueKind = GetSystemPointRangeKind(pointKey);
        // Converts with ConvertLimitLineValueToDisplay, not the fault-manager conversion, because
        // limit-line values use their own unit basis.
        double displayValue = ConvertLimitLineValueToDisplay(valueKind, definition);
        // Position along the slider as a percentage, clamped to 0–100. Example: on a 0–100 slider,
        // a value of 80 sits at 80%, and a value of 120 is pinned to 100%.
        double percent = Math.Clamp((displayValue - sliderMin) / (sliderMax - sliderMin) * 100d, 0d, 100d);
        string severity = definition.Type == LimitLineType.Alarm ? "Warning" : "Fault";
        string directionText = definition.Direction == ThresholdDirection.Falling ? "Low limit" : "High limit";

        bool isNearLimit = false;
        if (TryGetCurrentSystemPointDisplayValue(pointKey, out double currentValue))
        {
            // Near is only set when the current reading is finite and sits on the safe side of the
            // line, within the near band. A crossed reference line is not flagged at all.
            double margin = definition.Direction == ThresholdDirection.Falling ? currentValue - displayValue : displayValue - currentValue;
            isNearLimit = margin >= 0d && margin <= GetNearLimitBand(valueKind);
        }

        marker = new EngineeringLimitMarker(
            pointKey,
            severity,
            displayValue,
            percent,
            FormatLimitSummaryValue(valueKind, displayValue),
            directionText,
            "Behavior reference",
            isSavedReference
                ? "Saved behavior-table reference; not an active protection limit"
                : "Default engineering reference; not an active protection limit",
            false,
            isNearLimit,
            definition.Direction);
        return true;
    }

    /// <summary>
    /// Slider marker for a real fault-manager limit. It carries the live active state of the alert,
    /// and its near flag is always false. The register and source texts follow the same rules as
    /// the summary rows.
    /// </summary>
    private bool TryCreateEngineeringLimitMarker(AlertDefinition definition, LimitSummaryPointBinding binding, bool isAlarmLimit, double faultManagerLimit, [NotNullWhen(true)] out EngineeringLimitMarker? marker)
    {
        marker = null;
        // A range whose maximum is not above its minimum would make the percentage divide by zero
        // or by a negative width, so no marker is made.
        if (!TryGetSliderRange(binding.PointKey, out double sliderMin, out double sliderMax) || sliderMax <= sliderMin)
        {
            return false;
        }

        double displayValue = ConvertLimitSummaryValueToDisplay(binding.ValueKind, faultManagerLimit);
        double percent = Math.Clamp((displayValue - sliderMin) / (sliderMax - sliderMin) * 100d, 0d, 100d);
        ThresholdDirection direction = definition.Parameters?.Direction ?? ThresholdDirection.Rising;
        bool isActive = _faultManager?.IsAlertActive(definition.AlertId) ?? false;
        int? limitRegister = isAlarmLimit ? definition.Parameters?.AlarmLimitRegister : definition.Parameters?.FaultLimitRegister;
        string registerText = limitRegister.HasValue
            ? "Reg. " + limitRegister.Value.ToString(CultureInfo.InvariantCulture)
            : "Runtime default";

        marker = new EngineeringLimitMarker(
            binding.PointKey,
            isAlarmLimit ? "Warning" : "Fault",
            displayValue,
            percent,
            FormatLimitSummaryValue(binding.ValueKind, displayValue),
            direction == ThresholdDirection.Falling ? "Low limit" : "High limit",
            registerText,
            limitRegister.HasValue ? GetLimitSourceText(definition.AlertId, isAlarmLimit) : "Runtime default",
            isActive,
            false,
            direction);
        return true;
    }

    /// <summary>
    /// Only these nine point keys have sliders. Any other key, such as ActualCurrent, returns false
    /// with a 0–0 range, so no slider marker is built for it.
    /// </summary>
    private bool TryGetSliderRange(string pointKey, out double sliderMin, out double sliderMax)
    {
        switch (pointKey)
        {
            case "SuctionPressure":
            case "DischargePressure":
            case "CavityTemperature":
            case "DischargeTemperature":
            case "InverterTemperature":
            case "MotorTemperature":
            case "SuctionSuperheat":
            case "DischargeSuperheat":
            case "ActualPower":
                SystemPointRange range = GetSystemPointDisplayRange(pointKey);
                sliderMin = range.Minimum;
                sliderMax = range.Maximum;
                return true;
            default:
                sliderMin = 0d;
                sliderMax = 0d;
                return false;
        }
    }

    /// <summary>
    /// Collects every display value the slider must show and builds the range around them. Example:
    /// imperial suction pressure with values 50 and 55 has a span of 5, below the minimum of 20. It
    /// is recentred on 52.5 to give 42.5–62.5, then padded by max(20×0.15, 20×0.25) = 5 to give
    /// 37.5–67.5.
    /// </summary>
    private SystemPointRange GetSystemPointDisplayRange(string pointKey)
    {
        var values = new List<double>();
        if (_trainedSystemPointRanges.TryGetValue(pointKey, out var trainedRange))
        {
            // Trained values are raw table values and are converted to display units here. NaN or
            // infinite bounds are dropped.
            AddDisplayRangeValue(values, pointKey, trainedRange.Minimum);
            AddDisplayRangeValue(values, pointKey, trainedRange.Maximum);
        }

        if (TryGetCurrentSystemPointDisplayValue(pointKey, out double currentValue))
        {
            // The current reading goes in as returned, without the raw-to-display conversion
            // applied to the trained values.
            values.Add(currentValue);
        }

        values.AddRange(GetSystemPointLimitDisplayValues(pointKey));

        // Without any trained, current or limit value, the fixed legacy ranges are used.
        if (values.Count == 0)
        {
            return GetLegacySystemPointDisplayRange(pointKey);
        }

        double minimum = values.Min();
        double maximum = values.Max();
        double minimumSpan = GetSystemPointMinimumDisplaySpan(pointKey);
        double span = maximum - minimum;
        if (span < minimumSpan)
        {
            double center = (minimum + maximum) / 2d;
            minimum = center - minimumSpan / 2d;
            maximum = center + minimumSpan / 2d;
            span = minimumSpan;
        }

        // Padding is 15% of the span, but never less than a quarter of the minimum span. This
        // keeps limit markers and the current value off the slider ends.
        double padding = Math.Max(span * 0.15, minimumSpan * 0.25);
        minimum -= padding;
        maximum += padding;

        if (IsNonNegativeSystemPoint(pointKey))
        {
            // Pressure, superheat and power sliders never start below zero, even when padding
            // would reach past it.
            minimum = Math.Max(0d, minimum);
        }

        // After clamping to zero, a range lying wholly below zero would have maximum ≤ minimum. It
        // is then given the minimum span upward from zero.
        if (maximum <= minimum)
        {
            maximum = minimum + minimumSpan;
        }

        return new SystemPointRange(minimum, maximum);
    }

    /// <summary>
    /// Skips NaN and infinite values so a bad trained bound cannot poison Min/Max.
    /// </summary>
    private void AddDisplayRangeValue(List<double> values, string pointKey, double rawValue)
    {
        if (!double.IsFinite(rawValue))
        {
            return;
        }

        values.Add(ConvertSystemPointRawValueToDisplay(pointKey, rawValue));
    }

    /// <summary>
    /// Yields the display-only reference values first, then each alarm or fault limit bound to this
    /// point. Without a fault manager, only the reference values are yielded.
    /// </summary>
    private IEnumerable<double> GetSystemPointLimitDisplayValues(string pointKey)
    {
        foreach (double value in GetDisplayOnlySystemPointLimitDisplayValues(pointKey))
        {
            yield return value;
        }

        if (_faultManager == null)
        {
            yield break;
        }

        foreach (AlertDefinition definition in _faultManager.GetAllFaultDefinitions())
        {
            if (definition.Parameters == null ||
                !LimitSummaryPointBindings.TryGetValue(definition.AlertId, out var binding) ||
                !string.Equals(binding.PointKey, pointKey, StringComparison.Ordinal))
            {
                continue;
            }

            if (definition.AlertType == AlertType.ConditionAlarm && definition.Parameters.AlarmLimit is double alarmLimit)
            {
                yield return ConvertLimitSummaryValueToDisplay(binding.ValueKind, alarmLimit);
            }

            if (definition.AlertType == AlertType.ConditionFault && definition.Parameters.FaultLimit is double faultLimit)
            {
                yield return ConvertLimitSummaryValueToDisplay(binding.ValueKind, faultLimit);
            }
        }
    }

    /// <summary>
    /// Only ActualPower has reference lines; every other key yields nothing.
    /// </summary>
    private IEnumerable<double> GetDisplayOnlySystemPointLimitDisplayValues(string pointKey)
    {
        if (!string.Equals(pointKey, "ActualPower", StringComparison.Ordinal))
        {
            yield break;
        }

        foreach (var (limitDefinition, _) in GetActualPowerReferenceLimits())
        {
            yield return ConvertLimitLineValueToDisplay(GetSystemPointRangeKind(pointKey), limitDefinition);
        }
    }

    /// <summary>
    /// Unknown keys map to NaN, and any non-finite reading returns false, so callers skip the
    /// current value rather than plot it.
    /// </summary>
    private bool TryGetCurrentSystemPointDisplayValue(string pointKey, out double value)
    {
        value = pointKey switch
        {
            "SuctionPressure" => SuctionPressureDisplay,
            "DischargePressure" => DischargePressureDisplay,
            "DischargeTemperature" => DischargeTemperatureDisplay,
            "InverterTemperature" => InverterTemperatureDisplay,
            "CavityTemperature" => CavityTemperatureDisplay,
            "MotorTemperature" => GetDisplayedMotorTemperatureForRange(),
            "SuctionSuperheat" => SuctionSuperheatDisplay,
            "DischargeSuperheat" => DischargeSuperheatDisplay,
            "ActualPower" => ActualPower,
            _ => double.NaN
        };
        return double.IsFinite(value);
    }

    /// <summary>
    /// Limit-line values are read as psig and Fahrenheit, converted only in metric mode. Superheat
    /// is read as a kelvin-sized difference and multiplied by 1.8 only in imperial mode. This
    /// differs from the temperature handling in ConvertSystemPointRawValueToDisplay, which treats
    /// values as Celsius.
    /// </summary>
    private double ConvertLimitLineValueToDisplay(LimitSummaryValueKind valueKind, LimitLineDef definition)
    {
        return valueKind switch
        {
            LimitSummaryValueKind.PressurePsig => IsMetricUnit ? definition.Value * PSI_TO_KPAG : definition.Value,
            LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? FahrenheitToCelsius(definition.Value) : definition.Value,
            LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? definition.Value : definition.Value * 1.8,
            _ => definition.Value
        };
    }

    /// <summary>
    /// Motor temperature is the hotter of the two windings. If neither is above zero, the inverter
    /// temperature stands in. Example: windings 0 and 0 with an inverter reading of 45 give 45 in
    /// metric and CelsiusToFahrenheit(45) in imperial.
    /// </summary>
    private double GetDisplayedMotorTemperatureForRange()
    {
        double temperature = Math.Max(WindingTemperature1, WindingTemperature2);
        if (temperature <= 0d)
        {
            temperature = InverterTemperature;
        }

        return IsMetricUnit ? temperature : CelsiusToFahrenheit(temperature);
    }

    /// <summary>
    /// Converts trained table values, treating temperatures as Celsius and pressures as psig, with
    /// the same superheat scaling as limit lines.
    /// </summary>
    private double ConvertSystemPointRawValueToDisplay(string pointKey, double rawValue)
    {
        return GetSystemPointRangeKind(pointKey) switch
        {
            LimitSummaryValueKind.PressurePsig => IsMetricUnit ? rawValue * PSI_TO_KPAG : rawValue,
            LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? rawValue : CelsiusToFahrenheit(rawValue),
            LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? rawValue : rawValue * 1.8,
            _ => rawValue
        };
    }

    /// <summary>
    /// Fixed fallback ranges used only when no value at all is available for the point. Superheat
    /// maxima depend on the unit system, and ActualPower and unknown keys get 0–100.
    /// </summary>
    private SystemPointRange GetLegacySystemPointDisplayRange(string pointKey)
    {
        return pointKey switch
        {
            "SuctionPressure" or "DischargePressure" => new SystemPointRange(0d, PressureSliderMaximum),
            "CavityTemperature" or "DischargeTemperature" or "InverterTemperature" or "MotorTemperature"
                => new SystemPointRange(TemperatureSliderMinimum, DischargeTempSliderMaximum),
            "SuctionSuperheat" => new SystemPointRange(0d, IsMetricUnit ? 50d : 90d),
            "DischargeSuperheat" => new SystemPointRange(0d, IsMetricUnit ? 100d : 180d),
            "ActualPower" => new SystemPointRange(0d, 100d),
            _ => new SystemPointRange(0d, 100d)
        };
    }

    /// <summary>
    /// Smallest span a slider may have in display units. Keys with no listed kind map to Ratio and
    /// fall to the default of 10.
    /// </summary>
    private double GetSystemPointMinimumDisplaySpan(string pointKey)
    {
        return GetSystemPointRangeKind(pointKey) switch
        {
            LimitSummaryValueKind.PressurePsig => IsMetricUnit ? 137.8952 : 20d,
            LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? 20d : 36d,
            LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? 10d : 18d,
            LimitSummaryValueKind.CurrentAmps => 10d,
            LimitSummaryValueKind.PowerKilowatts => 20d,
            _ => 10d
        };
    }

    /// <summary>
    /// Maps a point key to the value kind that selects its unit conversion, minimum span and
    /// training filter. Unlisted keys are treated as Ratio and are not converted.
    /// </summary>
    private static LimitSummaryValueKind GetSystemPointRangeKind(string pointKey)
    {
        return pointKey switch
        {
            "SuctionPressure" or "DischargePressure" => LimitSummaryValueKind.PressurePsig,
            "CavityTemperature" or "DischargeTemperature" or "InverterTemperature" or "MotorTemperature"
                => LimitSummaryValueKind.TemperatureCelsius,
            "SuctionSuperheat" or "DischargeSuperheat" => LimitSummaryValueKind.SuperheatKelvin,
            "ActualPower" => LimitSummaryValueKind.PowerKilowatts,
            _ => LimitSummaryValueKind.Ratio
        };
    }

    /// <summary>
    /// Points whose slider minimum is clamped to zero. Temperature points are left out, so their
    /// ranges may extend below zero.
    /// </summary>
    private static bool IsNonNegativeSystemPoint(string pointKey)
    {
        return pointKey is "SuctionPressure" or "DischargePressure" or "SuctionSuperheat" or "DischargeSuperheat" or "ActualPower";
    }

    /// <summary>
    /// Reloads the trained ranges and the saved reference-limit overrides from the behavior table.
    /// Both dictionaries are cleared first, so a blank or missing path leaves them empty. If
    /// reading or parsing throws, the error is written to the console, and whatever was already
    /// gathered stays in place.
    /// </summary>
    private void RebuildTrainedSystemPointRanges()
    {
        _trainedSystemPointRanges.Clear();
        _behaviorReferenceLimitOverrides.Clear();

        string tablePath = BehaviorTableResolution.TablePath;
        if (string.IsNullOrWhiteSpace(tablePath) || !File.Exists(tablePath))
        {
            return;
        }

        try
        {
            // Property names are matched case-insensitively, so JSON keys need not match the C#
            // casing.
            var tableSet = JsonSerializer.Deserialize<StateSimulationTableSet>(
                File.ReadAllText(tablePath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (tableSet?.Tables == null)
            {
                return;
            }

            if (tableSet.LimitOverrides != null)
            {
                foreach (var (limitKey, limitValue) in tableSet.LimitOverrides)
                {
                    // Non-finite override values are dropped. A duplicate key keeps the value read
                    // last.
                    if (double.IsFinite(limitValue))
                    {
                        _behaviorReferenceLimitOverrides[limitKey] = limitValue;
                    }
                }
            }

            foreach (StateSimulationTable table in tableSet.Tables.Values)
            {
                foreach (StateDataPoint dataPoint in table.DataPoints)
                {
                    // Each point key can have several column aliases. Every matching column in
                    // every data point of every table widens the same trained range for that
                    // point.
                    foreach (KeyValuePair<string, string[]> alias in SystemPointTrainingAliases)
                    {
                        foreach (string columnName in alias.Value)
                        {
                            if (dataPoint.Values.TryGetValue(columnName, out double rawValue) &&
                                IsUsableSystemPointTrainingValue(alias.Key, rawValue))
                            {
                                AddTrainedSystemPointValue(alias.Key, rawValue);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Compressor {CompressorNumber}] Warning: Could not build system-card auto ranges from behavior table '{tablePath}': {ex.Message}");
        }
    }

    /// <summary>
    /// The first value for a point creates a zero-width range, and later values only widen it.
    /// Example: 40, then 55, then 38 gives 38–55.
    /// </summary>
    private void AddTrainedSystemPointValue(string pointKey, double rawValue)
    {
        if (_trainedSystemPointRanges.TryGetValue(pointKey, out var existing))
        {
            _trainedSystemPointRanges[pointKey] = new SystemPointRange(
                Math.Min(existing.Minimum, rawValue),
                Math.Max(existing.Maximum, rawValue));
            return;
        }

        _trainedSystemPointRanges[pointKey] = new SystemPointRange(rawValue, rawValue);
    }

    /// <summary>
    /// Filters out table values too large or too low to be real readings. Example: a pressure of
    /// -25 is rejected and -10 is kept, and power must be zero or more. Anything non-finite or
    /// beyond ±100000 is always rejected.
    /// </summary>
    private static bool IsUsableSystemPointTrainingValue(string pointKey, double rawValue)
    {
        if (!double.IsFinite(rawValue) || Math.Abs(rawValue) > 100000d)
        {
            return false;
        }

        return GetSystemPointRangeKind(pointKey) switch
        {
            LimitSummaryValueKind.PressurePsig => rawValue > -20d,
            LimitSummaryValueKind.TemperatureCelsius => rawValue > -100d,
            LimitSummaryValueKind.SuperheatKelvin => rawValue > -10d,
            LimitSummaryValueKind.PowerKilowatts => rawValue >= 0d,
            _ => true
        };
    }

    /// <summary>
    /// With no key, this recurses once for each of the nine slider points. The MotorTemperature key
    /// notifies the WindingTemperature slider properties, and unknown keys raise nothing.
    /// </summary>
    private void RaiseSystemPointSliderRangePropertyChanges(string? pointKey = null)
    {
        if (pointKey == null)
        {
            RaiseSystemPointSliderRangePropertyChanges("SuctionPressure");
            RaiseSystemPointSliderRangePropertyChanges("DischargePressure");
            RaiseSystemPointSliderRangePropertyChanges("DischargeTemperature");
            RaiseSystemPointSliderRangePropertyChanges("InverterTemperature");
            RaiseSystemPointSliderRangePropertyChanges("CavityTemperature");
            RaiseSystemPointSliderRangePropertyChanges("MotorTemperature");
            RaiseSystemPointSliderRangePropertyChanges("SuctionSuperheat");
            RaiseSystemPointSliderRangePropertyChanges("DischargeSuperheat");
            RaiseSystemPointSliderRangePropertyChanges("ActualPower");
            return;
        }

        switch (pointKey)
        {
            case "SuctionPressure":
                OnPropertyChanged("SuctionPressureSliderMinimum");
                OnPropertyChanged("SuctionPressureSliderMaximum");
                break;
            case "DischargePressure":
                OnPropertyChanged("DischargePressureSliderMinimum");
                OnPropertyChanged("DischargePressureSliderMaximum");
                break;
            case "DischargeTemperature":
                OnPropertyChanged("DischargeTemperatureSliderMinimum");
                OnPropertyChanged("DischargeTemperatureSliderMaximum");
                break;
            case "InverterTemperature":
                OnPropertyChanged("InverterTemperatureSliderMinimum");
                OnPropertyChanged("InverterTemperatureSliderMaximum");
                break;
            case "CavityTemperature":
                OnPropertyChanged("CavityTemperatureSliderMinimum");
                OnPropertyChanged("CavityTemperatureSliderMaximum");
                break;
            case "MotorTemperature":
                OnPropertyChanged("WindingTemperatureSliderMinimum");
                OnPropertyChanged("WindingTemperatureSliderMaximum");
                break;
            case "SuctionSuperheat":
                OnPropertyChanged("SuctionSuperheatSliderMinimum");
                OnPropertyChanged("SuctionSuperheatSliderMaximum");
                break;
            case "DischargeSuperheat":
                OnPropertyChanged("DischargeSuperheatSliderMinimum");
                OnPropertyChanged("DischargeSuperheatSliderMaximum");
                break;
            case "ActualPower":
                OnPropertyChanged("ActualPowerSliderMinimum");
                OnPropertyChanged("ActualPowerSliderMaximum");
                break;
        }
    }

    /// <summary>
    /// Splits one combined marker list into the per-point collections the sliders bind to.
    /// MotorTemperature markers go to WindingTemperatureLimitMarkers.
    /// </summary>
    private void UpdateEngineeringLimitMarkerCollections(IReadOnlyCollection<EngineeringLimitMarker> markers)
    {
        SetLimitMarkers(SuctionPressureLimitMarkers, markers, "SuctionPressure");
        SetLimitMarkers(DischargePressureLimitMarkers, markers, "DischargePressure");
        SetLimitMarkers(DischargeTemperatureLimitMarkers, markers, "DischargeTemperature");
        SetLimitMarkers(SuctionSuperheatLimitMarkers, markers, "SuctionSuperheat");
        SetLimitMarkers(DischargeSuperheatLimitMarkers, markers, "DischargeSuperheat");
        SetLimitMarkers(InverterTemperatureLimitMarkers, markers, "InverterTemperature");
        SetLimitMarkers(CavityTemperatureLimitMarkers, markers, "CavityTemperature");
        SetLimitMarkers(WindingTemperatureLimitMarkers, markers, "MotorTemperature");
        SetLimitMarkers(ActualPowerLimitMarkers, markers, "ActualPower");
    }

    /// <summary>
    /// Clears and refills the collection rather than replacing it, so existing bindings see the
    /// change. After this, the collection holds exactly the markers whose key matches ordinally.
    /// </summary>
    private static void SetLimitMarkers(ObservableCollection<EngineeringLimitMarker> target, IEnumerable<EngineeringLimitMarker> allMarkers, string pointKey)
    {
        target.Clear();
        foreach (EngineeringLimitMarker marker in allMarkers.Where(marker => string.Equals(marker.PointKey, pointKey, StringComparison.Ordinal)))
        {
            target.Add(marker);
        }
    }

    /// <summary>
    /// Returns fault-manager limits for one trend channel, with warnings before faults and each
    /// group sorted by ascending value. Example: "WT1" and "WT2" both return the MotorTemperature
    /// limits. An unknown suffix or a missing fault manager returns an empty array. ActualPower
    /// reference lines are not included.
    /// </summary>
    public IReadOnlyList<TrendLimitMarker> GetTrendLimitMarkers(string channelSuffix)
    {
        if (_faultManager == null)
        {
            return Array.Empty<TrendLimitMarker>();
        }

        string[] pointKeys = GetTrendLimitPointKeys(channelSuffix);
        if (pointKeys.Length == 0)
        {
            return Array.Empty<TrendLimitMarker>();
        }

        HashSet<string> pointKeySet = pointKeys.ToHashSet(StringComparer.Ordinal);
        return _faultManager.GetAllFaultDefinitions()
            .SelectMany(definition => BuildTrendLimitMarkers(definition, pointKeySet))
            .OrderBy(marker => marker.Severity == "Warning" ? 0 : 1)
            .ThenBy(marker => marker.Value)
            .ToArray();
    }

    /// <summary>
    /// Uses the same filters as BuildEngineeringLimitMarkers, but needs no slider range. A
    /// definition bound to ActualCurrent can therefore still produce trend markers.
    /// </summary>
    private IEnumerable<TrendLimitMarker> BuildTrendLimitMarkers(AlertDefinition definition, ISet<string> pointKeys)
    {
        if (definition.ConditionCheck == null || definition.Parameters == null ||
            !LimitSummaryPointBindings.TryGetValue(definition.AlertId, out var binding) ||
            !pointKeys.Contains(binding.PointKey))
        {
            yield break;
        }

        if (definition.AlertType == AlertType.ConditionAlarm && definition.Parameters.AlarmLimit is double alarmLimit)
        {
            yield return CreateTrendLimitMarker(definition, binding, true, alarmLimit);
        }

        if (definition.AlertType == AlertType.ConditionFault && definition.Parameters.FaultLimit is double faultLimit)
        {
            yield return CreateTrendLimitMarker(definition, binding, false, faultLimit);
        }
    }

    /// <summary>
    /// The label is the severity followed by the formatted limit. The near flag is always false,
    /// and the active flag comes from the fault manager at call time.
    /// </summary>
    private TrendLimitMarker CreateTrendLimitMarker(AlertDefinition definition, LimitSummaryPointBinding binding, bool isAlarmLimit, double faultManagerLimit)
    {
        double displayValue = ConvertLimitSummaryValueToDisplay(binding.ValueKind, faultManagerLimit);
        ThresholdDirection direction = definition.Parameters?.Direction ?? ThresholdDirection.Rising;
        string severity = isAlarmLimit ? "Warning" : "Fault";
        string directionText = direction == ThresholdDirection.Falling ? "Low limit" : "High limit";
        bool isActive = _faultManager?.IsAlertActive(definition.AlertId) ?? false;
        return new TrendLimitMarker(
            severity,
            displayValue,
            severity + " " + FormatLimitSummaryValue(binding.ValueKind, displayValue),
            directionText,
            isActive,
            false,
            direction);
    }

    /// <summary>
    /// Maps a trend channel suffix to the point keys whose limits it shows. The lookup is exact and
    /// case-sensitive.
    /// </summary>
    private static string[] GetTrendLimitPointKeys(string channelSuffix)
    {
        return channelSuffix switch
        {
            "Current" => new[] { "ActualCurrent" },
            "DP" => new[] { "DischargePressure" },
            "SP" => new[] { "SuctionPressure" },
            "DT" => new[] { "DischargeTemperature" },
            "SSH" => new[] { "SuctionSuperheat" },
            "DSH" => new[] { "DischargeSuperheat" },
            "InvT" => new[] { "InverterTemperature" },
            "CavT" => new[] { "CavityTemperature" },
            "WT1" or "WT2" => new[] { "MotorTemperature" },
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Fault-manager limits are treated as Celsius for temperatures, psig for pressures and
    /// kelvin-sized differences for superheat. They are converted to Fahrenheit, kPa gauge or ×1.8
    /// as the unit mode needs, and power is shown unchanged.
    /// </summary>
    private double ConvertLimitSummaryValueToDisplay(LimitSummaryValueKind valueKind, double value)
    {
        return valueKind switch
        {
            LimitSummaryValueKind.TemperatureCelsius => IsMetricUnit ? value : CelsiusToFahrenheit(value),
            LimitSummaryValueKind.PressurePsig => IsMetricUnit ? value * PSI_TO_KPAG : value,
            LimitSummaryValueKind.SuperheatKelvin => IsMetricUnit ? value : value * 1.8,
            LimitSummaryValueKind.PowerKilowatts => value,
            _ => value
        };
    }
}
