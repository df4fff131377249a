/*
 * Collects CPU/GPU temperatures and disk temperature and SMART data, and streams them as
 * newline-delimited JSON snapshots to a parent process over a named pipe. In pipe mode, Run
 * connects, checks that the pipe server's process id matches the given parent pid, joins a named
 * job object, then completes a READY/START handshake that supplies the session id. A background
 * reader cancels the shared token on STOP or end of stream. The main loop runs about once per
 * second, rescans storage at most every 30 seconds, and reuses the cached storage readings between
 * scans. Exit codes are 0 on normal exit, 2 for bad arguments or handshake, and 3 when the pipe,
 * pid or job checks fail.
 */
#pragma warning disable CA1416
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;
using Microsoft.Win32;
using System.Management;
using DesktopGadget.Contracts;
using DesktopGadget.Product.Windows;
using DiskInfoToolkit;
using System.ServiceProcess;

static async Task<int> Run(string[] args)
{
    // Service mode hands control to the service host and returns 0 once it stops.
    if (args.Length == 1 && args[0] == "--service")
    {
        ServiceBase.Run(new HardwareService());
        return 0;
    }
    // Requires exactly "--pipe", a 32-hex-digit GUID in "N" format that names both the pipe and
    // the job, and the parent pid.
    if (args.Length != 3 || args[0] != "--pipe" ||
        !Guid.TryParseExact(args[1], "N", out Guid channel) || !int.TryParse(args[2], out int parentPid))
        return 2;

    using var connection = new NamedPipeClientStream(
        ".", "DesktopGadget.Hardware." + channel.ToString("N"), PipeDirection.InOut,
        PipeOptions.Asynchronous, TokenImpersonationLevel.None);
    await connection.ConnectAsync(15_000);
    // Rejects a pipe served by any process other than the pid from the command line.
    if (!ProbeNative.GetNamedPipeServerProcessId(
            connection.SafePipeHandle.DangerousGetHandle(), out uint serverPid) || serverPid != parentPid)
        return 3;
    var jobName = "Local\\DesktopGadget.Hardware." + channel.ToString("N");
    // The access mask is passed as the raw value 0x0005: assign a process, and query, which the
    // membership check below needs.
    var job = ProbeNative.OpenJobObjectW(0x0005u, false, jobName);
    if (job == 0) return 3;
    try
    {
        // If assignment fails, the process is accepted only when the membership query succeeds and
        // reports it is already in this job; the handle is closed on every path.
        if (!ProbeNative.AssignProcessToJobObject(job, Process.GetCurrentProcess().Handle))
        {
            if (!ProbeNative.IsProcessInJob(
                    Process.GetCurrentProcess().Handle, job, out bool nested) || !nested)
                return 3;
        }
    }
    finally { ProbeNative.CloseHandle(job); }
    // leaveOpen is true for the reader and writer so disposing them leaves the pipe to its own
    // using.
    using var input = new StreamReader(connection, Encoding.UTF8, false, 4096, true);
    // AutoFlush sends each JSON line at once, with no BOM and "\n" endings, so the parent can
    // split on newlines.
    using var output = new StreamWriter(
        connection, new UTF8Encoding(false), 4096, true)
    { AutoFlush = true, NewLine = "\n" };
    await output.WriteLineAsync("READY " + channel.ToString("N"));
    string? line = await input.ReadLineAsync();
    // "START " is six characters, so line[6..] is the session GUID, in any format Guid.TryParse
    // accepts.
    if (line == null || !line.StartsWith("START ", StringComparison.Ordinal) ||
        !Guid.TryParse(line[6..], out Guid session)) return 2;
    using var stop = new CancellationTokenSource();
    // The reader's finally cancels on STOP, on end of stream (null) or on a read exception, so any
    // of these ends the loop.
    _ = Task.Run(async () =>
    {
        try { while ((await input.ReadLineAsync()) is { } s && s != "STOP") { } }
        finally { stop.Cancel(); }
    });

    bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    using RegistryKey? driver = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
    // CPU sensors are enabled only for an administrator when the driver's service registry key
    // exists; otherwise each pass adds a placeholder reading with the reason.
    bool cpuReady = admin && driver != null;
    var computer = new Computer
    {
        IsCpuEnabled = cpuReady,
        IsGpuEnabled = true,
        IsStorageEnabled = false
    };
    // Storage gets its own Computer, which is closed and reopened on each admin storage scan so
    // that disks are re-enumerated.
    var disks = new Computer { IsStorageEnabled = admin };
    var storage = new List<HardwareReading>();
    // Keyed by SMART state id; a null value marks an id reported by more than one device, and it
    // is dropped when readings are merged.
    var smartStates = new Dictionary<string, HardwareReading?>(StringComparer.Ordinal);
    string? computerError = null, storageError = null;
    // An open failure is kept as the exception type name and reported on every pass instead of
    // ending the probe.
    try { computer.Open(); } catch (Exception ex) { computerError = ex.GetType().Name; }
    long sequence = 0;
    // Zero, so the first pass always scans storage.
    long nextStorage = 0;
    try
    {
        while (!stop.IsCancellationRequested)
        {
            long begin = Stopwatch.GetTimestamp();
            var values = new List<HardwareReading>();
            if (!cpuReady)
                values.Add(Reading("cpu/temperature", "CPU", "CPU温度", "℃", null,
                    driver == null ? "PawnIOドライバが未導入です" : "温度収集には管理者権限が必要です",
                    "LibreHardwareMonitor 0.9.6", 4));
            if (computerError != null) values.Add(Unavailable("sensor/error", "温度センサー", "取得状態", "初期化失敗: " + computerError, 4));
            // Caps the work at 16 hardware items and 64 temperature sensors each.
            foreach (IHardware hw in computer.Hardware.Take(16))
            {
                try
                {
                    hw.Update();
                    foreach (ISensor sensor in hw.Sensors.Where(s => s.SensorType == SensorType.Temperature).Take(64))
                        values.Add(Reading(sensor.Identifier.ToString(), hw.Name, sensor.Name, "℃",
                            sensor.Value is float number ? number : null,
                            sensor.Value is null ? "センサーが値を返していません" : "",
                            "LibreHardwareMonitor 0.9.6", 4));
                    // Hardware without any temperature sensor yields a single Unavailable entry
                    // instead of nothing.
                    if (!hw.Sensors.Any(s => s.SensorType == SensorType.Temperature))
                        values.Add(Unavailable(hw.Identifier + "/temperature", hw.Name, "温度", "対応する温度センサーがありません", 4));
                }
                catch (Exception ex) { values.Add(Unavailable(hw.Identifier + "/temperature", hw.Name, "温度", "読取失敗: " + ex.GetType().Name, 4)); }
            }
            // begin and nextStorage are Stopwatch ticks, not time units.
            if (begin >= nextStorage)
            {
                // Clearing both caches makes disks removed since the last scan disappear from the
                // output.
                storage.Clear();
                smartStates.Clear();
                var usb = new Dictionary<int, string>();
                if (admin)
                {
                    // USB bridge identities for drives 0–31 are captured before the reopen and
                    // compared per device after its SMART read.
                    for (int i = 0; i < 32; i++)
                        if (StorageDescriptorRead.UsbBridgeIdentity(i) is { } id) usb[i] = id;
                    try
                    {
                        disks.Close();
                        disks.Open();
                        storageError = null;
                    }
                    catch (Exception ex) { storageError = ex.GetType().Name; }
                }
                // Without admin rights, only the model list from WMI is shown, with a 2-second
                // query timeout.
                if (!admin)
                {
                    try
                    {
                        using var mos = new ManagementObjectSearcher(@"root\cimv2", "SELECT Index,Model FROM Win32_DiskDrive")
                        { Options = { Timeout = TimeSpan.FromSeconds(2) } };
                        using ManagementObjectCollection mic = mos.Get();
                        foreach (ManagementObject mo in mic)
                        {
                            using (mo)
                            {
                                // Each disk adds two readings, so this stops after 24 disks.
                                if (storage.Count >= 48) break;
                                string id = "disk/" + Convert.ToString(mo["Index"], System.Globalization.CultureInfo.InvariantCulture)!;
                                string name = Convert.ToString(mo["Model"]) ?? "ディスク";
                                storage.Add(Reading(id + "/temperature", name, "温度", "℃", null, "温度・SMART収集には管理者権限が必要です", "Windows disk inventory", 90));
                                storage.Add(Unavailable(id + "/smart", name, "SMART", "管理者権限が必要です。未取得を正常とは判定しません", 90));
                            }
                        }
                    }
                    catch (Exception ex) { storage.Add(Unavailable("disk/error", "HDD / SSD", "温度・SMART", "機器一覧を取得できません: " + ex.GetType().Name, 90)); }
                }
                else if (storageError != null) storage.Add(Unavailable("disk/error", "HDD / SSD", "温度・SMART", "初期化失敗: " + storageError, 90));
                else
                foreach (StorageDevice device in disks.Hardware.OfType<StorageDevice>().Take(16))
                {
                    // Name plus serial is hashed to 24 hex characters (the first 12 bytes of
                    // SHA-256), so the raw serial never appears in reading ids.
                    string identity = device.Name + "|" + device.Storage.SerialNumber;
                    bool hasSerial = !string.IsNullOrWhiteSpace(device.Storage.SerialNumber);
                    // Without a serial, the session and drive number are appended, so the id is
                    // stable only within one session.
                    if (!hasSerial) identity += "|session:" + session + "|" + device.Storage.DriveNumber;
                    string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24];
                    string id = "disk/" + key;
                    try
                    {
                        device.Update();
                        DiskInfoToolkit.SmartInfo smart = device.Storage.Smart;
                        // Marks where this device's readings begin so they can be restamped later
                        // if the USB identity is confirmed.
                        int readingStart = storage.Count;
                        int driveNumber = device.Storage.DriveNumber;
                        if (hasSerial)
                        {
                            if (StorageDescriptorRead.ReadSmartState(driveNumber, key) is { } smartState)
                            {
                                string stateId = "disk/" + smartState.physicalIdentity + "/smart-state";
                                HardwareReading? info = smartState.health is { } h
                                    ? Reading(stateId, device.Name, "SMART status", "", h, "", "DesktopGadget SMART health v1", 90)
                                    : null;
                                // A second device reporting the same state id turns the entry into
                                // null, which removes it from the merged output.
                                if (!smartStates.TryAdd(stateId, info)) smartStates[stateId] = null;
                            }
                        }
                        storage.Add(Reading(id + "/temperature", device.Name, "温度", "℃", smart.Temperature, smart.Temperature == null ? "温度未対応・取得不能" : "", "DiskInfoToolkit SMART", 90));
                        storage.Add(Reading(id + "/life", device.Name, "残り寿命", "%", smart.Life, smart.Life == null ? "寿命情報未対応・取得不能" : "", "DiskInfoToolkit SMART", 90));
                        // Attributes are de-duplicated by id, capped at 32, and carry the raw
                        // value as invariant-culture text with no numeric value.
                        foreach (SmartAttribute attribute in device.Attributes.DistinctBy(a => a.Id).Take(32))
                            storage.Add(new HardwareReading(
                                id + "/smart/" + attribute.Id, Truncate(device.Name, 120), Truncate("SMART " + attribute.Id + " " + attribute.Name, 80), "",
                                null, attribute.Attribute.Attribute.RawValueULong.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                "Good", "属性の生値。単位や意味は機器規格・メーカーに依存します", "DiskInfoToolkit SMART",
                                DateTimeOffset.UtcNow, 90));
                        string? usbIdentity = StorageDescriptorRead.UsbBridgeIdentity(driveNumber);
                        // Identity is attached only when it is unchanged from the one read before
                        // reopening, so a drive swapped during the scan is not labelled.
                        if (hasSerial && usbIdentity != null && usb.GetValueOrDefault(driveNumber) == usbIdentity)
                        {
                            DateTimeOffset observed = DateTimeOffset.UtcNow;
                            for (int i = readingStart; i < storage.Count; i++) storage[i] = storage[i] with { ObservedUtc = observed };
                            storage.Add(new HardwareReading(id + "/usb-bridge", Truncate(device.Name, 120), "USB identity", "", null,
                                usbIdentity, "Good", "", "DesktopGadget USB identity v1", observed, 90));
                        }
                        if (device.Attributes.Count == 0) storage.Add(Unavailable(id + "/smart", device.Name, "SMART属性", "属性を取得できません。未対応または接続経路の制限", 90));
                    }
                    catch (Exception ex) { storage.Add(Unavailable(id + "/smart", device.Name, "温度・SMART", "読取失敗: " + ex.GetType().Name, 90)); }
                }
                // With a Frequency of 10,000,000 ticks per second, the next scan is due
                // 300,000,000 ticks after this pass began.
                nextStorage = begin + Stopwatch.Frequency * 30;
            }
            // Between scans the cached readings are reused as they are; their 90-second TTL covers
            // the 30-second rescan interval.
            values.AddRange(smartStates.Values.OfType<HardwareReading>());
            values.AddRange(storage);
            // When over the limit, MaximumReadings−1 entries are kept plus one marker; with a
            // limit of 100 and 130 values, 99 are kept and 31 reported as omitted.
            if (values.Count > HardwareSnapshot.MaximumReadings)
            {
                int omitted = values.Count - HardwareSnapshot.MaximumReadings + 1;
                values = values.Take(HardwareSnapshot.MaximumReadings - 1).ToList();
                values.Add(Unavailable("collector/limit", "ハードウェアモニタ", "表示項目数の上限", omitted + "項目を省略しました", 4));
            }
            // Schema version 1; sequence starts at 1 and increases by one per snapshot.
            var snapshot = new HardwareSnapshot(
                1, session, ++sequence, values.Take(HardwareSnapshot.MaximumReadings).ToArray(), null);
            await output.WriteLineAsync(JsonSerializer.Serialize(snapshot));
            TimeSpan elapsed = Stopwatch.GetElapsedTime(begin);
            // Pads each pass to one second; a pass that takes longer starts the next one at once,
            // and a cancelled delay is swallowed so the loop condition ends it.
            TimeSpan delay = TimeSpan.FromSeconds(1) - elapsed;
            if (delay > TimeSpan.Zero)
                try { await Task.Delay(delay, stop.Token); } catch (OperationCanceledException) { }
        }
        return 0;
    }
    finally
    {
        // Runs on normal exit and on exceptions; disks is closed only when it could have been
        // opened.
        computer.Close();
        if (admin) disks.Close();
    }
}
return await Run(args);

// Control characters are removed before counting, so max limits the visible characters.
static string Truncate(string text, int max) =>
    new(text.Where(c => !char.IsControl(c)).Take(max).ToArray());
// NaN and infinite values count as missing: the status becomes Unavailable and only then is the
// reason kept.
static HardwareReading Reading(string id, string device, string name, string unit,
    double? value, string reason, string origin, int ttl = 4) =>
    new(Truncate(id, 100), Truncate(device, 120), Truncate(name, 80), unit,
        value is { } number && double.IsFinite(number) ? number : null,
        null,
        value is { } finite && double.IsFinite(finite) ? "Good" : "Unavailable",
        value is { } available && double.IsFinite(available) ? "" : reason,
        origin, DateTimeOffset.UtcNow, ttl);
// An Unavailable reading with no value or unit, marked with the LibreHardwareMonitor origin.
static HardwareReading Unavailable(string id, string device, string name, string reason, int ttl = 4) =>
    Reading(id, device, name, "", null, reason, "LibreHardwareMonitor 0.9.6", ttl);
