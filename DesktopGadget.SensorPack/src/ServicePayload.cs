using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DesktopGadget.SensorPack {
internal static class ServicePayload {
  const string Manifest = "payload-sha256.json";
  const int MaximumFiles = 600;
  const long MaximumFileBytes = 104857600;
  const long MaximumPayloadBytes = 262144000;

  public static void Verify() {
    ReadPackage(null);
  }

  public static string Extract(string destination) {
    return ReadPackage(destination);
  }

  static string ReadPackage(string destination) {
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var hashes = new List<Entry>();
    using (var archive = Open()) {
      if (PawnIo.Hash(archive) != PayloadBuild.ArchiveSha256) {
        throw new InvalidDataException(
          "The embedded sensor service did not pass its integrity check."
        );
      }
      archive.Position = 0;
      using (var zip = new ZipArchive(archive, ZipArchiveMode.Read)) {
        if (zip.Entries.Count < 3 || zip.Entries.Count > MaximumFiles) {
          throw new InvalidDataException(
            "Unexpected sensor service file count."
          );
        }
        long total = 0;
        foreach (var item in zip.Entries) {
          string path = CanonicalName(item.FullName);
          if (
            !seen.Add(path) || item.Length < 0 ||
            item.Length > MaximumFileBytes
          ) {
            throw new InvalidDataException(
              "Unexpected sensor package contents."
            );
          }
          total += item.Length;
          if (total > MaximumPayloadBytes) {
            throw new InvalidDataException(
              "The sensor package is too large."
            );
          }
          if (destination != null) {
            string output = Within(destination, path);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            using (var input = item.Open())
            using (var file = File.Open(
        output,
        FileMode.CreateNew,
        FileAccess.ReadWrite,
        FileShare.None
      )) {
              input.CopyTo(file);
              if (file.Length != item.Length) {
                throw new InvalidDataException(
                  "An installed sensor file has the wrong size."
                );
              }
              file.Flush(true);
              file.Position = 0;
              hashes.Add(new Entry {
                path = path,
                sha256 = PawnIo.Hash(file)
              });
            }
          }
        }
      }
    }
    RequireServiceFiles(seen);
    if (destination == null) return null;
    string manifest = Within(destination, Manifest);
    if (seen.Contains(Manifest)) {
      throw new InvalidDataException(
        "A sensor manifest cannot include itself."
      );
    }
    string text = new JavaScriptSerializer().Serialize(hashes);
    using (var stream = File.Open(
      manifest,
      FileMode.CreateNew,
      FileAccess.ReadWrite,
      FileShare.None
    )) {
      byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
      stream.Write(bytes, 0, bytes.Length);
      stream.Flush(true);
      stream.Position = 0;
      return PawnIo.Hash(stream);
    }
  }

  static void RequireServiceFiles(HashSet<string> seen) {
    if (
      !seen.Contains("DesktopGadget.HardwareProbe.exe") ||
      !seen.Contains("DesktopGadget.HardwareProbe.dll") ||
      !seen.Contains("THIRD_PARTY_NOTICES.md")
    ) {
      throw new InvalidDataException(
        "The sensor package is incomplete."
      );
    }
  }

  public static void VerifyInstalled(string directory, string expectedManifestHash) {
    string manifest = Within(directory, Manifest);
    MachineInstall.EnsureProtectedFile(manifest);
    Entry[] entries;
    using (var file = File.OpenRead(manifest)) {
      if (
        file.Length > 262144 ||
        PawnIo.Hash(file) != expectedManifestHash
      ) {
        throw new InvalidDataException(
          "An existing sensor service manifest failed verification."
        );
      }
      file.Position = 0;
      using (var reader = new StreamReader(
        file,
        System.Text.Encoding.UTF8
      )) {
        entries = new JavaScriptSerializer().Deserialize<Entry[]>(
          reader.ReadToEnd()
        );
      }
    }
    if (
      entries == null ||
      entries.Length < 3 ||
      entries.Length > MaximumFiles
    ) throw new InvalidDataException(
      "Unexpected existing sensor service manifest."
    );
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    long total = 0;
    foreach (var item in entries) {
      string path = CanonicalName(item.path);
      if (
        !seen.Add(path) ||
        !Regex.IsMatch(item.sha256 ?? "", @"\A[A-F0-9]{64}\z")
      ) throw new InvalidDataException(
        "Unexpected existing sensor service file declaration."
      );
      string output = Within(directory, path);
      MachineInstall.EnsureProtectedFile(output);
      using (var file = File.OpenRead(output)) {
        total += file.Length;
        if (
          file.Length > MaximumFileBytes ||
          total > MaximumPayloadBytes ||
          PawnIo.Hash(file) != item.sha256
        ) throw new InvalidDataException(
          "An existing sensor service file failed verification."
        );
      }
    }
    RequireServiceFiles(seen);
    seen.Add(Manifest);
    seen.Add("last-session.json");
    seen.Add("Install-HardwareService.ps1");
    var folders = new Stack<DirectoryInfo>();
    folders.Push(new DirectoryInfo(directory));
    while (folders.Count > 0) {
      foreach (var item in folders.Pop().EnumerateFileSystemInfos()) {
        if ((item.Attributes & FileAttributes.ReparsePoint) != 0) {
          throw new InvalidDataException(
            "An existing sensor service path is a link."
          );
        }
        var folder = item as DirectoryInfo;
        if (folder != null) {
          MachineInstall.EnsureProtectedDirectory(folder.FullName);
          folders.Push(folder);
        } else if (!seen.Contains(
          item.FullName.Substring(directory.Length + 1).Replace('\\', '/')
        )) {
          throw new InvalidDataException(
            "An existing sensor service folder contains undeclared files."
          );
        }
      }
    }
  }

  static string CanonicalName(string name) {
    name = (name ?? "").Replace('\\', '/');
    if (!Regex.IsMatch(name, @"\A[A-Za-z0-9._+-]+(?:/[A-Za-z0-9._+-]+)*\z")) {
      throw new InvalidDataException("Unexpected sensor package filename.");
    }
    foreach (string part in name.Split('/')) {
      if (
        part.EndsWith(".", StringComparison.Ordinal) ||
        Regex.IsMatch(
          part,
          @"\A(?:CON|PRN|AUX|NUL|(?:COM|LPT)[0-9])(?:\.|\z)",
          RegexOptions.IgnoreCase
        )
      ) throw new InvalidDataException(
        "Unexpected sensor package filename."
      );
    }
    return name;
  }

  static string Within(string directory, string name) {
    string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
    string result = Path.GetFullPath(Path.Combine(root, name));
    if (!result.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
      throw new InvalidDataException("Unexpected sensor package destination.");
    }
    return result;
  }

  static Stream Open() {
    Stream stream = Assembly.GetExecutingAssembly()
      .GetManifestResourceStream("SensorServicePayload.zip");
    if (stream == null) throw new InvalidDataException(
      "The embedded sensor service is missing."
    );
    return stream;
  }

  sealed class Entry {
    public string path { get; set; }
    public string sha256 { get; set; }
  }
}
}
