using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Service stanu pracy kompresora - wybiera aktywny reżim RUNNING (jeśli włączone).
/// </summary>
public sealed class StateBasedRunningRegimeService
{
    /// <summary>
    /// Wybiera reżim RUNNING jako "effective table" na podstawie loadIndex lub wagi.
    /// </summary>
    public StateBasedRunningRegimeSelectionResult SelectEffectiveTable(StateBasedRunningRegimeSelectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var baseTable = context.BaseTable;
        
        // Jeśli to nie RUNNING lub reżimy wyłączone lub tabela nie ma regimes, zwróć base table
        if (baseTable == null || context.State != CompressorState.RUNNING || 
            !context.EnableRunningRegimes || baseTable.Regimes == null || baseTable.Regimes.Count == 0)
        {
            return new StateBasedRunningRegimeSelectionResult
            {
                EffectiveTable = baseTable,
                CurrentRunningRegimeIndex = null,
                CurrentRunningRegimeName = null,
                CurrentRunningRegimeSelectedAt = context.CurrentRunningRegimeSelectedAt,
                RegimeChanged = false
            };
        }

        var now = context.Timestamp;
        
        // Pobierz loadIndex z ostatnich wartości
        var currentLoadIndex = TryGetLoadIndexFromLastOutput(context.LastOutputValues) ?? context.Demand;
        
        // Sprawdź czy jest potrzeba zmiany reżimu na podstawie loadIndex
        var regimeByLoadIndex = FindRegimeIndexByLoadIndex(baseTable.Regimes, currentLoadIndex);

        // Jeśli nie ma aktualnego reżimu, wybierz losowy lub na podstawie loadIndex
        int? newRegimeIndex;
        if (!context.CurrentRunningRegimeIndex.HasValue)
        {
            newRegimeIndex = regimeByLoadIndex ?? ChooseWeightedRandomRegimeIndex(baseTable.Regimes, null, context.Random);
        }
        else
        {
            // Jest aktualny reżim - sprawdź minimum hold time
            var timeSinceLastChange = (now - context.CurrentRunningRegimeSelectedAt).TotalSeconds;
            
            // While the hold time has not elapsed the current regime is kept even if the load
            // index points elsewhere.
            if (timeSinceLastChange < context.RunningRegimeMinHoldSeconds)
            {
                // Za wcześnie na zmianę - zostaw stary reżim
                newRegimeIndex = context.CurrentRunningRegimeIndex.Value;
            }
            else
            {
                // Minimum hold time przekroczony - wybierz nowy reżim
                // Najpierw spróbuj na podstawie loadIndex
                newRegimeIndex = regimeByLoadIndex ?? ChooseWeightedRandomRegimeIndex(baseTable.Regimes, context.CurrentRunningRegimeIndex, context.Random);
            }
        }

        // Guards both a null result and an index outside Regimes; in that case the caller keeps
        // its previous regime index, name and timestamp, but the base table is what gets used.
        if (!newRegimeIndex.HasValue || newRegimeIndex.Value < 0 || newRegimeIndex.Value >= baseTable.Regimes.Count)
        {
            // Nie ma prawidłowego reżimu - użyj base table
            return new StateBasedRunningRegimeSelectionResult
            {
                EffectiveTable = baseTable,
                CurrentRunningRegimeIndex = context.CurrentRunningRegimeIndex,
                CurrentRunningRegimeName = context.CurrentRunningRegimeName,
                CurrentRunningRegimeSelectedAt = context.CurrentRunningRegimeSelectedAt,
                RegimeChanged = false
            };
        }

        var regimeChanged = context.CurrentRunningRegimeIndex != newRegimeIndex.Value;
        // The hold timer restarts only on an actual change, so reselecting the same regime does
        // not extend the hold.
        var newSelectedAt = regimeChanged ? now : context.CurrentRunningRegimeSelectedAt;
        var newRegimeName = baseTable.Regimes[newRegimeIndex.Value].Name;

        // Sprawdź cache
        if (!context.CachedRegimeTables.TryGetValue(newRegimeIndex.Value, out var regimeTable))
        {
            // Zbuduj tabelę reżimu
            var regime = baseTable.Regimes[newRegimeIndex.Value];
            var regimeDataPoints = new List<StateDataPoint>();
            
            foreach (var idx in regime.PointIndexes)
            {
                // Out-of-range point indexes are skipped silently rather than failing the build.
                if (idx >= 0 && idx < baseTable.DataPoints.Count)
                {
                    regimeDataPoints.Add(baseTable.DataPoints[idx]);
                }
            }

            regimeTable = new StateSimulationTable
            {
                State = CompressorState.RUNNING,
                LookupMode = baseTable.LookupMode,
                DataPoints = regimeDataPoints,
                Metadata = new StateTableMetadata
                {
                    Description = $"RUNNING {regime.Name}",
                    DataPointCount = regimeDataPoints.Count
                },
                Regimes = null // Tabela reżimu nie ma zagnieżdżonych reżimów
            };

            context.CachedRegimeTables[newRegimeIndex.Value] = regimeTable;
        }

        return new StateBasedRunningRegimeSelectionResult
        {
            EffectiveTable = regimeTable.DataPoints.Count > 0 ? regimeTable : baseTable,
            CurrentRunningRegimeIndex = newRegimeIndex.Value,
            CurrentRunningRegimeName = newRegimeName,
            CurrentRunningRegimeSelectedAt = newSelectedAt,
            RegimeChanged = regimeChanged
        };
    }

