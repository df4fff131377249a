using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DesktopGadget.SensorPack {
internal static class MachineInstall {
  const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  // Write, delete and permission rights, with GENERIC_ALL and GENERIC_WRITE as they appear raw.
  const FileSystemRights WriteRights =
    FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
    FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000;

  public static void EnsureProtectedFile(string path) {
    var file = new FileInfo(path);
    Ensure(file, file.Exists ? file.GetAccessControl() : null);
  }

  public static void EnsureProtectedDirectory(string path) {
    var directory = new DirectoryInfo(path);
    Ensure(directory, directory.Exists ? directory.GetAccessControl() : null);
  }

  static void Ensure(FileSystemInfo item, FileSystemSecurity security) {
    if (
      security == null ||
      (item.Attributes & FileAttributes.ReparsePoint) != 0 ||
      !Trusted(security.GetOwner(typeof(SecurityIdentifier)))
    ) throw new InvalidDataException("A sensor service path is not protected: " + item.FullName);
    foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
      // An inherit-only rule grants nothing on the path itself.
      if (
        rule.AccessControlType == AccessControlType.Allow &&
        (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
        (rule.FileSystemRights & WriteRights) != 0 &&
        !Trusted(rule.IdentityReference)
      ) throw new InvalidDataException("A sensor service path is not protected: " + item.FullName);
    }
  }

  static bool Trusted(IdentityReference identity) {
    var sid = identity as SecurityIdentifier;
    return sid != null && (
      sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
      sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
      sid.Value == TrustedInstaller
    );
  }
}
}
