/*
 * Builds a multi-page PDF evidence report for a plant test run and writes it to disk. Each page
 * builder draws into its own StringBuilder using the small set of drawing helpers, which append
 * raw PDF content-stream operators in 612 by 792 point page space with the origin at the bottom
 * left. Save assembles the pages, adds the building page only when the building environment is
 * enabled, and adds one page per six injection results. It appends footers only once the page
 * count is known, then hands the strings to BuildPdfDocument, which wraps them in catalog, page
 * and font objects with a byte-offset cross-reference table. All drawn text passes through
 * SanitizeText, so the output stays pure ASCII and character counts equal byte counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Writes a concise vector PDF evidence report without another document-generation dependency.
/// </summary>
internal static class PlantTestPdfWriter
{
    /// <summary>
    /// Page size in PDF points, which is US Letter at 72 points per inch; the footer and section
    /// rules span from Margin to PageWidth minus Margin.
    /// </summary>
    private const double PageWidth = 612;
    private const double PageHeight = 792;
    private const double Margin = 46;

    /// <summary>
    /// Series colours are picked by index; the level page cycles through them with a modulo, so a
    /// ninth series reuses the first colour.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#E67E22", "#00A8B5", "#7E57C2", "#43A047", "#F9A825",
        "#1565C0", "#C62828", "#00897B"
    };

    /// <summary>
    /// One plotted line: its legend name, points already filtered to finite values by Series or by
    /// the caller, and a hex colour that ParseColor understands.
    /// </summary>
    private sealed record PdfSeries(string Name, IReadOnlyList<PlantTestReportPoint> Points, string Color);

    /// <summary>
    /// Draws the building temperature chart and the thermal power chart over the full run, then
    /// prints the final stored-energy change and the outcomes of both building-related criterion
    /// kinds.
    /// </summary>
    private static string BuildBuildingPage(
        PlantTestPlan plan,
        PlantTestRunResult result,
        PlantTestReportEvidence evidence)
    {
        var environment = plan.BuildingEnvironment;
        var content = NewPageTitle("Building environment and chiller contribution", "Building demand, machine cooling and other-chiller cooling have independent capacity bases.");

        KeyValue(content, "Building / machine design", $"{environment.DesignLoadKw:0.#} / {plan.Design.FullLoadCapacityKw:0.#} kW", 690);
        KeyValue(content, "Water storage / building flow", $"{environment.WaterVolumeM3:0.###} m3 / {environment.FlowKgPerSecond:0.###} kg/s", 672);

        var samples = evidence.Samples;
        // The setpoint series uses the plan's fixed supply setpoint for every sample, so it plots
        // as a flat line across the run.
        DrawChart(content, 58, 430, 500, 192, new[]
        {
            Series("Building supply", samples, sample => sample.BuildingSupplyCelsius, Palette[1]),
            Series("Building return", samples, sample => sample.BuildingReturnCelsius, Palette[0]),
            Series("Building setpoint", samples, _ => environment.SupplySetpointCelsius, Palette[2])
        }, 0, result.DurationSeconds, null, null, "Temperature (C)", "Elapsed test time", plan.Phases);
        DrawChart(content, 58, 179, 500, 169, new[]
        {
            Series("Building demand", samples, sample => sample.LoadKw, Palette[0]),
            Series("Tested machine", samples, sample => sample.MachineCoolingKw, Palette[1]),
            Series("Other chillers", samples, sample => sample.OtherChillersCoolingKw, Palette[3]),
            Series("Net heat (+ warms)", samples, sample => sample.NetHeatKw, Palette[6])
        }, 0, result.DurationSeconds, null, null, "Thermal power (kW)", "Elapsed test time", plan.Phases);
        // Only the last sample is reported because the stored-energy change and residual are read
        // as run totals; with no samples the line is left out.
        var latest = samples.LastOrDefault();
        if (latest is not null)
        {
            // Converts kJ to kWh by dividing by 3600, so 7200 kJ prints as 2 kWh.
            KeyValue(content, "Stored-energy change", $"{latest.StoredEnergyChangeKj / 3600.0:0.###} kWh; balance residual {latest.EnergyBalanceResidualKj:0.######} kJ", 127);
        }

        var machineCriteria = result.Criteria.Where(criterion => criterion.Kind == PlantTestCriterionKind.MachineCoolingWithinBand).ToList();
        var buildingCriteria = result.Criteria.Where(criterion => criterion.Kind == PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand).ToList();
        // Outcomes are joined in criterion order, such as "Pass, Fail"; when no criterion of that
        // kind exists the text reads "Not configured" rather than being left empty.
        KeyValue(content, "Machine contribution criteria", machineCriteria.Count == 0 ? "Not configured" : string.Join(", ", machineCriteria.Select(criterion => criterion.Outcome)), 107);
        KeyValue(content, "Building temperature criteria", buildingCriteria.Count == 0 ? "Not configured" : string.Join(", ", buildingCriteria.Select(criterion => criterion.Outcome)), 89);

        return content.ToString();
    }

    /// <summary>
    /// Writes the whole report in one call and overwrites any file at outputPath; nothing is
    /// written until every page string has been built.
    /// </summary>
    public static void Save(
        string outputPath,
        PlantTestPlan plan,
        PlantTestRunResult result,
        PlantTestReportEvidence evidence)
    {
        // The order of this list becomes the page order; the acceptance page comes last among the
        // fixed pages.
        var pages = new List<string>
        {
            BuildSummaryPage(plan, result, evidence),
            BuildThermalPage(plan, result, evidence),
            BuildLevelPage(plan, result, evidence),
            BuildPowerPage(plan, result, evidence),
            BuildAcceptancePage(plan, result)
        };

        if (plan.BuildingEnvironment.Enabled)
        {
            // Inserting at index 2 puts the building page right after the thermal page and pushes
            // the level, power and acceptance pages one place later.
            pages.Insert(2, BuildBuildingPage(plan, result, evidence));
        }

        // Each page holds up to six injection results; with no injection results no page is added.
        // Each row takes 30 + 18 + 48 = 96 points, so six rows starting at 684 end above the
        // closing note at 85.
        foreach (var injectionPage in result.InjectionResults.Chunk(6))
        {
            var content = NewPageTitle("Alarm / Fault Injection", "Event verdicts use injection evidence. Applied does not mean passed.");
            var rowY = 684d;
            foreach (var evidenceRow in injectionPage)
            {
                AddWrappedText(content, $"{evidenceRow.Target} - {evidenceRow.Kind}: {evidenceRow.Verdict}", 11, Margin, rowY, 80, 2, "#006E86", true);
                rowY -= 30;
                AddText(content, $"Defined {evidenceRow.Start:0.##}-{evidenceRow.End:0.##} s | {evidenceRow.State}", 9, Margin, rowY, "#37474F", false);
                rowY -= 18;
                AddWrappedText(content, evidenceRow.Evidence, 9, Margin, rowY, 100, 3, "#37474F", false);
                rowY -= 48;
            }
            // The closing note is placed at a fixed height on every injection page, whatever the
            // number of rows.
            AddWrappedText(content, "See injections/report.html, schedule.json and observations.jsonl for complete response checks, actual boundaries and raw-file hashes. Required unexercised events cannot pass.", 9, Margin, 85, 100, 3, "#607D8B", false);
            pages.Add(content.ToString());
        }
        // Footers are appended after all pages exist so that "Page n of N" uses the final count,
        // including the injection pages.
        for (var index = 0; index < pages.Count; index++)
        {
            pages[index] += Footer(index + 1, pages.Count, result.RunId);
        }

        // ASCII encoding is safe to use here because every text run was sanitized to printable
        // ASCII, and BuildPdfDocument measures its offsets with the same encoding.
        File.WriteAllBytes(outputPath, Encoding.ASCII.GetBytes(BuildPdfDocument(pages)));
    }

    /// <summary>
    /// The cover page has its own header instead of NewPageTitle. It draws the outcome badge, run
    /// identity, design figures, a monitoring summary and a fixed note on how to read the evidence.
    /// </summary>
    private static string BuildSummaryPage(PlantTestPlan plan, PlantTestRunResult result, PlantTestReportEvidence evidence)
    {
        var content = new StringBuilder();
        AddText(content, "QUAVODOR PLANT TEST", 9, Margin, 754, "#607D8B", true);
        AddText(content, "Evidence report", 25, Margin, 724, "#1D2530", true);
        AddWrappedText(content, plan.Name, 14, Margin, 700, 76, 2, "#37474F", true);
        // Only the Pass outcome gets the green badge; any other outcome is drawn in the red
        // styling.
        var passed = result.Outcome == PlantTestOutcome.Pass;
        FillRect(content, Margin, 640, 150, 34, passed ? "#E8F5E9" : "#FFEBEE");
        StrokeRect(content, Margin, 640, 150, 34, passed ? "#2E7D32" : "#C62828", 1);
        AddText(content, $"OVERALL: {result.Outcome.ToString().ToUpperInvariant()}", 12, 58, 652, passed ? "#2E7D32" : "#C62828", true);
        AddWrappedText(content, result.CompletionReason, 10, 216, 658, 57, 2, "#37474F", false);

        SectionTitle(content, "Run identity", 610);
        var y = 586d;
        KeyValue(content, "Run ID", result.RunId, y);
        y -= 18;
        KeyValue(content, "Started", $"{result.StartedUtc:yyyy-MM-dd HH:mm:ss} UTC", y);
        y -= 18;
        KeyValue(content, "Ended", $"{result.EndedUtc:yyyy-MM-dd HH:mm:ss} UTC", y);
        y -= 18;
        KeyValue(content, "Deterministic duration", FormatDuration(result.DurationSeconds), y);
        y -= 18;
        KeyValue(content, "Evidence samples", result.SampleCount.ToString("N0", CultureInfo.InvariantCulture), y);
        y -= 18;
        KeyValue(content, "Active integration", result.IntegrationPlanSignature, y);

        SectionTitle(content, "Design and evidence coverage", 460);
        // Evaporator design capacity comes from the thermal model using design flow, fluid heat
        // capacity and the design entering and leaving temperatures. It is shown next to the
        // declared capacity so that the two can be compared.
        var evaporatorCapacity = PlantThermalModel.CalculateCoolingCapacityKw(
            plan.Design.EvaporatorFlowKgPerSecond,
            plan.Fluid.HeatCapacityKjPerKgK,
            plan.Design.EvaporatorEnteringCelsius,
            plan.Design.EvaporatorLeavingCelsius);
        y = 436d;
        var condenserType = plan.CondenserType;
        KeyValue(content, "Condenser topology", condenserType.ToString(), y);
        y -= 18;
        KeyValue(content, "Declared capacity", $"{plan.Design.FullLoadCapacityKw:0.##} kW", y);
        y -= 18;
        KeyValue(content, "Evaporator design capacity", $"{evaporatorCapacity:0.##} kW", y);
        y -= 18;
        KeyValue(content, "Configured level trends", evidence.RefrigerantLevels.Count.ToString(CultureInfo.InvariantCulture), y);
        y -= 18;
        KeyValue(content, "Full-duration chart range", "0:00 to " + FormatDuration(result.DurationSeconds), y);

        SectionTitle(content, "Monitoring summary", 318);
        // Non-finite power readings are dropped before averaging. With none left, the average and
        // peak default to zero, but the text switches to "Not recorded", so those zeros are never
        // printed.
        var powerSamples = evidence.Samples.Select(item => item.MonitoredPowerKw).Where(double.IsFinite).ToArray();
        var peakPower = powerSamples.Length == 0 ? 0 : powerSamples.Max();
        var averagePower = powerSamples.Length == 0 ? 0 : powerSamples.Average();
        // IntegrateEnergy returns NaN when no pair of adjacent samples both have finite power,
        // which is what produces "Not recorded" below.
        var energy = IntegrateEnergy(evidence.Samples);
        y = 294d;
        KeyValue(content, "System power", powerSamples.Length == 0 ? "Not recorded" : $"average {averagePower:0.##} kW; peak {peakPower:0.##} kW", y);
        y -= 18;
        KeyValue(content, "Measured electrical energy", double.IsFinite(energy) ? $"{energy:0.###} kWh" : "Not recorded", y);
        y -= 18;
        KeyValue(content, "Aggregate power channels", evidence.AggregatePower.Count.ToString(CultureInfo.InvariantCulture), y);
        y -= 18;
        // Counts only criteria whose outcome is Pass, so criteria with any other outcome count as
        // not passed.
        KeyValue(content, "Acceptance criteria", $"{result.Criteria.Count(item => item.Outcome == PlantTestOutcome.Pass)}/{result.Criteria.Count} passed", y);

        FillRect(content, Margin, 142, 520, 82, "#F4F7FA");
        AddText(content, "Evidence interpretation", 11, 58, 202, "#263238", true);
        AddWrappedText(content, "Acceptance results are evaluated from the configured criteria. Refrigerant levels and system power are preserved as monitoring evidence and do not become pass/fail criteria unless explicitly configured in the plan.", 9, 58, 184, 94, 4, "#455A64", false);
        return content.ToString();
    }

    /// <summary>
    /// Plots the evaporator temperatures against the setpoint with an automatic y range, plus load
    /// and flow percentages on a fixed 0 to 100 axis. It ends with the phase schedule as wrapped
    /// text.
    /// </summary>
    private static string BuildThermalPage(PlantTestPlan plan, PlantTestRunResult result, PlantTestReportEvidence evidence)
    {
        var content = NewPageTitle("Full-duration thermal performance", "Every plotted sample spans the complete deterministic test, not the shortened live UI history.");
        var samples = evidence.Samples;
        var temperatureSeries = new List<PdfSeries>
        {
            Series("Evaporator entering", samples, item => item.EvaporatorEnteringCelsius, Palette[0]),
            Series("Evaporator leaving", samples, item => item.EvaporatorLeavingCelsius, Palette[1]),
            Series("Leaving setpoint", samples, item => item.LeavingSetpointCelsius, Palette[2])
        };
        DrawChart(content, 58, 408, 500, 252, temperatureSeries, 0, result.DurationSeconds, null, null, "Temperature (C)", "Elapsed test time", plan.Phases);

        var actuatorSeries = new List<PdfSeries>
        {
            Series("Applied load", samples, item => item.LoadPercent, Palette[2]),
            Series("Evaporator flow", samples, item => item.EvaporatorFlowPercent, Palette[3])
        };
        DrawChart(content, 58, 172, 500, 156, actuatorSeries, 0, result.DurationSeconds, 0, 100, "Percent", "Elapsed test time", plan.Phases);

        AddText(content, "Phase schedule", 11, Margin, 138, "#263238", true);
        // Lists every phase with its own duration rather than its start time; the dashed
        // boundaries in the charts come from the same durations added up.
        var phaseText = string.Join(" | ", plan.Phases.Select(item => item.Name + ": " + FormatDuration(item.DurationSeconds)));
        AddWrappedText(content, phaseText, 8, Margin, 121, 105, 4, "#455A64", false);
        return content.ToString();
    }

    /// <summary>
    /// Charts every configured refrigerant level on a fixed 0 to 100 percent axis and tabulates the
    /// minimum, average and maximum for each channel.
    /// </summary>
    private static string BuildLevelPage(PlantTestPlan plan, PlantTestRunResult result, PlantTestReportEvidence evidence)
    {
        var content = NewPageTitle("Configured refrigerant inventory", "Canonical condenser, evaporator, and flash-tank level signals are retained independently by stable System signal ID.");
        // The colour index wraps with a modulo, so any number of level channels gets a colour,
        // although the chart legend shows only the first six.
        var series = evidence.RefrigerantLevels.Select((item, index) => new PdfSeries(item.DisplayName, item.Points, Palette[index % Palette.Length])).ToList();
        DrawChart(content, 58, 358, 500, 302, series, 0, result.DurationSeconds, 0, 100, "Level (%)", "Elapsed test time", plan.Phases);

        AddText(content, "Recorded level channels", 11, Margin, 324, "#263238", true);
        var y = 302d;
        if (series.Count == 0)
        {
            AddText(content, "No valid configured refrigerant-level samples were recorded.", 9, Margin, y, "#C62828", false);
        }
        else
        {
            TableHeader(content, y, new[] { "Signal", "Minimum", "Average", "Maximum" }, new[] { 300.0, 70.0, 70.0, 70.0 });
            y -= 20;
            // At most nine rows fit between the header and the shaded note box at 78; further
            // channels are plotted but not tabulated.
            foreach (var item in evidence.RefrigerantLevels.Take(9))
            {
                // Statistics use only finite values, and a channel with none shows "-" in all
                // three columns.
                var values = item.Points.Select(point => point.Value).Where(double.IsFinite).ToArray();
                var cells = new[]
                {
                    item.DisplayName,
                    values.Length == 0 ? "-" : $"{values.Min():0.##}%",
                    values.Length == 0 ? "-" : $"{values.Average():0.##}%",
                    values.Length == 0 ? "-" : $"{values.Max():0.##}%"
                };
                TableRow(content, y, cells, new[] { 300.0, 70.0, 70.0, 70.0 });
                y -= 19;
            }
        }
        FillRect(content, Margin, 78, 520, 54, "#F4F7FA");
        AddWrappedText(content, "Level trends are monitoring evidence for external-controller stability. A level affects the overall acceptance result only when a matching enabled criterion is present in the Plant Test plan.", 8.5, 56, 112, 103, 3, "#455A64", false);
        return content.ToString();
    }

    /// <summary>
    /// Plots total monitored power with the y axis fixed at zero and padded at the top. It
    /// summarises average, peak and integrated energy and tabulates up to six aggregate power
    /// channels.
    /// </summary>
    private static string BuildPowerPage(PlantTestPlan plan, PlantTestRunResult result, PlantTestReportEvidence evidence)
    {
        var content = NewPageTitle("System power", "The total combines live compressor Actual Power with available configured aggregate electrical-power signals.");
        // Samples with non-finite power are removed here, so the series and the statistics below
        // cover the same points.
        var powerSeries = new PdfSeries(
            "Total system power",
            evidence.Samples.Where(item => double.IsFinite(item.MonitoredPowerKw))
                .Select(item => new PlantTestReportPoint(item.ElapsedSeconds, item.MonitoredPowerKw))
                .ToArray(),
            Palette[4]);
        // Passing 0 as the lower bound keeps the axis anchored at zero while DrawChart still pads
        // the upper bound automatically.
        DrawChart(content, 58, 398, 500, 262, new[] { powerSeries }, 0, result.DurationSeconds, 0, null, "Power (kW)", "Elapsed test time", plan.Phases);

        var values = powerSeries.Points.Select(item => item.Value).Where(double.IsFinite).ToArray();
        var energy = IntegrateEnergy(evidence.Samples);
        AddText(content, "Electrical monitoring summary", 11, Margin, 364, "#263238", true);
        var y = 342d;
        KeyValue(content, "Average measured power", values.Length == 0 ? "Not recorded" : $"{values.Average():0.##} kW", y);
        y -= 18;
        KeyValue(content, "Peak measured power", values.Length == 0 ? "Not recorded" : $"{values.Max():0.##} kW", y);
        y -= 18;
        KeyValue(content, "Integrated measured energy", double.IsFinite(energy) ? $"{energy:0.###} kWh" : "Not recorded", y);
        y -= 18;
        KeyValue(content, "Configured aggregate power channels", evidence.AggregatePower.Count.ToString(CultureInfo.InvariantCulture), y);

        AddText(content, "Aggregate channels retained in keyed evidence", 11, Margin, 250, "#263238", true);
        y = 228;
        if (evidence.AggregatePower.Count == 0)
        {
            AddWrappedText(content, "No separate aggregate electrical-power channel was available. Compressor Actual Power remains included in the total when its live point quality is Good.", 9, Margin, y, 100, 3, "#455A64", false);
        }
        else
        {
            TableHeader(content, y, new[] { "Aggregate", "Average", "Peak" }, new[] { 360.0, 80.0, 80.0 });
            y -= 20;
            foreach (var item in evidence.AggregatePower.Take(6))
            {
                var samples = item.Points.Select(point => point.Value).Where(double.IsFinite).ToArray();
                TableRow(content, y, new[] { item.DisplayName, samples.Length == 0 ? "-" : $"{samples.Average():0.##} kW", samples.Length == 0 ? "-" : $"{samples.Max():0.##} kW" }, new[] { 360.0, 80.0, 80.0 });
                y -= 19;
            }
        }
        FillRect(content, Margin, 78, 520, 54, "#FFF8E1");
        AddWrappedText(content, "Power and energy are monitoring values. Thermal capacity and heat rejection are intentionally excluded because they are not electrical consumption.", 8.5, 56, 112, 103, 3, "#6D4C41", false);
        return content.ToString();
    }

    /// <summary>
    /// Lists as many criteria as fit, then the diagnostics and the evidence-bundle file names. The
    /// criteria count is derived from the space the lower sections need, so the lower sections
    /// never collide with the footer.
    /// </summary>
    private static string BuildAcceptancePage(PlantTestPlan plan, PlantTestRunResult result)
    {
        var content = NewPageTitle("Acceptance, diagnostics, and traceability", "Configured criteria determine Pass or Fail; evidence paths preserve the detailed sample and event record.");
        AddText(content, "Acceptance results", 11, Margin, 664, "#263238", true);
        var y = 642d;
        // Each diagnostic takes 28 points and at most three are drawn, while the no-diagnostics
        // line takes 22.
        var diagnosticsHeight = result.Diagnostics.Count == 0 ? 22 : 28 * Math.Min(3, result.Diagnostics.Count);
        // The bundle block is a 17-point heading plus three 13-point file lines (56), with one
        // more 13-point line when a Modbus requests path exists (69).
        var bundleHeight = string.IsNullOrWhiteSpace(result.ModbusRequestsPath) ? 56 : 69;
        // The 24 matches the gap between the Diagnostics title and its first line. For example,
        // with no diagnostics and no Modbus path this is 46 + 10 + 24 + 22 + 56 = 158.
        var lowestDiagnosticsTop = Margin + 10 + 24 + diagnosticsHeight + bundleHeight;
        // Each criterion block is 47 points tall. With the 158 example, (642 - 18 - 158) / 47 =
        // 9.9, so nine criteria are listed.
        var shownCriteria = Math.Clamp((int)((y - 18 - lowestDiagnosticsTop) / 47), 0, 11);
        // At most eleven criteria are listed, fewer when the diagnostics and evidence bundle need
        // the room above the footer, and the rest are only counted below.
        foreach (var criterion in result.Criteria.Take(shownCriteria))
        {
            var color = criterion.Outcome == PlantTestOutcome.Pass ? "#2E7D32" : "#C62828";
            AddText(content, criterion.Outcome.ToString().ToUpperInvariant(), 8.5, Margin, y, color, true);
            // A non-empty scope is joined with a middle dot, which SanitizeText turns into "|" in
            // the PDF.
            AddText(content, (criterion.Scope.Length > 0 ? criterion.Scope + " · " : "") + criterion.Name, 9, 100, y, "#263238", true);
            AddText(content, $"{criterion.PassedSamples:N0}/{criterion.EvaluatedSamples:N0} samples; {criterion.PassPercent:0.##}%", 8, 400, y, "#455A64", false);
            AddWrappedText(content, $"Expected: {criterion.Expected}. Observed: {criterion.Observed}", 7.5, 100, y - 13, 92, 2, "#607D8B", false);
            StrokeLine(content, Margin, y - 35, 566, y - 35, "#D9E1E8", 0.5);
            y -= 47;
        }
        if (result.Criteria.Count > shownCriteria)
        {
            AddText(content, $"{result.Criteria.Count - shownCriteria} additional criteria remain in result.json.", 8, Margin, y, "#607D8B", false);
        }

        // Diagnostics start at 184, or higher when the diagnostics and evidence bundle need more
        // room above the footer, and they move down when the criteria list reaches past that point.
        var diagnosticsTop = Math.Min(y - 18, Math.Max(184d, lowestDiagnosticsTop));
        // In the nine-criteria example y ends at 219, so the title sits at min(201, max(184, 158))
        // = 184.
        SectionTitle(content, "Diagnostics", diagnosticsTop);
        y = diagnosticsTop - 24;
        if (result.Diagnostics.Count == 0)
        {
            AddText(content, "No run-integrity diagnostics were recorded.", 8.5, Margin, y, "#2E7D32", false);
            y -= 22;
        }
        else
        {
            // Only the first three diagnostics are printed, each wrapped to at most two lines,
            // which matches the 28-point rows reserved above.
            foreach (var diagnostic in result.Diagnostics.Take(3))
            {
                AddWrappedText(content, diagnostic, 7.5, Margin, y, 105, 2, "#C62828", false);
                y -= 28;
            }
        }

        AddText(content, "Evidence bundle", 10, Margin, y, "#263238", true);
        y -= 17;
        // Only file names are shown, not directories, so the listing does not depend on where the
        // bundle was stored.
        AddText(content, "Samples: " + Path.GetFileName(result.SamplesPath), 7.5, Margin, y, "#455A64", false);
        y -= 13;
        AddText(content, "Canonical keyed signals: " + Path.GetFileName(result.KeyedSignalsPath), 7.5, Margin, y, "#455A64", false);
        y -= 13;
        AddText(content, "Events: " + Path.GetFileName(result.EventsPath), 7.5, Margin, y, "#455A64", false);
        y -= 13;
        if (!string.IsNullOrWhiteSpace(result.ModbusRequestsPath))
        {
            AddText(content, "Modbus requests: " + Path.GetFileName(result.ModbusRequestsPath), 7.5, Margin, y, "#455A64", false);
            y -= 13;
        }
        AddText(content, "Plan snapshot: plan.modbustest | Machine result: result.json", 7.5, Margin, y, "#455A64", false);
        return content.ToString();
    }

    /// <summary>
    /// Starts a page's content with the shared three-line header and returns the builder, so that
    /// the caller can keep appending drawing commands below about 690.
    /// </summary>
    private static StringBuilder NewPageTitle(string title, string subtitle)
    {
        var content = new StringBuilder();
        AddText(content, "PLANT TEST EVIDENCE", 8.5, Margin, 754, "#607D8B", true);
        AddText(content, title, 20, Margin, 724, "#1D2530", true);
        AddWrappedText(content, subtitle, 9, Margin, 702, 96, 2, "#546E7A");
        return content;
    }

    /// <summary>
    /// Maps each sample's elapsed seconds to x and the selected value to y, and drops points whose
    /// value is NaN or infinite so that the charts and their statistics skip gaps.
    /// </summary>
    private static PdfSeries Series(
        string name,
        IEnumerable<PlantTestReportSample> samples,
        Func<PlantTestReportSample, double> selector,
        string color) =>
        new(name,
            samples.Select(item => new PlantTestReportPoint(item.ElapsedSeconds, selector(item))).Where(item => double.IsFinite(item.Value)).ToArray(),
            color);

    /// <summary>
    /// Draws a framed chart with grid, axis labels, dashed phase boundaries, polylines and a
    /// legend. Any y bound left null is derived from the data and padded, and every point is scaled
    /// into the box between (x, y) and (x + width, y + height).
    /// </summary>
    private static void DrawChart(
        StringBuilder content,
        double x,
        double y,
        double width,
        double height,
        IReadOnlyList<PdfSeries> series,
        double xMinimum,
        double xMaximum,
        double? yMinimum,
        double? yMaximum,
        string yAxisTitle,
        string xAxisTitle,
        IReadOnlyList<PlantTestPhaseDefinition> phases)
    {
        // All series share one y scale, so the range is taken over the points of every series
        // together.
        var allValues = series.SelectMany(item => item.Points).Select(item => item.Value).Where(double.IsFinite).ToArray();
        var minimum = yMinimum ?? (allValues.Length == 0 ? 0 : allValues.Min());
        var maximum = yMaximum ?? (allValues.Length == 0 ? 1 : allValues.Max());
        // A flat range would divide by zero in the scaling. For example, all values at 7 give 7 to
        // 8, which padding then widens to 6.5 to 8.5.
        if (maximum - minimum < 0.000001)
        {
            maximum = minimum + Math.Max(1, Math.Abs(minimum) * 0.1);
        }
        if (yMinimum is null || yMaximum is null)
        {
            // Padding is 8 % of the span but at least 0.5. For values 6 to 12 the padding is 0.5,
            // giving 5.5 to 12.5. An automatic minimum is floored at zero, so values below zero
            // are drawn clamped to the bottom edge.
            var padding = Math.Max(0.5, (maximum - minimum) * 0.08);
            if (yMinimum is null)
            {
                minimum = Math.Max(0, minimum - padding);
            }
            if (yMaximum is null)
            {
                maximum += padding;
            }
        }
        // Guarantees a span of at least one second on the x axis, so a zero-length run does not
        // divide by zero.
        xMaximum = Math.Max(xMinimum + 1, xMaximum);
        FillRect(content, x, y, width, height, "#FAFCFD");
        // Five grid lines in each direction, at quarters, each with a y-value label on the left
        // and an elapsed-time label underneath.
        for (var i = 0; i <= 4; i++)
        {
            var gridY = y + height * i / 4;
            var gridX = x + width * i / 4;
            StrokeLine(content, x, gridY, x + width, gridY, "#DDE5EB", 0.5);
            StrokeLine(content, gridX, y, gridX, y + height, "#E7EDF2", 0.5);
            AddText(content, (minimum + (maximum - minimum) * i / 4.0).ToString("0.##", CultureInfo.InvariantCulture), 7, x - 38, gridY - 2, "#607D8B", false);
            AddText(content, FormatDuration(xMinimum + (xMaximum - xMinimum) * i / 4.0), 7, gridX - 14, y - 17, "#607D8B", false);
        }
        StrokeRect(content, x, y, width, height, "#78909C", 0.8);

        var phaseBoundary = 0d;
        // Boundaries are running totals of phase durations. The last phase is skipped because its
        // end is the end of the test, and boundaries at or beyond either x edge are not drawn.
        foreach (var phase in phases.Take(Math.Max(0, phases.Count - 1)))
        {
            phaseBoundary += phase.DurationSeconds;
            if (phaseBoundary <= xMinimum || phaseBoundary >= xMaximum)
            {
                continue;
            }
            var boundaryX = x + (phaseBoundary - xMinimum) / (xMaximum - xMinimum) * width;
            StrokeLine(content, boundaryX, y, boundaryX, y + height, "#B0BEC5", 0.7, true);
        }

        foreach (var item in series)
        {
            // Downsampling caps each path at 1000 vertices to bound the size of the content stream
            // on long runs.
            var points = Downsample(item.Points, 1000);
            var started = false;
            SetStrokeColor(content, item.Color);
            content.Append("1.25 w\n");
            foreach (var point in points)
            {
                if (!double.IsFinite(point.Value) || point.ElapsedSeconds < xMinimum || point.ElapsedSeconds > xMaximum)
                {
                    continue;
                }
                var pixelX = x + (point.ElapsedSeconds - xMinimum) / (xMaximum - xMinimum) * width;
                var pixelY = y + (point.Value - minimum) / (maximum - minimum) * height;
                // The first accepted point starts a subpath with "m" and later points extend it
                // with "l". Coordinates are clamped into the frame, so values outside a fixed y
                // range run along the border instead of leaving the chart.
                content.AppendFormat(CultureInfo.InvariantCulture, started ? "{0:F2} {1:F2} l\n" : "{0:F2} {1:F2} m\n", Math.Clamp(pixelX, x, x + width), Math.Clamp(pixelY, y, y + height));
                started = true;
            }
            // A series with no point in range emits no stroke, which avoids an "S" with no current
            // path.
            if (started)
            {
                content.Append("S\n");
            }
        }
        AddText(content, yAxisTitle, 8, x, y + height + 10, "#455A64", true);
        AddText(content, xAxisTitle, 8, x + width / 2 - 32, y - 32, "#455A64", false);
        var legendX = x + 105;
        var legendY = y + height + 9;
        // Only six legend entries are drawn. Each advances by 22 + 4.2 points per character,
        // capped at 150, so "Building supply" advances 85 points, and entries wrap to a new row 11
        // points lower near the right edge.
        foreach (var item in series.Take(6))
        {
            StrokeLine(content, legendX, legendY + 2, legendX + 12, legendY + 2, item.Color, 1.8);
            AddText(content, item.Name, 7.3, legendX + 16, legendY, "#455A64", false);
            legendX += Math.Min(150, 22 + item.Name.Length * 4.2);
            if (legendX > x + width - 110)
            {
                legendX = x + 105;
                legendY -= 11;
            }
        }
        if (allValues.Length == 0)
        {
            AddText(content, "No valid samples recorded", 11, x + width / 2 - 60, y + height / 2, "#C62828", true);
        }
    }

    /// <summary>
    /// Returns the input unchanged when it already fits. Otherwise it picks evenly spaced indices
    /// that always include the first and last points: 2001 points at a maximum of 1000 take index
    /// round(i * 2000 / 999), from 0 up to 2000.
    /// </summary>
    private static IReadOnlyList<PlantTestReportPoint> Downsample(IReadOnlyList<PlantTestReportPoint> points, int maximum)
    {
        if (points.Count <= maximum)
        {
            return points;
        }
        var result = new List<PlantTestReportPoint>(maximum);
        for (var index = 0; index < maximum; index++)
        {
            var sourceIndex = (int)Math.Round(index * (points.Count - 1d) / (maximum - 1d));
            result.Add(points[sourceIndex]);
        }
        return result;
    }

    /// <summary>
    /// Trapezoidal integration of kW over elapsed seconds, divided by 3600 to give kWh. Readings of
    /// 10 and 20 kW taken 360 s apart add 15 * 360 / 3600 = 1.5 kWh.
    /// </summary>
    private static double IntegrateEnergy(IReadOnlyList<PlantTestReportSample> samples)
    {
        double energy = 0;
        var valid = 0;
        for (var index = 1; index < samples.Count; index++)
        {
            // A pair is skipped when either end is not finite, so a missing reading drops both
            // intervals that touch it instead of stopping the integration.
            if (!double.IsFinite(samples[index - 1].MonitoredPowerKw) || !double.IsFinite(samples[index].MonitoredPowerKw))
            {
                continue;
            }
            // Negative time steps and negative average power are clamped to zero, so the running
            // total never decreases.
            var duration = Math.Max(0, samples[index].ElapsedSeconds - samples[index - 1].ElapsedSeconds);
            var averagePower = Math.Max(0, (samples[index].MonitoredPowerKw + samples[index - 1].MonitoredPowerKw) / 2);
            energy += averagePower * duration / 3600.0;
            valid++;
        }
        // NaN, rather than 0, tells callers that nothing was measurable, and they print "Not
        // recorded".
        return valid == 0 ? double.NaN : energy;
    }

    /// <summary>
    /// Draws a full-width rule at y + 9 with a 182-point shaded tab over its left end, and puts the
    /// title inside the tab.
    /// </summary>
    private static void SectionTitle(StringBuilder content, string title, double y)
    {
        StrokeLine(content, Margin, y + 9, PageWidth - Margin, y + 9, "#CFD8DC", 0.7);
        FillRect(content, Margin, y, 182, 22, "#EAF0F4");
        AddText(content, title, 10, Margin + 8, y + 7, "#263238", true);
    }

    /// <summary>
    /// Labels longer than 27 characters push the value column from 190 to 220. "Configured
    /// aggregate power channels" (35 characters) uses 220, while "Deterministic duration" (22
    /// characters) uses 190.
    /// </summary>
    private static void KeyValue(StringBuilder content, string key, string value, double y)
    {
        AddText(content, key, 8.5, Margin, y, "#607D8B", false);
        var valueX = key.Length > 27 ? 220 : 190;
        AddText(content, value, 8.5, valueX, y, "#263238", true);
    }

    /// <summary>
    /// The shaded band starts 5 points below the text baseline and spans the sum of the column
    /// widths. Columns begin at Margin + 4 and advance by their own widths.
    /// </summary>
    private static void TableHeader(StringBuilder content, double y, IReadOnlyList<string> cells, IReadOnlyList<double> widths)
    {
        FillRect(content, Margin, y - 5, widths.Sum(), 18, "#EAF0F4");
        var x = Margin + 4;
        for (var index = 0; index < cells.Count; index++)
        {
            AddText(content, cells[index], 8, x, y, "#263238", true);
            x += widths[index];
        }
    }

    /// <summary>
    /// Each cell is cut to its width divided by 4.7 characters, and never fewer than 4. A 300-point
    /// column allows 63 characters and a 70-point column allows 14.
    /// </summary>
    private static void TableRow(StringBuilder content, double y, IReadOnlyList<string> cells, IReadOnlyList<double> widths)
    {
        var x = Margin + 4;
        for (var index = 0; index < cells.Count; index++)
        {
            AddText(content, Truncate(cells[index], (int)Math.Max(4, widths[index] / 4.7)), 7.8, x, y, "#455A64", false);
            x += widths[index];
        }
        StrokeLine(content, Margin, y - 5, Margin + widths.Sum(), y - 5, "#E1E7EC", 0.45);
    }

    /// <summary>
    /// The footer sits below the 46-point margin line at 44. The run ID is cut to 20 characters so
    /// it cannot run into the page number.
    /// </summary>
    private static string Footer(int page, int count, string runId)
    {
        var footer = new StringBuilder();
        StrokeLine(footer, Margin, 44, PageWidth - Margin, 44, "#D9E1E8", 0.6);
        AddText(footer, "QuavoDor Plant Test | Run " + Truncate(runId, 20), 7, Margin, 28, "#78909C", false);
        AddText(footer, $"Page {page} of {count}", 7, PageWidth - Margin - 48, 28, "#78909C", false);
        return footer.ToString();
    }

    /// <summary>
    /// Object 1 is the catalog, 2 the page tree, and 3 and 4 the regular and bold Helvetica fonts
    /// that AddText calls F1 and F2. Each page takes an odd number from 5 upward and its content
    /// stream the even number after it, so three pages use objects 5 to 10.
    /// </summary>
    private static string BuildPdfDocument(IReadOnlyList<string> pages)
    {
        var objects = new Dictionary<int, string>
        {
            [1] = "<< /Type /Catalog /Pages 2 0 R >>",
            [3] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            [4] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>"
        };
        var pageIds = new List<int>();
        for (var index = 0; index < pages.Count; index++)
        {
            var pageId = 5 + index * 2;
            var contentId = pageId + 1;
            pageIds.Add(pageId);
            objects[pageId] = $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth:0} {PageHeight:0}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentId} 0 R >>";
            // /Length must be the exact byte count of the stream data, which holds true because
            // the page text is ASCII. The content always ends with a newline, so "endstream"
            // begins on its own line.
            objects[contentId] = $"<< /Length {Encoding.ASCII.GetByteCount(pages[index])} >>\nstream\n{pages[index]}endstream";
        }
        objects[2] = $"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>";
        // Object numbers run without gaps from 1 to this maximum, which the loops below depend on
        // when they look up objects[id].
        var objectCount = objects.Keys.Max();
        var builder = new StringBuilder("%PDF-1.4\n%QuavoDor\n");
        var offsets = new long[objectCount + 1];
        for (var id = 1; id <= objectCount; id++)
        {
            // Each offset is the byte position where "n 0 obj" begins, measured on the text built
            // so far; the xref table must point at these exact positions.
            offsets[id] = Encoding.ASCII.GetByteCount(builder.ToString());
            builder.Append(id).Append(" 0 obj\n").Append(objects[id]).Append("\nendobj\n");
        }
        var xref = Encoding.ASCII.GetByteCount(builder.ToString());
        builder.Append("xref\n0 ").Append(objectCount + 1).Append("\n");
        // Entry 0 is the standard free-list head. Every xref entry is exactly 20 bytes: ten offset
        // digits, a space, the generation number, a space, the type letter, then a space and a
        // newline.
        builder.Append("0000000000 65535 f \n");
        for (var id = 1; id <= objectCount; id++)
        {
            builder.Append(offsets[id].ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }
        builder.Append("trailer\n<< /Size ").Append(objectCount + 1).Append(" /Root 1 0 R >>\n");
        // startxref gives the byte offset of the "xref" keyword, which a reader uses to locate the
        // table from the end of the file.
        builder.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        return builder.ToString();
    }

    /// <summary>
    /// Lines move down by the font size plus 4 points, and text beyond maximumLines is dropped
    /// without any marker.
    /// </summary>
    private static void AddWrappedText(StringBuilder content, string text, double size, double x, double y, int maximumCharacters, int maximumLines, string color, bool bold = false)
    {
        foreach (var line in WrapText(text, maximumCharacters).Take(maximumLines))
        {
            AddText(content, line, size, x, y, color, bold);
            y -= size + 4;
        }
    }

    /// <summary>
    /// Breaks at the last space at or before maximumCharacters, so "alpha beta gamma" at 10 becomes
    /// "alpha beta" and "gamma". When no usable space exists, the text is cut at exactly
    /// maximumCharacters.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, int maximumCharacters)
    {
        var remaining = SanitizeText(text ?? string.Empty).Trim();
        while (remaining.Length > maximumCharacters)
        {
            var cut = remaining.LastIndexOf(' ', Math.Min(maximumCharacters, remaining.Length - 1));
            // A space found at index 0, or none at all, would give an empty or zero-length cut and
            // repeat forever, so the cut falls back to a hard split.
            if (cut <= 0)
            {
                cut = maximumCharacters;
            }
            yield return remaining[..cut].Trim();
            remaining = remaining[cut..].Trim();
        }
        if (remaining.Length > 0)
        {
            yield return remaining;
        }
    }

    /// <summary>
    /// Each call is its own BT/ET block, so Td places the text at absolute page coordinates instead
    /// of relative to earlier text.
    /// </summary>
    private static void AddText(StringBuilder content, string text, double size, double x, double y, string color, bool bold = false)
    {
        SetFillColor(content, color);
        content.AppendFormat(CultureInfo.InvariantCulture, "BT /{0} {1:F1} Tf {2:F1} {3:F1} Td ({4}) Tj ET\n",
            bold ? "F2" : "F1", size, x, y, EscapePdfText(text));
    }

    /// <summary>
    /// The "re f" operator fills a rectangle whose corner (x, y) is at the bottom left, since y
    /// grows upward.
    /// </summary>
    private static void FillRect(StringBuilder content, double x, double y, double width, double height, string color)
    {
        SetFillColor(content, color);
        content.AppendFormat(CultureInfo.InvariantCulture, "{0:F1} {1:F1} {2:F1} {3:F1} re f\n", x, y, width, height);
    }

    private static void StrokeRect(StringBuilder content, double x, double y, double width, double height, string color, double lineWidth)
    {
        SetStrokeColor(content, color);
        content.AppendFormat(CultureInfo.InvariantCulture, "{0:F2} w {1:F1} {2:F1} {3:F1} {4:F1} re S\n", lineWidth, x, y, width, height);
    }

    /// <summary>
    /// The dash pattern is set on every call because it persists in the graphics state; without the
    /// reset to solid, lines drawn after a dashed phase boundary would also be dashed.
    /// </summary>
    private static void StrokeLine(StringBuilder content, double x1, double y1, double x2, double y2, string color, double lineWidth, bool dashed = false)
    {
        SetStrokeColor(content, color);
        content.Append(dashed ? "[3 3] 0 d\n" : "[] 0 d\n");
        content.AppendFormat(CultureInfo.InvariantCulture, "{0:F2} w {1:F1} {2:F1} m {3:F1} {4:F1} l S\n", lineWidth, x1, y1, x2, y2);
    }

    private static void SetFillColor(StringBuilder content, string color)
    {
        var (red, green, blue) = ParseColor(color);
        content.AppendFormat(CultureInfo.InvariantCulture, "{0:F3} {1:F3} {2:F3} rg\n", red, green, blue);
    }

    private static void SetStrokeColor(StringBuilder content, string color)
    {
        var (red, green, blue) = ParseColor(color);
        content.AppendFormat(CultureInfo.InvariantCulture, "{0:F3} {1:F3} {2:F3} RG\n", red, green, blue);
    }

    /// <summary>
    /// Expects "#RRGGBB" and turns each byte into a 0 to 1 component, so "#FF8000" gives (1, 0.502,
    /// 0). Any other form falls back to black.
    /// </summary>
    private static (double Red, double Green, double Blue) ParseColor(string color)
    {
        var hex = color.TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return (0, 0, 0);
        }
        return (((rgb >> 16) & 255) / 255.0, ((rgb >> 8) & 255) / 255.0, (rgb & 255) / 255.0);
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added before parentheses are not doubled;
    /// unbalanced parentheses would otherwise end the string operand early.
    /// </summary>
    private static string EscapePdfText(string text)
    {
        return SanitizeText(text ?? string.Empty)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);
    }

    private static string SanitizeText(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c == '±')
            {
                result.Append("+/-");
                continue;
            }
            if (c == 'Δ')
            {
                result.Append("Delta ");
                continue;
            }
            result.Append(c switch
            {
                >= ' ' and <= '~' => c,
                '\t' => ' ',
                '–' or '—' => '-',
                '→' => '>',
                '←' => '<',
                '≤' => '<',
                '≥' => '>',
                '°' => ' ',
                '·' => '|',
                _ => '?'
            });
        }
        return result.ToString();
    }

    /// <summary>
    /// Keeps at most maximum characters with an ellipsis: a 30-character value at 20 becomes 17
    /// characters plus "...". At least one original character is kept, even for very small limits.
    /// </summary>
    private static string Truncate(string value, int maximum)
    {
        var clean = SanitizeText(value ?? string.Empty);
        return clean.Length <= maximum ? clean : clean[..Math.Max(1, maximum - 3)] + "...";
    }

    /// <summary>
    /// Under an hour the format is m:ss, so 754 s prints as 12:34. From an hour on, the hours are
    /// not wrapped at a day: 90061 s prints as 25:01:01. Negative inputs print as 0:00.
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return seconds >= 3600
            ? ((long)value.TotalHours).ToString(CultureInfo.InvariantCulture) + value.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }
}
