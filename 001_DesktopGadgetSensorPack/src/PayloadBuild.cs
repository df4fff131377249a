namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "2CE7149826455EA6CAE2AEF043D8BAD65F2748EE7619392B47BEFE58C077FF38";
}
}
