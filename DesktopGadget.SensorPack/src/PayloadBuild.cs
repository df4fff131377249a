namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "A661D0F4E873DB1445561EB5FF128193E0316AF96F0296021A59CCDDA5BB8CEB";
}
}
