using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopGadget.Contracts;
using Xunit;

public class HardwareSnapshotTests
{
    static readonly Guid Session = Guid.NewGuid();
    static readonly DateTimeOffset Now = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);

    static HardwareReading Good(string id, DateTimeOffset? observed = null) =>
        new(id, "CPU", "CPU温度", "℃", 41.5, null, "Good", "", "test", observed ?? Now, 4);

    static string Snapshot(long sequence, params HardwareReading[] readings) =>
        JsonSerializer.Serialize(new HardwareSnapshot(1, Session, sequence, readings));

    [Fact]
    public void ParseAcceptsSnapshotAsCollectorWritesIt()
    {
        HardwareReading[] readings =
        [
            Good("cpu/temperature"),
            new("disk/1/smart/5", "Disk", "SMART 5 Reallocated", "", null, "12", "Good", "生値", "test", Now.AddMinutes(-2), 90),
            new("gpu/1/temperature", "GPU", "温度", "", null, null, "Unavailable", "対応する温度センサーがありません", "test", Now, 4),
        ];
        var parsed = HardwareSnapshot.Parse(Encoding.UTF8.GetBytes(Snapshot(7, readings)), Session, 6, Now);
        Assert.Equal(7, parsed.Sequence);
        Assert.Equal(readings, parsed.Readings);
    }

    [Theory]
    [InlineData("oversize")]
    [InlineData("repeated field in a reading")]
    [InlineData("unknown field")]
    [InlineData("another session")]
    [InlineData("sequence not above the last")]
    [InlineData("reading too old")]
    [InlineData("reading from the future")]
    [InlineData("Good with Value and Text")]
    [InlineData("Good with neither Value nor Text")]
    [InlineData("257 readings")]
    public void ParseRejects(string fault)
    {
        var session = fault == "another session" ? Guid.NewGuid() : Session;
        long after = fault == "sequence not above the last" ? 7 : 6;
        string text = fault switch
        {
            "oversize" => Snapshot(7, Good("a")).PadRight(HardwareSnapshot.MaximumBytes + 1),
            "repeated field in a reading" => Snapshot(7, Good("a")).Replace("\"Device\":\"CPU\"", "\"Device\":\"CPU\",\"Device\":\"GPU\""),
            "unknown field" => Snapshot(7, Good("a")).Replace("{\"Schema\"", "{\"Extra\":0,\"Schema\""),
            "reading too old" => Snapshot(7, Good("a", Now.AddMinutes(-3).AddTicks(-1))),
            "reading from the future" => Snapshot(7, Good("a", Now.AddSeconds(2).AddTicks(1))),
            "Good with Value and Text" => Snapshot(7, Good("a") with { Text = "41.5" }),
            "Good with neither Value nor Text" => Snapshot(7, Good("a") with { Value = null }),
            "257 readings" => Snapshot(7, Enumerable.Range(0, 257).Select(i => Good("r" + i)).ToArray()),
            _ => Snapshot(7, Good("a")),
        };
        var error = Record.Exception(() => HardwareSnapshot.Parse(Encoding.UTF8.GetBytes(text), session, after, Now));
        Assert.True(error is InvalidDataException or JsonException, fault + ": " + error);
    }

    [Fact]
    public void ExpireKeepsFreshReadingAndMarksExpiredOne()
    {
        var reading = Good("a");
        Assert.Same(reading, reading.Expire(Now.AddSeconds(3)));
        var expired = reading.Expire(Now.AddSeconds(4));
        Assert.Equal(("Unavailable", "更新が途絶えています", (double?)null), (expired.Quality, expired.Reason, expired.Value));
    }
}

public class HardwareServiceProtocolTests
{
    static Task<string> Read(byte[] bytes, int maximum = 16) =>
        HardwareServiceProtocol.ReadLineAsync(new MemoryStream(bytes), maximum, CancellationToken.None);

