namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "40CDE5F0D406FB38638ADC6C3A19E9ECAB509007BE13E83F3B5B96619DD7D90F";
}
}
