namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "D2EA2E1CC9B6AFF6CC9C5426D3E5E0BF14BA695C9AF1C9E484C0448FAE9C778F";
}
}
