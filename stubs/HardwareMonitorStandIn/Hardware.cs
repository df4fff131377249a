// STAND-IN for the hardware libraries LibreHardwareMonitorLib and DiskInfoToolkit, which the package
// registry does not serve. It reads no device: Computer.Open reports the hardware described in
// hardware.json in the program's folder (no file: no hardware). Only the members that the collector
// (DesktopGadget.HardwareProbe/src/Program.cs) calls are here. The file's form:
// { "cpu": [PART], "gpu": [PART], "storage": [DISK] }
// PART: { "name": "…", "sensors": [{ "name": "…", "type": "Temperature", "value": 41.5 }] } (value may be null)
// DISK: { "name": "…", "serial": "…", "driveNumber": 0, "temperature": 35, "life": 97,
//         "smart": [{ "id": 5, "name": "…", "raw": 0 }] } (serial, temperature and life may be null)
using System.Text.Json;
using System.Text.Json.Serialization;
using DiskInfoToolkit;
using LibreHardwareMonitor.Hardware.Storage;

namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Temperature, Load, Clock, Fan }

    public sealed class Identifier(params string[] parts)
    {
        public override string ToString() => "/" + string.Join('/', parts);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        Identifier Identifier { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        string Name { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public sealed class Computer
    {
        static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        readonly List<IHardware> hardware = [];

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public IList<IHardware> Hardware => hardware;

        /// <summary>Lists the enabled kinds of hardware that hardware.json describes.</summary>
        public void Open()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "hardware.json");
            if (!File.Exists(path)) return;
            var file = JsonSerializer.Deserialize<HardwareFile>(File.ReadAllBytes(path), Json)
                ?? throw new InvalidDataException("Empty hardware file");
            if (IsCpuEnabled) AddParts("cpu", file.Cpu);
            if (IsGpuEnabled) AddParts("gpu", file.Gpu);
            if (IsStorageEnabled)
                hardware.AddRange((file.Storage ?? []).Select((disk, index) => new StorageDevice(disk, new Identifier("storage", index.ToString()))));
        }

        public void Close() => hardware.Clear();

        void AddParts(string kind, PartFile[]? parts)
        {
            foreach (var (part, index) in (parts ?? []).Select((part, index) => (part, index)))
            {
                var id = new Identifier(kind, index.ToString());
                var sensors = (part.Sensors ?? []).Select((s, i) => (ISensor)new Sensor(s.Name, s.Type,
                    new Identifier(kind, index.ToString(), s.Type.ToString().ToLowerInvariant(), i.ToString()), s.Value)).ToArray();
                hardware.Add(new Part(part.Name, id, sensors));
            }
        }
    }

    sealed record Sensor(string Name, SensorType SensorType, Identifier Identifier, float? Value) : ISensor;

    sealed record Part(string Name, Identifier Identifier, ISensor[] Sensors) : IHardware
    {
        public void Update() { }
    }

    sealed record SensorFile(string Name, SensorType Type, float? Value);
    sealed record PartFile(string Name, SensorFile[]? Sensors);
    sealed record AttributeFile(byte Id, string Name, ulong Raw);
    sealed record DiskFile(string Name, string? Serial, int DriveNumber, int? Temperature, int? Life, AttributeFile[]? Smart);
    sealed record HardwareFile(PartFile[]? Cpu, PartFile[]? Gpu, DiskFile[]? Storage);
}

namespace LibreHardwareMonitor.Hardware.Storage
{
    public sealed class StorageDevice : IHardware
    {
        internal StorageDevice(DiskFile disk, Identifier identifier)
        {
            Name = disk.Name;
            Identifier = identifier;
            Storage = new StorageInfo(disk.Serial ?? "", disk.DriveNumber, new SmartInfo(disk.Temperature, disk.Life));
            Attributes = (disk.Smart ?? []).Select(a => new SmartAttribute(a.Id, a.Name, new SmartEntry(new SmartValue(a.Raw)))).ToArray();
        }

        public string Name { get; }
        public Identifier Identifier { get; }
        public ISensor[] Sensors => [];
        public StorageInfo Storage { get; }
        public IReadOnlyList<SmartAttribute> Attributes { get; }
        public void Update() { }
    }

    public sealed record SmartAttribute(byte Id, string Name, SmartEntry Attribute);
}

namespace DiskInfoToolkit
{
    public sealed record StorageInfo(string SerialNumber, int DriveNumber, SmartInfo Smart);
    public sealed record SmartInfo(int? Temperature, int? Life);
    public sealed record SmartEntry(SmartValue Attribute);
    public sealed record SmartValue(ulong RawValueULong);
}
