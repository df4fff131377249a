/*
 * Turns a widget artifact JSON into a WidgetDefinition that carries the SHA-256 hex of the exact
 * input bytes. Read caps the file size. Parse checks UTF-8 validity, the exact field set at the
 * root and in defaults, the versions and profile, the id, title, colour and font size, then
 * kind-specific defaults and one matching capability.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DesktopGadget.Contracts;

public sealed record WidgetDefinition(string Id, string Title, string Kind, string Accent, int FontSize,
    int TimerSeconds, string ClockFormat, bool ShowSeconds, string ArtifactHash);

public static partial class WidgetValidator
{
    /// <summary>Maximum accepted artifact size in bytes.</summary>
    public const int MaxBytes = 16 * 1024;
    /// <summary>API profile identifier.</summary>
    public const string Profile = "desktop-widget-v1";
    /// <summary>Reads a bounded input artifact.</summary>
    public static byte[] Read(string path)
    {
        using var input = File.OpenRead(path);
        // The buffer is one byte over the limit, so a file of exactly MaxBytes passes, while
        // filling the extra byte proves oversize without reading the rest.
        var buffer = new byte[MaxBytes + 1];
        int count = input.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return count > MaxBytes ? throw new InvalidDataException("SDK001: 作品は16 KiB以下です。") : buffer[..count];
    }
    public static WidgetDefinition Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("SDK001: 作品は16 KiB以下です。");
        // A strict decode that throws on invalid UTF-8 before JSON parsing; the decoded string
        // itself is discarded.
        _ = new UTF8Encoding(false, true).GetString(bytes);
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        string Text(string key) => root.GetProperty(key).GetString() ?? "";
        // The root must carry exactly these ten names, so an extra, missing or repeated field
        // fails.
        Fields(root, "schemaVersion", "apiVersion", "profile", "id", "title", "kind", "accent", "fontSize", "defaults", "capabilities");
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("apiVersion").GetInt32() != 1
            || root.GetProperty("profile").GetString() != Profile) throw new InvalidDataException("SDK002: 未対応のSchema/API/Profileです。");
        string id = Text("id"), title = Text("title"), kind = Text("kind"), accent = Text("accent");
        int size = root.GetProperty("fontSize").GetInt32();
        // An id is a lowercase letter followed by up to 63 lowercase letters, digits, dots or
        // hyphens, so at most 64 characters. Title length counts UTF-16 units from 1 to 64 and
        // rejects both control and format characters.
        if (!IdPattern().IsMatch(id) || title.Length is < 1 or > 64 || title.Any(static c => char.IsControl(c)
            || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
            || !ColorPattern().IsMatch(accent) || size is < 16 or > 72)
            throw new InvalidDataException("SDK003: ID・タイトル・装飾色・文字サイズが範囲外です。");
        var defaults = root.GetProperty("defaults");
        // These fallbacks survive for kinds that don't set them: clock keeps seconds 10, timer
        // keeps "24h" and showSeconds true, and metric keeps all three.
        int seconds = 10;
        string format = "24h";
        bool showSeconds = true;
        string capability;
        switch (kind)
        {
            case "clock":
                capability = "clock.read";
                Fields(defaults, "format", "showSeconds");
                format = defaults.GetProperty("format").GetString() ?? "";
                showSeconds = defaults.GetProperty("showSeconds").GetBoolean();
                if (format is not ("24h" or "12h")) throw new InvalidDataException("SDK004: 時計形式は24hまたは12hです。");
                break;
            case "timer":
                capability = "timer.notify";
                Fields(defaults, "seconds");
                seconds = defaults.GetProperty("seconds").GetInt32();
                if (seconds is < 1 or > 240) throw new InvalidDataException("SDK004: Timerは許可期限内の1〜240秒です。");
                break;
            case "metric":
                capability = "metric.mock";
                // For metric, defaults must be an empty object.
                Fields(defaults);
                break;
            default:
                throw new InvalidDataException("SDK004: kindはclock/timer/metricです。");
        }
        var capabilities = root.GetProperty("capabilities");
        // Capabilities must be a one-element array whose entry equals the capability chosen for
        // the kind.
        if (capabilities.ValueKind != JsonValueKind.Array || capabilities.GetArrayLength() != 1
            || capabilities[0].GetString() != capability)
            throw new InvalidDataException("SDK005: kindに対応するCapabilityを1つだけ宣言します。");
        // The hash covers the whole input, so any byte change, including whitespace, yields a
        // different 64-character uppercase hex value.
        return new(id, title, kind, accent, size, seconds, format, showSeconds, Convert.ToHexString(SHA256.HashData(bytes)));
    }
    /// <summary>
    /// Compares the sorted actual names with the sorted expected names, so a repeat counts as an
    /// extra entry. For example, {"seconds":1,"seconds":2} against ["seconds"] fails. A non-object
    /// also fails.
    /// </summary>
    static void Fields(JsonElement e, params string[] expected)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.EnumerateObject().Select(p => p.Name).Order()
            .SequenceEqual(expected.Order())) throw new InvalidDataException("SDK006: 未知・重複・不足フィールドを拒否しました。");
    }
    /// <summary>
    /// \A and \z anchor the whole string, and \z also refuses a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9.-]{0,63}\z", RegexOptions.CultureInvariant)] private static partial Regex IdPattern();
    [GeneratedRegex(@"\A#[0-9a-fA-F]{6}\z", RegexOptions.CultureInvariant)] private static partial Regex ColorPattern();
}
