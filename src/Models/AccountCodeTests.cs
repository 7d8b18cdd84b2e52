/*
 * Holds the data models for account codes, aircraft entries and chart files. AccountCode.Parse
 * accepts either a bare JSON string or a JSON object, normalizes the code and keeps optional
 * metadata. IsActive, IsTrialing and PlanDescription are then worked out from that metadata for
 * display. Aircraft runs tail numbers and codes through one shared filter. ChartFile compares
 * instances by RelativePath alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DorroRen.Services;

namespace DorroRen.Models;

public sealed class AccountCode
{
    public required string Code { get; init; }
    public bool IsManual { get; init; }
    /// <summary>
    /// Null means the JSON "active" field was missing or was not a true/false value, so IsActive
    /// falls back to Status.
    /// </summary>
    public bool? ActiveFlag { get; init; }
    public string Sku { get; init; } = "";
    public string Country { get; init; } = "";
    public string Status { get; init; } = "";

    /// <summary>Explicit active flag wins; otherwise an empty or "active" status counts as active.</summary>
    public bool IsActive => ActiveFlag ?? (Status.Length == 0 || Status.Equals("active", StringComparison.OrdinalIgnoreCase));

    public bool IsTrialing => Status.Equals("trialing", StringComparison.OrdinalIgnoreCase);

    public string PlanDescription
    {
        get
        {
            // Country codes with no mapping pass through in uppercase, so "de" becomes "DE".
            var country = Country.ToUpperInvariant() switch
            {
                "USA" or "US" => "USA",
                "CHE" => "Switzerland",
                "CAN" or "CA" => "Canada",
                "" => "",
                var other => other,
            };
            var plan = Sku.EndsWith("-vfr-ifr", StringComparison.OrdinalIgnoreCase) ? "VFR + IFR"
                : Sku.EndsWith("-vfr", StringComparison.OrdinalIgnoreCase) ? "VFR"
                : Sku.ToUpperInvariant();

            // Empty pieces are dropped before joining. For example, Country "us", Sku "x-vfr-ifr"
            // and Status "trialing" give "USA · VFR + IFR · Trial". Empty Country and Sku give
            // "Plan unknown", which becomes "Plan unknown · Trial" when trialing.
            var parts = new[] { country, plan }.Where(s => s.Length > 0).ToList();
            if (parts.Count == 0) parts.Add("Plan unknown");
            if (IsTrialing) parts.Add("Trial");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Trims and uppercases before CodeNormalization.FoldDashes but keeps every other character,
    /// unlike Aircraft's filter. Parse only calls it with non-blank strings.
    /// </summary>
    public static string Normalize(string code) =>
        CodeNormalization.FoldDashes(code.Trim().ToUpperInvariant());

    /// <summary>Accepts either a bare code string or a metadata object.</summary>
    public static AccountCode? Parse(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            return string.IsNullOrWhiteSpace(raw) ? null : new AccountCode { Code = Normalize(raw) };
        }
        if (el.ValueKind != JsonValueKind.Object) return null;

        // A "code" that is present as an empty string does not fall back to "activation_code",
        // because Str returns "" rather than null; the blank check then rejects it.
        var code = Str(el, "code") ?? Str(el, "activation_code");
        if (string.IsNullOrWhiteSpace(code)) return null;

        return new AccountCode
        {
            Code = Normalize(code),
            Sku = Str(el, "sku") ?? "",
            Country = Str(el, "country") ?? "",
            Status = Str(el, "status") ?? "",
            ActiveFlag = Bool(el, "active"),
        };
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, so numbers are never converted to
    /// text.
    /// </summary>
    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON true/false count; a string such as "true" gives null.
    /// </summary>
    private static bool? Bool(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean()
            : null;
}

public sealed class Aircraft
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string TailNumber { get; set; } = "";
    public List<string> ActivationCodes { get; set; } = new();
    public List<string> VerifiedCodes { get; set; } = new();
    public List<string> Regions { get; set; } = new();
    public List<string> Products { get; set; } = new();

    public string MarkerFileName => TailNumber + ".txt";

    /// <summary>
    /// Both a non-blank tail and at least one activation code are required.
    /// </summary>
    public bool IsFilledIn => !string.IsNullOrWhiteSpace(TailNumber) && ActivationCodes.Count > 0;

    public static string NormalizeTail(string raw) => Normalize(raw);

    public static string NormalizeCode(string raw) => Normalize(raw);

    /// <summary>Uppercases, folds dashes, and keeps only letters, digits and '-'.</summary>
    private static string Normalize(string raw) =>
        new string(CodeNormalization.FoldDashes(raw.ToUpperInvariant())
            .Where(c => char.IsLetterOrDigit(c) || c == '-')
            .ToArray());
}

public sealed class ChartFile : IEquatable<ChartFile>
{
    public required string Url { get; init; }
    public ChartType ChartType { get; init; }
    public required string RelativePath { get; init; }
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }
    public VectorVendor? VectorVendor { get; set; }
    public string Region { get; set; } = "";
    public string Filename { get; init; } = "";

    /// <summary>
    /// Only RelativePath is compared, ordinally, so two instances with different Url, size or hash
    /// are equal. A set therefore keeps whichever one it saw first.
    /// </summary>
    public bool Equals(ChartFile? other) =>
        other != null && string.Equals(RelativePath, other.RelativePath, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as ChartFile);

    /// <summary>
    /// string.GetHashCode matches the ordinal comparison used in Equals.
    /// </summary>
    public override int GetHashCode() => RelativePath.GetHashCode();
}
