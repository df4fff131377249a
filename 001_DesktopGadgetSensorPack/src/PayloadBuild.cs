namespace DesktopGadget.SensorPack {
internal static class PayloadBuild {
  internal const string ArchiveSha256 = "93620A64027206F2C87A22098C00F00E0AABA01449C25D4791DF00713F555C22";
}
}
