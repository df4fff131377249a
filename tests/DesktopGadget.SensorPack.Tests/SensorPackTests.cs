using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using DesktopGadget.SensorPack;
using Xunit;

namespace DesktopGadget.SensorPack.Tests {
public class ServicePayloadTests {
  [Fact]
  public void VerifyAcceptsEmbeddedArchive() {
    ServicePayload.Verify();
  }

  [Fact]
  public void ExtractWritesFilesAndManifestOnce() {
    string folder = Path.Combine(Path.GetTempPath(), "sensor-payload-" + Guid.NewGuid().ToString("N"));
    try {
      string manifestHash = ServicePayload.Extract(folder);

      string[] expected;
      using (var archive = typeof(ServicePayload).Assembly.GetManifestResourceStream("SensorServicePayload.zip"))
      using (var zip = new ZipArchive(archive, ZipArchiveMode.Read)) {
        expected = zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
      }
      string manifest = Path.Combine(folder, "payload-sha256.json");
      var entries = new JavaScriptSerializer().Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(manifest));
      Assert.Equal(expected, entries.Select(e => e["path"]).OrderBy(n => n, StringComparer.Ordinal));
      foreach (var entry in entries) {
        using (var file = File.OpenRead(Path.Combine(folder, entry["path"]))) Assert.Equal(PawnIo.Hash(file), entry["sha256"]);
      }
      Assert.Equal(
        expected.Concat(new[] { "payload-sha256.json" }).OrderBy(n => n, StringComparer.Ordinal),
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(n => n, StringComparer.Ordinal)
      );
      using (var file = File.OpenRead(manifest)) Assert.Equal(PawnIo.Hash(file), manifestHash);

      Assert.Throws<IOException>(() => ServicePayload.Extract(folder));
    } finally {
      Directory.Delete(folder, true);
    }
  }
}

public class PawnIoTests {
  [Theory]
  [InlineData(null)]
  [InlineData(@"C:\Drivers\PawnIO.sys")]
  public void EnsureAvailableRefusesUnverifiedDriver(string imagePath) {
    string name = @"Software\DesktopGadgetTests\" + Guid.NewGuid().ToString("N");
    var culture = Thread.CurrentThread.CurrentUICulture;
    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
    try {
      using (var machine = Registry.CurrentUser.CreateSubKey(name)) {
        using (var service = machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO")) {
          if (imagePath != null) service.SetValue("ImagePath", imagePath);
        }
        var error = Assert.Throws<InvalidOperationException>(() => PawnIo.EnsureAvailable(machine, Path.GetTempPath()));
        Assert.Contains("could not be verified", error.Message);
      }
    } finally {
      Thread.CurrentThread.CurrentUICulture = culture;
      Registry.CurrentUser.DeleteSubKeyTree(name, false);
    }
  }
}
}