    /// <summary>
    /// Próbuje obliczyć loadIndex z ostatnich wartości (DischargeTemperature - SuctionTemperature).
    /// </summary>
    private static double? TryGetLoadIndexFromLastOutput(IReadOnlyDictionary<string, double> lastOutputValues)
    {
        if (lastOutputValues.TryGetValue("DischargeTemperature", out var dischargeTemp) &&
            lastOutputValues.TryGetValue("SuctionTemperature", out var suctionTemp))
        {
            return dischargeTemp - suctionTemp;
        }
        return null;
    }

    /// <summary>
    /// Znajduje indeks reżimu na podstawie loadIndex.
    /// </summary>
    private static int? FindRegimeIndexByLoadIndex(IReadOnlyList<RunningRegime> regimes, double loadIndex)
    {
        for (int i = 0; i < regimes.Count; i++)
        {
            var regime = regimes[i];
            
            // A regime without both bounds can never be matched by load index; it can only be
            // picked by the weighted draw.
            if (!regime.LoadIndexMin.HasValue || !regime.LoadIndexMax.HasValue)
                continue;

            var minThreshold = regime.LoadIndexMin.Value;
            var maxThreshold = regime.LoadIndexMax.Value;
            // Pokryj przedział prawostronnie, z wyjątkiem ostatniego reżimu, który domyka zakres.
            var isLastRegime = i == regimes.Count - 1;
            // Ranges are half-open [min, max) so a value on a shared boundary picks the higher
            // regime; only the last regime also accepts max itself. The first match wins when
            // ranges overlap.
            if (loadIndex >= minThreshold && (loadIndex < maxThreshold || (isLastRegime && loadIndex <= maxThreshold)))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Wybiera losowy indeks reżimu na podstawie wag.
    /// </summary>
    private static int? ChooseWeightedRandomRegimeIndex(
        IReadOnlyList<RunningRegime> regimes, 
        int? excludeIndex, 
        Random random)
    {
        var weights = new List<double>();
        var availableIndexes = new List<int>();
        
        for (int i = 0; i < regimes.Count; i++)
        {
            // Jeśli excludeIndex nie jest ustawione / mamy tylko 1 reżim / to jest inny indeks
            // – uwzględniamy reżim w losowaniu.
            if (!excludeIndex.HasValue || regimes.Count <= 1 || i != excludeIndex.Value)
            {
                var weight = regimes[i].Weight;
                if (weight > 0)
                {
                    availableIndexes.Add(i);
                    weights.Add(weight);
                }
            }
        }

        // Jeśli nie ma dostępnych indeksów, użyj wszystkich
        if (availableIndexes.Count == 0)
        {
            for (int i = 0; i < regimes.Count; i++)
            {
                availableIndexes.Add(i);
                weights.Add(1.0);
            }
        }

        var totalWeight = weights.Sum();
        if (totalWeight <= 0 || availableIndexes.Count == 0)
            return null;

        // Scales a value in [0,1) onto the total weight, e.g. weights 1, 3 give a total of 4, so
        // draw 0.5 lands on the first entry and 2.0 on the second.
        var random01 = random.NextDouble() * totalWeight;
        var accum = 0.0;
        
        for (int i = 0; i < availableIndexes.Count; i++)
        {
            accum += weights[i];
            if (random01 <= accum)
            {
                return availableIndexes[i];
            }
        }

        // Fallback - zwróć ostatni
        return availableIndexes[^1];
    }
}
