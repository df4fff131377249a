/*
 * Defines the abnormal-value event and a check that throws InvalidDataException when any field
 * breaks its rules.
 */
using System.IO;
using System.Linq;

namespace DesktopGadget.Contracts;

public sealed record AbnormalValueEvent(
    Guid EventId,
    Guid SourceSession,
    Guid RuleId,
    string Source,
    long Sequence,
    string FieldId,
    string FieldName,
    double Value,
    string Unit,
    double Threshold,
    DateTimeOffset DetectedUtc,
    string Kind = "threshold.entered");

public static class AbnormalValueEventContract
{
    public static void Validate(AbnormalValueEvent? value)
    {
        // Kind must match the comparison: Value 80 against Threshold 80 must be entered, while
        // 79.9 must be recovered.
        if (value is null || value.EventId == Guid.Empty || value.SourceSession == Guid.Empty
            || value.RuleId == Guid.Empty || value.Sequence <= 0
            || !IsValidText(value.Source, 64) || !IsValidText(value.FieldId, 50) || !IsValidText(value.FieldName, 20)
            || !IsValidText(value.Unit, 12, allowEmpty: true)
            || !double.IsFinite(value.Value) || !double.IsFinite(value.Threshold)
            || value.Kind is not ("threshold.entered" or "threshold.recovered")
            || value.Kind == "threshold.entered" != value.Value >= value.Threshold)
            throw new InvalidDataException("Invalid abnormal-value event");
    }

    /// <summary>
    /// Null always fails. Whitespace-only text fails unless allowEmpty, so an empty Unit passes.
    /// The limit counts UTF-16 chars, and any control character fails.
    /// </summary>
    internal static bool IsValidText(string? text, int limit, bool allowEmpty = false) =>
        text is not null && (allowEmpty || !string.IsNullOrWhiteSpace(text))
        && text.Length <= limit && !text.Any(char.IsControl);
}
