/*
 * Loads a bundled JSON user manual for a language, checks it against a fixed table of chapters and
 * pages, and caches it in this catalog instance. Static helpers use the same table to decide, from
 * license features, which chapters and pages can be read. CanReadPage first asks CanRead about
 * each chapter that lists the page, then applies a few per-page feature checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class UserManualCatalog
{
    /// <summary>
    /// Each entry holds a chapter id, a license feature name and its page ids; an empty feature
    /// name makes the chapter readable without any feature, and Load rejects any book that lacks
    /// one of these ids.
    /// </summary>
    public static readonly IReadOnlyList<UserManualDefinition> Chapters =
    [
        new("start", "", ["welcome", "license", "navigation", "support"]),
        new("live", "LiveSystem", ["compressors", "connections", "monitor"]),
        new("io", "IOModule", ["io_setup", "io_points"]),
        new("behavior", "BehaviorModel", ["modes", "model_review", "replay"]),
        new("integration", "SystemIntegration", ["projects", "equipment", "protocol", "activation", "physical", "test_run", "evidence"]),
        new("engineering", "EngineeringTuning", ["curves", "training", "design", "water_design", "refrigerant_design", "topology", "logic", "raw", "test_plan", "tuning", "injection", "scheduled_faults", "modbus_errors"]),
        new("reports", "ReportExport", ["export"]),
        new("preferences", "Personalization", ["appearance"])
    ];

    private readonly Dictionary<string, UserManualBook> _books = new(StringComparer.OrdinalIgnoreCase);

    public UserManualBook Load(string language)
    {
        // Codes outside the five supported ones fall back to English, so "FR" loads "fr" and "pt"
        // loads "en"; a null language throws here.
        var code = language.ToLowerInvariant();
        if (code is not ("en" or "fr" or "de" or "es" or "zh"))
                code = "en";
        if (_books.TryGetValue(code, out var cached)) return cached;
        using var stream = typeof(UserManualCatalog).Assembly.GetManifestResourceStream($"TelteRex.Resources.UserManual.{code}.json")
                           ?? throw new InvalidOperationException($"Missing bundled manual: {code}");
        var book = JsonSerializer.Deserialize<UserManualBook>(stream) ?? throw new InvalidOperationException("Invalid manual");
        // A missing chapter label, or a missing page or one with a blank title or body, aborts the
        // load before caching, so the next call reads and checks the resource again.
        foreach (var chapter in Chapters)
            if (!book.Labels.ContainsKey(chapter.Id))
                throw new InvalidOperationException($"Missing chapter {chapter.Id}: {code}");
            else foreach (var page in chapter.Pages)
                if (!book.Pages.TryGetValue(page, out var content) || string.IsNullOrWhiteSpace(content.Title) ||
                    string.IsNullOrWhiteSpace(content.Body))
                    throw new InvalidOperationException($"Missing page {page}: {code}");
        _books.Add(code, book);
        return book;
    }

    /// <summary>
    /// A chapter gated on SystemIntegration is also readable with the EngineeringTuning feature.
    /// </summary>
    public static bool CanRead(UserManualDefinition chapter, ILicenseService license) =>
        chapter.Access.Length == 0 || license.HasFeature(chapter.Access) ||
        chapter.Access == "SystemIntegration" && license.HasFeature("EngineeringTuning");

    public static bool CanReadPage(string id, ILicenseService license)
    {
        // A page listed in several chapters is readable if any one of them is, and an unknown id
        // is never readable; "curves" needs EngineeringTuning for its chapter and BehaviorModel as
        // well.
        var readable = Chapters.Any(chapter => chapter.Pages.Contains(id) && CanRead(chapter, license));
        return readable && id switch
        {
            "curves" or "training" => license.HasFeature("BehaviorModel"),
            "modbus_errors" => license.HasFeature("LiveSystem") || license.HasFeature("IOModule"),
            _ => true
        };
    }
}
