namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "3429B36B34ABBE703E41102797001B346B507E6B1C11FBAA8C10E853C1CDEC2B";
}
}
