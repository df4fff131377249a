using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>A fact that runs only where Wine runs x64 Windows programs.</summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        if (RuntimeInformation.OSArchitecture != Architecture.X64)
            Skip = "Skipped: Wine runs x64 Windows programs only on x86_64 machines";
    }
}

public class WineEndToEndTests
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    static string Disk(string identity) =>
        "disk/" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24];

    static string[] Expected(string session)
    {
        string ssd = Disk("Test SSD|SN-0001"), usb = Disk("Test USB Disk||session:" + session + "|1");
        return
        [
            "cpu/temperature | CPU | CPU温度 | Unavailable: PawnIOドライバが未導入です",
            "/gpu/0/temperature/0 | Test GPU A | Core | 61.25 ℃",
            "/gpu/0/temperature/1 | Test GPU A | Hot Spot | Unavailable: センサーが値を返していません",
            "/gpu/1/temperature | Test GPU B | 温度 | Unavailable: 対応する温度センサーがありません",
            ssd + "/temperature | Test SSD | 温度 | 37 ℃",
            ssd + "/life | Test SSD | 残り寿命 | 96 %",
            ssd + "/smart/5 | Test SSD | SMART 5 Reallocated Sectors | 3",
            ssd + "/smart/194 | Test SSD | SMART 194 Temperature | 37",
            usb + "/temperature | Test USB Disk | 温度 | Unavailable: 温度未対応・取得不能",
            usb + "/life | Test USB Disk | 残り寿命 | Unavailable: 寿命情報未対応・取得不能",
            usb + "/smart | Test USB Disk | SMART属性 | Unavailable: 属性を取得できません。未対応または接続経路の制限",
        ];
    }

    [X64Fact]
    public void ServiceUnderWineRelaysTwoSessionsComputedFromHardwareFile()
    {
        var start = new ProcessStartInfo("bash", [Path.Combine(Root, "stubs/run-under-wine.sh"), "2", "2"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["HARDWARE_FILE"] = Path.Combine(Root, "tests/DesktopGadget.Tests/hardware.json") },
        };
        using var script = Process.Start(start)!;
        var errors = script.StandardError.ReadToEndAsync();
        string[] lines = script.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(script.WaitForExit(TimeSpan.FromMinutes(10)));
        Assert.True(script.ExitCode == 0, string.Join('\n', lines) + errors.Result);

        var readies = lines.Select((line, at) => (line, at)).Where(l => l.line.StartsWith("READY ")).ToArray();
        Assert.Equal(2, readies.Length);
        foreach (var (ready, at) in readies)
        {
            string session = ready.Split(' ')[1];
            var sessionLines = lines.Skip(at + 1).TakeWhile(l => !l.StartsWith("STOPPED ")).ToList();
            Assert.Matches("^STOPPED " + session + " [0-9]+$", lines[at + 1 + sessionLines.Count]);
            var headers = sessionLines.Select((line, index) => (line, index)).Where(l => l.line.StartsWith('#')).ToArray();
            Assert.True(headers.Length >= 2, string.Join('\n', sessionLines));
            for (int i = 0; i < headers.Length; i++)
            {
                Assert.Matches("^#" + (i + 1) + " CollectorCpuTicks=[0-9]+$", headers[i].line);
                Assert.Equal(Expected(session), sessionLines.Skip(headers[i].index + 1).TakeWhile(l => !l.StartsWith('#')).Select(l => l.Trim()));
            }
        }
        Assert.NotEqual(readies[0].line.Split(' ')[1], readies[1].line.Split(' ')[1]);
        Assert.DoesNotContain("Unhandled exception", File.ReadAllText(Path.Combine(Root, "obj/wine/wine.log")));
        // No Windows program and no wineserver is left running (an exited one not yet reaped is no matter).
        using var left = Process.Start(new ProcessStartInfo("ps", ["-eo", "stat=,args="]) { RedirectStandardOutput = true })!;
        Assert.DoesNotContain(left.StandardOutput.ReadToEnd().Split('\n'),
            line => !line.StartsWith('Z') && System.Text.RegularExpressions.Regex.IsMatch(line, @"\.exe|wineserver"));
    }
}
