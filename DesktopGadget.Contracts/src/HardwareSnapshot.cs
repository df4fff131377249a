/*
 * Validates one JSON hardware snapshot against a caller-supplied session, last accepted sequence
 * and current time, and provides newline-framed text helpers for a stream. Parse applies four
 * gates in order: a byte-size cap, a duplicate-property scan over a raw JsonDocument, strict
 * deserialization, then envelope and per-reading checks. To enforce increasing order across calls,
 * the caller passes the last accepted Sequence as `after`.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGadget.Contracts;

public sealed record HardwareSnapshot(int Schema, Guid Session, long Sequence, HardwareReading[] Readings,
    long? CollectorCpuTicks = null)
{
    /// <summary>Maximum accepted UTF-8 snapshot size.</summary>
    public const int MaximumBytes = 128 * 1024, MaximumReadings = 256;
    /// <summary>
    /// Strict deserializer settings: unknown JSON members fail, required constructor parameters
    /// must be present, and nesting deeper than 5 fails.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5
    };

    /// <summary>Parses and validates one bounded snapshot in strict session and sequence order.</summary>
    public static HardwareSnapshot Parse(ReadOnlySpan<byte> bytes, Guid session, long after, DateTimeOffset now)
    {
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Hardware snapshot size");
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 5 });
        // Repeated property names are rejected on a separate pass over the document, so the
        // deserialization below does not have to handle them.
        Unique(document.RootElement);
        var value = JsonSerializer.Deserialize<HardwareSnapshot>(bytes, Json) ?? throw new InvalidDataException("Missing snapshot");
        // Sequence must be strictly greater than `after`, so with after = 41, sequence 42 passes
        // and 41 fails. A null CollectorCpuTicks passes, and only a negative value fails.
        if (value.Schema != 1 || value.Session == Guid.Empty || value.Session != session || value.Sequence <= after
            || value.Readings is not { Length: <= MaximumReadings } || value.CollectorCpuTicks is < 0)
            throw new InvalidDataException("Hardware snapshot envelope");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var reading in value.Readings)
        {
            // Ids must be unique under case-sensitive comparison, and Unit and Reason may be
            // empty. TTL runs from 2 to 120 seconds. ObservedUtc may be at most 2 seconds ahead of
            // now and at most 3 minutes old. "Good" needs exactly one of Value or Text, and
            // "Unavailable" needs neither.
            if (reading is null || !IsBoundedText(reading.Id, 100) || !ids.Add(reading.Id) || !IsBoundedText(reading.Device, 120) || !IsBoundedText(reading.Name, 80) || !IsBoundedText(reading.Unit, 16, true)
                || !IsBoundedText(reading.Reason, 160, true) || !IsBoundedText(reading.Origin, 80) || reading.TtlSeconds < 2 || reading.TtlSeconds > 120
                || reading.ObservedUtc > now.AddSeconds(2) || now - reading.ObservedUtc > TimeSpan.FromMinutes(3)
                || reading.Quality is not ("Good" or "Unavailable") || reading.Value is { } number && !double.IsFinite(number)
                || reading.Text is not null && !IsBoundedText(reading.Text, 120)
                || (reading.Quality == "Good" ? reading.Value is null == (reading.Text is null) : reading.Value is not null || reading.Text is not null))
                throw new InvalidDataException("Invalid hardware reading: " + reading?.Id);
        }
        return value;
    }

    /// <summary>
    /// Duplicate names are checked per object only, so the same name in sibling objects or array
    /// items is allowed.
    /// </summary>
    static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Duplicate hardware field");
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) Unique(item);
    }

    /// <summary>
    /// Without `empty`, whitespace-only text fails, and control characters fail anywhere in the
    /// text.
    /// </summary>
    internal static bool IsBoundedText(string? value, int maximum, bool empty = false) =>
        value is not null && (empty || !string.IsNullOrWhiteSpace(value)) && value.Length <= maximum && !value.Any(char.IsControl);
}
public static class HardwareServiceProtocol
{
    public const string ServiceName = "DesktopGadgetHardware", PipeName = "DesktopGadget.Hardware.Service.v1",
        RegistryPath = @"SOFTWARE\DesktopGadget\HardwareService";
    /// <summary>
    /// Reads one byte at a time so nothing after the newline is taken from the stream. The line
    /// plus '\n' must fit in `maximum` bytes: with maximum 4, "abc\n" returns "abc" but "abcd\n"
    /// throws. A trailing CR is stripped, and the strict decoder throws on invalid UTF-8.
    /// </summary>
    public static async Task<string> ReadLineAsync(Stream stream, int maximum, CancellationToken token)
    {
        var bytes = new byte[maximum];
        for (int count = 0; count < maximum; count++)
        {
            if (await stream.ReadAsync(bytes.AsMemory(count, 1), token).ConfigureAwait(false) == 0) throw new EndOfStreamException();
            if (bytes[count] == '\n') return new UTF8Encoding(false, true).GetString(bytes, 0, count).TrimEnd('\r');
        }
        throw new InvalidDataException("Hardware command length");
    }
    /// <summary>
    /// Appends LF only and checks no length, so the reader's `maximum` is the only bound on the
    /// peer.
    /// </summary>
    public static Task WriteLineAsync(Stream stream, string line, CancellationToken token) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), token).AsTask();
}
