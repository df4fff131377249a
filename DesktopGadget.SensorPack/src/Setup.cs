using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DesktopGadget.SensorPack {
internal static class Setup {
  const string ServiceName = "DesktopGadgetHardware";
  const string ServiceKey = @"SOFTWARE\DesktopGadget\HardwareService";
  const string Title = "DesktopGadget Sensor Pack";

  [STAThread]
  static int Main() {
    try {
      return Install();
    } catch (Exception ex) {
      MessageBox.Show(ex.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 2;
    }
  }

  static int Install() {
    ServicePayload.Verify();
    string root = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
      "DesktopGadget"
    );
    Directory.CreateDirectory(root);
    MachineInstall.EnsureProtectedDirectory(root);
    int driver = PawnIo.EnsureAvailable(Registry.LocalMachine, root);
    if (driver == 1) return 1;
    string folder = Path.Combine(root, "HardwareService");
    using (var key = Registry.LocalMachine.CreateSubKey(ServiceKey)) {
      if (Directory.Exists(folder)) {
        ServicePayload.VerifyInstalled(folder, key.GetValue("ManifestSha256") as string);
        StopService();
        Directory.Delete(folder, true);
      }
      key.SetValue("ManifestSha256", ServicePayload.Extract(folder));
      key.SetValue("AllowedUserSid", WindowsIdentity.GetCurrent().User.Value);
    }
    string registration = ServiceName + " binPath= \"\\\"" +
      Path.Combine(folder, "DesktopGadget.HardwareProbe.exe") +
      "\\\" --service\" obj= LocalSystem start= auto";
    int code = Sc("create " + registration);
    // 1073: the service exists already, from an earlier installation.
    if (code == 1073) code = Sc("config " + registration);
    if (code == 0) code = Sc("start " + ServiceName);
    if (code != 0) {
      throw new InvalidOperationException(
        Text("センサーサービスを登録または開始できませんでした。", "Setup could not register or start the sensor service.") +
        " (sc: " + code.ToString(CultureInfo.InvariantCulture) + ")"
      );
    }
    return driver;
  }

  static void StopService() {
    if (!Array.Exists(ServiceController.GetServices(), s => s.ServiceName == ServiceName)) return;
    using (var service = new ServiceController(ServiceName)) {
      if (service.Status == ServiceControllerStatus.Stopped) return;
      service.Stop();
      service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }
  }

  static int Sc(string arguments) {
    var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments) {
      UseShellExecute = false,
      CreateNoWindow = true
    };
    using (var sc = Process.Start(start)) {
      sc.WaitForExit();
      return sc.ExitCode;
    }
  }

  internal static string Text(string ja, string en) {
    return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? ja : en;
  }

  internal static bool ConfirmDriver() {
    return MessageBox.Show(
      Text(
        "CPU温度の取得には署名付きのPawnIOドライバが必要です。公式リリースからダウンロードしてインストールしますか？",
        "Reading CPU temperatures needs the signed PawnIO driver. Download and install it from its official release?"
      ),
      Title,
      MessageBoxButtons.YesNo,
      MessageBoxIcon.Question
    ) == DialogResult.Yes;
  }

  internal static int RunDriverInstallation(Func<int> install) {
    while (true) {
      try {
        return install();
      } catch (IOException ex) {
        if (MessageBox.Show(ex.Message, Title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel) return 1;
      }
    }
  }
}
}
