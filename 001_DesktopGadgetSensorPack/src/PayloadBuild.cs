namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "FEE1C7832D1FC181B2748CF056AF0FCF11AEC7E6539825E4E040104E107D2DD4";
}
}
