namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "984CAB0C6A575B1F1597C217A5C856B7DB060F2737685A0DC9816D40E3A1E965";
}
}