    [Fact]
    public async Task LinesRoundTripOneAtATime()
    {
        var stream = new MemoryStream();
        await HardwareServiceProtocol.WriteLineAsync(stream, "READY 1 2", CancellationToken.None);
        await HardwareServiceProtocol.WriteLineAsync(stream, "温度", CancellationToken.None);
        stream.Position = 0;
        Assert.Equal("READY 1 2", await HardwareServiceProtocol.ReadLineAsync(stream, 16, CancellationToken.None));
        Assert.Equal("温度", await HardwareServiceProtocol.ReadLineAsync(stream, 16, CancellationToken.None));
    }

    [Fact]
    public async Task ReadLineRules()
    {
        Assert.Equal("STOP", await Read("STOP\r\n"u8.ToArray()));
        Assert.Equal(new string('x', 15), await Read(Encoding.ASCII.GetBytes(new string('x', 15) + "\n")));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(Encoding.ASCII.GetBytes(new string('x', 16) + "\n")));
        await Assert.ThrowsAsync<DecoderFallbackException>(() => Read([0xC3, 0x28, (byte)'\n']));
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read("STOP"u8.ToArray()));
    }
}

public class WidgetValidatorTests
{
    const string Clock = """{"schemaVersion":1,"apiVersion":1,"profile":"desktop-widget-v1","id":"clock.main","title":"時計","kind":"clock","accent":"#12abEF","fontSize":24,"defaults":{"format":"12h","showSeconds":false},"capabilities":["clock.read"]}""";

    static WidgetDefinition Parse(string text) => WidgetValidator.Parse(Encoding.UTF8.GetBytes(text));

    [Fact]
    public void ReadAndParseClockTimerAndMetric()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, Clock + "\n");
        byte[] bytes = WidgetValidator.Read(path);
        File.Delete(path);
        Assert.Equal(new WidgetDefinition("clock.main", "時計", "clock", "#12abEF", 24, 10, "12h", false,
            Convert.ToHexString(SHA256.HashData(bytes))), WidgetValidator.Parse(bytes));

        var timer = Parse(Clock.Replace("\"clock\"", "\"timer\"").Replace("clock.read", "timer.notify")
            .Replace("""{"format":"12h","showSeconds":false}""", """{"seconds":90}"""));
        Assert.Equal(("timer", 90), (timer.Kind, timer.TimerSeconds));

        var metric = Parse(Clock.Replace("\"clock\"", "\"metric\"").Replace("clock.read", "metric.mock")
            .Replace("""{"format":"12h","showSeconds":false}""", "{}"));
        Assert.Equal(("metric", 10, "24h", true), (metric.Kind, metric.TimerSeconds, metric.ClockFormat, metric.ShowSeconds));
    }

    [Theory]
    [InlineData("SDK002", "\"schemaVersion\":1", "\"schemaVersion\":2")]
    [InlineData("SDK003", "\"fontSize\":24", "\"fontSize\":15")]
    [InlineData("SDK004", "\"12h\"", "\"25h\"")]
    [InlineData("SDK005", "\"clock.read\"", "\"timer.notify\"")]
    [InlineData("SDK006", "\"fontSize\":24", "\"fontSize\":24,\"color\":\"red\"")]
    public void ParseRefuses(string code, string from, string to)
    {
        var error = Assert.Throws<InvalidDataException>(() => Parse(Clock.Replace(from, to)));
        Assert.StartsWith(code, error.Message);
    }

    [Fact]
    public void ReadRefusesOversizeFile()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[WidgetValidator.MaxBytes + 1]);
        var error = Assert.Throws<InvalidDataException>(() => WidgetValidator.Read(path));
        File.Delete(path);
        Assert.StartsWith("SDK001", error.Message);
    }
}

public class AbnormalValueEventTests
{
    static AbnormalValueEvent Event(double value, string kind) => new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
        "hardware", 1, "cpu/temperature", "CPU温度", value, "℃", 90, DateTimeOffset.UtcNow, kind);

    [Fact]
    public void ValidateChecksKindAgainstThreshold()
    {
        AbnormalValueEventContract.Validate(Event(90, "threshold.entered"));
        AbnormalValueEventContract.Validate(Event(89.5, "threshold.recovered"));
        Assert.Throws<InvalidDataException>(() => AbnormalValueEventContract.Validate(Event(89.5, "threshold.entered")));
    }
}
