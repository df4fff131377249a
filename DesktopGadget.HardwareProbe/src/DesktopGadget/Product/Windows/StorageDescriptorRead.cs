/*
 * Reads storage-device descriptors through \\.\PhysicalDriveN handles and turns them into hashed
 * identities and a coarse health state. ReadSensorIdentities hashes several spellings of the
 * descriptor's model and serial, and of NVMe identify-controller data, into 24-hex-digit "sensor."
 * aliases. SensorIdentity exposes those aliases. ReadSmartState first requires the caller's alias
 * to be among them, then issues the ATA predict-failure or NVMe health-log query and passes the
 * raw reply to the matching Parse method. UsbBridgeIdentity hashes vendor, model and serial into a
 * single "bridge." identity.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DesktopGadget.Product.Windows;

public static class StorageDescriptorRead
{
    const uint StorageQueryProperty = 0x002D1400, StoragePredictFailure = 0x002D1100;
    const uint AtaBus = 3, SataBus = 0x0B, NvmeBus = 0x11, NvmeProtocol = 3, NvmeLogPage = 2, NvmeHealthInformation = 2;
    const int ProtocolDataOffset = 8, ProtocolDataHeaderBytes = 40, ProtocolDescriptorBytes = 48, NvmeHealthLogBytes = 512, PredictFailureBytes = 516;
    const byte NvmeKnownWarningBits = 0b1_1111, NvmeCriticalBits = 0b1_1100;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll"), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, [Out] byte[] output, int outputSize, out int returned, nint overlapped);
    internal static string? SensorIdentity(int index)
    {
        if (!OperatingSystem.IsWindows() || index < 0 || index > 31) return null;
        using var handle = CreateFileW($@"\\.\PhysicalDrive{index}", 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) return null;
        var identity = ReadSensorIdentities(handle);
        return identity is null ? null : string.Join(';', identity.Value.identities);
    }
    internal static (int? health, string? physicalIdentity)? ReadSmartState(int index, string expectedSensorId)
    {
        // expectedSensorId must be exactly the 24 hex digits that follow "sensor." in an alias; it
        // is matched ordinally against the uppercase hex that Add produces.
        if (!OperatingSystem.IsWindows() || index < 0 || index > 31 || expectedSensorId.Length != 24 || !expectedSensorId.All(char.IsAsciiHexDigit)) return null;
        using var handle = CreateFileW($@"\\.\PhysicalDrive{index}", 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) return null;
        var expectedAlias = "sensor." + expectedSensorId;
        var storage = ReadSensorIdentities(handle, expectedAlias);
        // Returns null on a failed read, a null physical identity, or a drive whose aliases lack
        // the expected one, so health is not read from a different disk now at that index.
        if (storage is not ({ } identities, var rawBus, { } physicalIdentity) || !identities.Contains(expectedAlias)) return null;
        if (rawBus is AtaBus or SataBus)
        {
            var failure = new byte[PredictFailureBytes];
            return (DeviceIoControl(handle, StoragePredictFailure, [], 0, failure, failure.Length, out int failureBytes, 0)
                ? ParsePredictFailure(failure, failureBytes) : null, physicalIdentity);
        }
        // StorageDeviceProtocolSpecificProperty + NVMe SMART/health input.
        var query = new byte[ProtocolDataOffset + ProtocolDataHeaderBytes + NvmeHealthLogBytes];
        // Layout: property id at byte 0, query type left zero at byte 4, then from byte 8 the
        // protocol, data type and log id, data offset 40 (relative to byte 8) and length 512, for
        // 8 + 40 + 512 = 560 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(0), 50);
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(ProtocolDataOffset), NvmeProtocol);
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(ProtocolDataOffset + 4), NvmeLogPage);
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(ProtocolDataOffset + 8), NvmeHealthInformation);
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(ProtocolDataOffset + 16), ProtocolDataHeaderBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(query.AsSpan(ProtocolDataOffset + 20), NvmeHealthLogBytes);
        var buffer = new byte[query.Length];
        return (DeviceIoControl(handle, StorageQueryProperty, query, query.Length, buffer, buffer.Length, out int bytes, 0)
            ? ParseNvmeSmartState(buffer, bytes) : null, physicalIdentity);
    }
    internal static int? ParseNvmeSmartState(ReadOnlySpan<byte> response, int bytes)
    {
        // The reply must start with version and size both 48, echo the NVMe protocol and log-page
        // type, and carry at least 560 bytes that fit inside the span.
        if (bytes < ProtocolDataOffset + ProtocolDataHeaderBytes + NvmeHealthLogBytes || bytes > response.Length
            || BinaryPrimitives.ReadUInt32LittleEndian(response) != ProtocolDescriptorBytes
            || BinaryPrimitives.ReadUInt32LittleEndian(response[4..]) != ProtocolDescriptorBytes
            || BinaryPrimitives.ReadUInt32LittleEndian(response[8..]) != NvmeProtocol
            || BinaryPrimitives.ReadUInt32LittleEndian(response[12..]) != NvmeLogPage) return null;
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(response[24..]);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(response[28..]);
        // The data offset counts from byte 8, and the sum is taken in ulong so a huge offset or
        // length cannot wrap. Example: offset 40 and length 512 give 8 + 40 + 512 = 560, the
        // smallest accepted.
        if (offset < ProtocolDataHeaderBytes || length < NvmeHealthLogBytes || (ulong)ProtocolDataOffset + offset + length > (uint)bytes) return null;
        var log = response.Slice(ProtocolDataOffset + (int)offset, NvmeHealthLogBytes);
        var critical = log[0];
        // An all-zero log counts as no data, and any bit above the five known warning bits rejects
        // the byte; both give null.
        if (log.IndexOfAnyExcept((byte)0) < 0 || (critical & ~NvmeKnownWarningBits) != 0) return null;
        // Any of bits 2–4 means Critical; otherwise a set bit 0 or 1 means Warning. Example: 0x01
        // gives Warning, 0x05 gives Critical, 0x00 gives Healthy.
        return (critical & NvmeCriticalBits) != 0 ? (int)DevicePowerState.Critical : critical != 0 ? (int)DevicePowerState.Warning : (int)DevicePowerState.Healthy;
    }
    /// <summary>
    /// Only a reply of exactly 516 bytes is read; a nonzero first 32-bit value, the predict-failure
    /// flag, maps to Critical and zero maps to Healthy.
    /// </summary>
    internal static int? ParsePredictFailure(ReadOnlySpan<byte> response, int bytes) =>
        bytes != PredictFailureBytes || bytes > response.Length ? null :
        BinaryPrimitives.ReadUInt32LittleEndian(response) == 0 ? (int)DevicePowerState.Healthy : (int)DevicePowerState.Critical;
    /// <summary>
    /// Setting expectedSmartAlias turns on strict mode: only ATA, SATA or NVMe buses, printable
    /// strings bounded by the descriptor's declared size, no NVMe lookup once the alias matches,
    /// and a physical identity.
    /// </summary>
    static (HashSet<string> identities, uint rawBus, string? physicalIdentity)? ReadSensorIdentities(SafeFileHandle handle, string? expectedSmartAlias = null)
    {
        var buffer = new byte[4096];
        // The zeroed 12-byte query returns the device descriptor; its string offsets at 12, 16 and
        // 24 must point past the first 36 bytes, and the bus field sits at 28.
        if (!DeviceIoControl(handle, StorageQueryProperty, new byte[12], 12, buffer, buffer.Length, out int bytes, 0)
            || bytes < 36 || bytes > buffer.Length) return null;
        var rawBus = BitConverter.ToUInt32(buffer, 28);
        string? Text(int offsetField)
        {
            var offset = BitConverter.ToUInt32(buffer, offsetField);
            if (offset < 36 || offset >= bytes) return null;
            var end = Array.IndexOf(buffer, (byte)0, (int)offset, Math.Min(256, bytes - (int)offset));
            // A string must end in a NUL within 256 bytes and within bytes; in strict mode any
            // byte outside space to '~' rejects it, otherwise only control characters do after
            // ASCII decoding.
            if (end < 0 || expectedSmartAlias is not null && buffer.AsSpan((int)offset, end - (int)offset).ContainsAnyExceptInRange((byte)' ', (byte)'~')) return null;
            var value = Encoding.ASCII.GetString(buffer, (int)offset, end - (int)offset);
            return value.Any(char.IsControl) ? null : value;
        }
        if (expectedSmartAlias is not null)
        {
            uint descriptorLength = BitConverter.ToUInt32(buffer, 0), descriptorSize = BitConverter.ToUInt32(buffer, 4);
            if (rawBus is not (AtaBus or SataBus or NvmeBus)
                || descriptorLength < 36 || descriptorSize < 36 || (ulong)descriptorSize > (uint)bytes) return null;
            // Text captures bytes, so narrowing it here, before any Text call, stops strings from
            // reaching past the declared descriptor size.
            bytes = (int)descriptorSize;
        }
        string? rawModel = Text(16);
        string? model = rawModel?.Trim();
        string? serialNumber = Text(24);
        if (string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(serialNumber)) return null;
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // Reverse the standard identify-device byte pairs.  Record the trimmed
        // forms as well as the descriptor's fixed-width form.
        string Swap(string value)
        {
            var chars = value.ToCharArray();
            for (int i = 0; i + 1 < chars.Length; i += 2)
            {
                (chars[i], chars[i + 1]) = (chars[i + 1], chars[i]);
            }
            return new string(chars);
        }
        void Add(string m, string sn)
        {
            if (string.IsNullOrWhiteSpace(sn)) return;
            // The alias is the first 24 uppercase hex digits of SHA-256 over "model|serial"; a
            // blank serial adds nothing, and repeated spellings collapse in the set.
            identities.Add("sensor." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(m + "|" + sn)))[..24]);
        }
        Add(model, serialNumber);
        Add(model, serialNumber.Trim());
        // Swap, trim, swap back strips padding that sits at the ends of the byte-swapped text.
        // Example: "BA C" swaps to "ABC ", trims to "ABC" and swaps back to "BAC".
        Add(model, Swap(Swap(serialNumber).Trim()));
        if (rawModel is not null)
        {
            Add(Swap(Swap(rawModel).Trim()), Swap(Swap(serialNumber).Trim()));
            Add(Swap(Swap(rawModel).Trim()), serialNumber.Trim());
        }
        Add(model + " ", serialNumber.Trim());
        if (rawBus is 7 or NvmeBus && (expectedSmartAlias is null || !identities.Contains(expectedSmartAlias)))
        {
            // Also record the model and serial from the NVMe identify-controller data.
            byte[] q = new byte[ProtocolDataOffset + ProtocolDataHeaderBytes + 4096];
            void Set(int o, uint v) => BitConverter.GetBytes(v).CopyTo(q, o);
            // The data offset is 40, and the length is q.Length − 48 = 4144 − 48 = 4096, so the
            // returned data fits after the 48-byte header.
            Set(0, 49); Set(8, 3); Set(12, 1); Set(16, 1); Set(24, 40); Set(28, (uint)(q.Length - 48));
            var answer = new byte[q.Length];
            if (DeviceIoControl(handle, StorageQueryProperty, q, q.Length, answer, answer.Length, out int answerBytes, 0)
                && answerBytes >= ProtocolDataOffset + ProtocolDataHeaderBytes + 64 && answerBytes <= answer.Length
                && BitConverter.ToUInt32(answer, 0) == ProtocolDescriptorBytes && BitConverter.ToUInt32(answer, 4) == ProtocolDescriptorBytes)
            {
                uint offset = BitConverter.ToUInt32(answer, 24), length = BitConverter.ToUInt32(answer, 28);
                // The bound offset ≤ answerBytes − 72 keeps the model read, which ends at offset +
                // 72, inside the reply.
                if (offset >= ProtocolDataHeaderBytes && offset <= (uint)(answerBytes - 72) && length >= 64 && (ulong)offset + 8 + length <= (uint)answerBytes)
                {
                    // Offsets count from byte 8, so +12 and +32 read the 20-byte serial and
                    // 40-byte model at bytes 4 and 24 of the identify data.
                    string nvmeSerial = Encoding.ASCII.GetString(answer, (int)offset + 12, 20).Trim();
                    string nvmeModel = Encoding.ASCII.GetString(answer, (int)offset + 32, 40).Trim();
                    if (!nvmeSerial.Any(char.IsControl) && !nvmeModel.Any(char.IsControl)) Add(nvmeModel, nvmeSerial);
                }
            }
        }
        // Full 64-digit hash of the trimmed serial alone, so it does not depend on which model
        // spelling matched.
        string? physicalIdentity = expectedSmartAlias is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("physical|" + serialNumber.Trim())));
        return (identities, rawBus, physicalIdentity);
    }
    public static string? UsbBridgeIdentity(int index)
    {
        if (!OperatingSystem.IsWindows() || index < 0 || index > 31) return null;
        using var handle = CreateFileW($@"\\.\PhysicalDrive{index}", 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) return null;
        var buffer = new byte[4096];
        return DeviceIoControl(handle, StorageQueryProperty, new byte[12], 12, buffer, buffer.Length, out int bytes, 0)
            ? ParseUsbBridgeIdentity(buffer, bytes) : null;
    }
    public static string? ParseUsbBridgeIdentity(byte[] buffer, int bytes)
    {
        // Accepts only 36 to 4096 bytes with bus value 7 and a declared size that fits; strings
        // here are bounded by bytes, not by that declared size.
        if (bytes < 36 || bytes > 4096 || bytes > buffer.Length || BitConverter.ToUInt32(buffer, 28) != 7
            || BitConverter.ToUInt32(buffer, 0) < 36 || BitConverter.ToUInt32(buffer, 4) < 36
            || BitConverter.ToUInt32(buffer, 4) > (uint)bytes) return null;
        string? Text(int field)
        {
            var offset = BitConverter.ToUInt32(buffer, field);
            if (offset < 36 || offset >= bytes) return null;
            var end = Array.IndexOf(buffer, (byte)0, (int)offset, Math.Min(256, bytes - (int)offset));
            return end < 0 || buffer.AsSpan((int)offset, end - (int)offset).ContainsAnyExceptInRange((byte)' ', (byte)'~')
                ? null : Encoding.ASCII.GetString(buffer, (int)offset, end - (int)offset).Trim();
        }
        var vendor = Text(12); var model = Text(16); var serial = Text(24);
        return string.IsNullOrWhiteSpace(model) || string.IsNullOrWhiteSpace(serial) ? null
            : "bridge." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(vendor + "\n" + model + "\n" + serial)));
    }
}
