using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace DesktopGadget.SensorPack {
internal static class PawnIo {
  const string DownloadUrl = "https://github.com/namazso/PawnIO.Setup/releases/download/2.2.0/PawnIO_setup.exe";
  const string SetupHash = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";
  const string OfficialDriverHash = "FCA6E7D58B0CF38DBB913A2B9E532F48629145D395F454B16A9F58E97B8D3940";
  const int SetupBytes = 3410960;
  enum Driver { Absent = 0, Ready = 1, RestartRequired = 2, Other = 3 }
  const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\PawnIO";

  public static int EnsureAvailable(RegistryKey machine, string protectedRoot) {
    var state = Inspect(machine);
    if (state == Driver.Ready) return 0;
    if (state == Driver.RestartRequired) return 10;
    if (state == Driver.Other) {
      throw new InvalidOperationException(Setup.Text("既存のPawnIOは動作確認済みの署名付きOfficial 2.2.0として確認できませんでした。公式の導入案内を確認してください。", "The existing PawnIO installation could not be verified as the tested signed Official 2.2.0. See the official setup guide."));
    }
    if (!Setup.ConfirmDriver()) return 1;
    return Setup.RunDriverInstallation(() => InstallDriver(machine, protectedRoot));
  }

  static int InstallDriver(RegistryKey machine, string protectedRoot) {
    string setup = Path.Combine(protectedRoot, "PawnIO-setup-" + Guid.NewGuid().ToString("N") + ".exe");
    int exitCode;
    try {
      try {
        Download(setup);
      } catch (WebException ex) {
        if (
          ex.Status != WebExceptionStatus.SecureChannelFailure &&
          ex.Status != WebExceptionStatus.TrustFailure
        ) throw;
        throw new IOException(Setup.Text(
          "PawnIOの公式配布元に安全に接続できませんでした。Windowsの日時と、ブラウザーからGitHubに接続できるかを確認してから再試行してください。",
          "Setup could not securely connect to the official PawnIO download. Check the Windows date and time and whether GitHub opens in your browser, then try again."
        ), ex);
      }
      using (var stream = File.Open(
        setup,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read
      )) {
        if (stream.Length != SetupBytes || Hash(stream) != SetupHash) {
          throw new InvalidDataException("The official PawnIO setup file did not pass verification.");
        }
        var start = new ProcessStartInfo(setup) {
          Arguments = "-install -silent",
          UseShellExecute = false,
          WorkingDirectory = Environment.SystemDirectory
        };
        using (var installer = Process.Start(start)) {
          if (installer == null) throw new IOException("PawnIO setup could not be started.");
          installer.WaitForExit();
          exitCode = installer.ExitCode;
        }
      }
      var state = Inspect(machine);
      if (
        state != Driver.Other &&
        (exitCode == 3010 || exitCode == 1641)
      ) return 10;
      if (state == Driver.RestartRequired) return 10;
      if (exitCode == 1223) return 1;
      if (exitCode != 0 || state != Driver.Ready) {
        throw new InvalidOperationException(
          Setup.Text("PawnIOの署名付きOfficial版の導入を確認できませんでした。", "Setup could not confirm installation of the signed PawnIO Official edition.") +
          " (PawnIO: " + exitCode.ToString(CultureInfo.InvariantCulture) + ")"
        );
      }
      return 0;
    } finally { File.Delete(setup); }
  }

  static Driver Inspect(RegistryKey machine) {
    using (var key = machine.OpenSubKey(ServiceKey)) {
      if (key == null) return Driver.Absent;
      var value = key.GetValue("ImagePath") as string;
      if (string.IsNullOrEmpty(value)) return Driver.Other;
      string windows = Environment.GetFolderPath(
        Environment.SpecialFolder.Windows
      );
      if (value.StartsWith(
        @"\SystemRoot\",
        StringComparison.OrdinalIgnoreCase
      )) {
        value = Path.Combine(
          windows,
          value.Substring(@"\SystemRoot\".Length)
        );
      }
      string storeRoot = Path.Combine(
        Environment.SystemDirectory,
        @"DriverStore\FileRepository"
      );
      if (
        !Regex.IsMatch(
          value,
          "\\A" + Regex.Escape(storeRoot + @"\") +
          @"pawnio\.inf_amd64_[a-f0-9]+\\PawnIO\.sys\z",
          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        ) ||
        !File.Exists(value)
      ) return Driver.Other;
      using (var stream = File.OpenRead(value)) {
        if (stream.Length != 136504 || Hash(stream) != OfficialDriverHash) {
          return Driver.Other;
        }
      }
      using (var service = new ServiceController("PawnIO")) {
        return service.Status == ServiceControllerStatus.Running ? Driver.Ready : Driver.RestartRequired;
      }
    }
  }

  static void Download(string path) {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
    var uri = new Uri(DownloadUrl);
    for (int redirects = 0; redirects < 4; redirects++) {
      if (
        uri.Scheme != Uri.UriSchemeHttps ||
        !uri.IsDefaultPort ||
        uri.Host != "github.com" &&
        uri.Host != "release-assets.githubusercontent.com"
      ) throw new IOException("Unexpected PawnIO download address.");
      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.AllowAutoRedirect = false;
      request.Timeout = 30000;
      request.ReadWriteTimeout = 15000;
      request.UserAgent = "DesktopGadget-Sensor-Pack/2.0.4";
      using (var response = (HttpWebResponse)request.GetResponse()) {
        if (
          (int)response.StatusCode >= 300 &&
          (int)response.StatusCode < 400
        ) {
          uri = new Uri(uri, response.Headers[
            HttpResponseHeader.Location
          ]);
          continue;
        }
        if (
          response.StatusCode != HttpStatusCode.OK ||
          response.ContentLength != SetupBytes
        ) throw new IOException("Unexpected PawnIO download size.");
        using (var input = response.GetResponseStream())
        using (var output = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
          var buffer = new byte[32768];
          int remaining = SetupBytes;
          var timer = Stopwatch.StartNew();
          while (remaining > 0) {
            int read = input.Read(
              buffer,
              0,
              Math.Min(remaining, buffer.Length)
            );
            if (
              read == 0 ||
              timer.Elapsed > TimeSpan.FromMinutes(2)
            ) throw new IOException(
              "The PawnIO download did not finish."
            );
            output.Write(buffer, 0, read);
            remaining -= read;
          }
          if (input.ReadByte() != -1) throw new IOException(
            "Unexpected trailing PawnIO data."
          );
        }
        return;
      }
    }
    throw new IOException("Too many PawnIO download redirects.");
  }

  internal static string Hash(Stream stream) {
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
  }
}
}
