/*
 * Runs as a Windows service that serves one authorized user at a time over a named pipe, relaying
 * hardware snapshots from a child collector process. OnStart reads the allowed user SID from the
 * registry and starts ListenAsync. ListenAsync checks each client's identity and hands it to
 * ServeAsync. ServeAsync launches the collector inside a job object, connects to it over a second
 * pipe made for that session, and runs a handshake. It then forwards each newline-delimited
 * snapshot with CPU accounting added. The listener field, guarded by gate, is shared with OnStop
 * so stopping can dispose the pipe waiting for a connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using DesktopGadget.Contracts;
using DesktopGadget.Isolation;

internal sealed class HardwareService : ServiceBase
{
    /// <summary>
    /// ListenAsync writes this under gate, and OnStop disposes it under gate, which ends a pending
    /// WaitForConnectionAsync.
    /// </summary>
    NamedPipeServerStream? listener;

    [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeClientProcessId", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(nint pipe, out uint pid);

    readonly CancellationTokenSource shutdown = new();
    Task loop = Task.CompletedTask;
    readonly object gate = new();

    public HardwareService()
    {
        ServiceName = HardwareServiceProtocol.ServiceName;
        CanStop = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        // Startup fails unless the registry names an account SID; a missing key or value throws,
        // and so does a group or well-known SID.
        using var key = Registry.LocalMachine.OpenSubKey(HardwareServiceProtocol.RegistryPath);
        var user = new SecurityIdentifier(
            key?.GetValue("AllowedUserSid") as string
                ?? throw new InvalidDataException("Missing authorized user"));
        if (!user.IsAccountSid()) throw new InvalidDataException("Expected a user SID");
        loop = Task.Run(() => ListenAsync(user, shutdown.Token));
    }

    protected override void OnStop()
    {
        // Cancelling before disposing makes the loop's exception filter reject the resulting
        // failure, so the loop ends. WhenAny lets the wait finish without rethrowing if the loop
        // faulted. If it has not finished after 15 seconds, OnStop throws.
        shutdown.Cancel();
        lock (gate) listener?.Dispose();
        if (!Task.WhenAny(loop).Wait(TimeSpan.FromSeconds(15))) throw new System.TimeoutException("Collector did not stop");
    }

    async Task ListenAsync(SecurityIdentifier user, CancellationToken token)
    {
        // Other authenticated users get only the create-instance right; the configured user,
        // LocalSystem and Administrators get full control.
        var access = new PipeSecurity();
        access.AddAccessRule(new(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.CreateNewInstance,
            AccessControlType.Allow));
        access.AddAccessRule(new(user, PipeAccessRights.FullControl, AccessControlType.Allow));
        access.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        access.AddAccessRule(new(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream client;
            lock (gate)
            {
                // With one allowed instance, only one client is served at a time, and the next
                // instance is created only after the previous session ends.
                client = NamedPipeServerStreamAcl.Create(HardwareServiceProtocol.PipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    64 * 1024,
                    64 * 1024,
                    access);
                listener = client;
            }

            // I/O, authorization, data and cancellation failures end only this client, and the
            // loop continues. Once shutdown is requested they propagate and end the loop.
            try
            {
                await client.WaitForConnectionAsync(token);
                string? caller = null;
                // RunAsClient impersonates the connected client; the SID read under impersonation
                // must equal the configured user exactly.
                client.RunAsClient(() => caller = WindowsIdentity.GetCurrent(true)?.User?.Value);
                if (caller != user.Value) throw new UnauthorizedAccessException();
                await ServeAsync(client, Guid.NewGuid(), token);
            }
            catch (Exception error) when (!token.IsCancellationRequested &&
                (error is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException))
            {
            }
            finally { client.Dispose(); }
        }
    }

    /// <summary>
    /// The finally block always stops the collector, and it sends STOPPED with the session's CPU
    /// total if the client is still connected. The stop token is cancelled by service shutdown, by
    /// any line or disconnect from the client, or by that finally block.
    /// </summary>
    static async Task ServeAsync(NamedPipeServerStream client, Guid session, CancellationToken token)
    {
        var channel = Guid.NewGuid();
        // A fresh channel GUID names both the job object and the private collector pipe.
        var job = Native.CreateJobObjectW(0, "Local\\DesktopGadget.Hardware." + channel.ToString("N"));
        Native.Check(job != 0);
        Process? worker = null;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var commands = Task.CompletedTask;
        using var owner = Process.GetCurrentProcess();
        // Reported ticks are the collector's CPU time plus this process's CPU growth since the
        // session began. For example, owner 2.0s at start and 2.5s now, plus worker 0.3s, gives
        // 0.8s, which is 8,000,000 ticks.
        var startingCpu = owner.TotalProcessorTime;
        var finalCpuTicks = 0L;
        using var input = new NamedPipeServerStream("DesktopGadget.Hardware." + channel.ToString("N"),
            PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 4096, 4096);
        try
        {
            // Kill-on-close ends the collector when the job handle closes. The active-process
            // limit of 1 keeps it from starting other processes inside the job.
            Native.SetJob(job, Native.JobInfo.ExtendedLimitInformation,
                new Native.Limits
                {
                    Basic = new()
                    {
                        Flags = Native.LimitKillOnJobClose | Native.LimitActiveProcess,
                        ActiveProcess = 1,
                    },
                });
            commands = Task.Run(async () =>
            {
                // The line's content is not used: any line, or a disconnect, ends the session.
                try { await HardwareServiceProtocol.ReadLineAsync(client, 16, stop.Token); }
                catch (Exception error) when (error is IOException or OperationCanceledException
                    or ObjectDisposedException or InvalidDataException)
                {
                }
                finally { stop.Cancel(); }
            });

            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DesktopGadget.HardwareProbe.exe"))
            {
                Arguments = "--pipe " + channel.ToString("N") + " " + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            worker = Process.Start(start) ??
                throw new IOException("Collector launch failed");
            // If assignment fails, the process must already be in this job; otherwise the check
            // receives false.
            if (!ProbeNative.AssignProcessToJobObject(job, worker.Handle))
            {
                Native.Check(ProbeNative.IsProcessInJob(worker.Handle, job, out var member) && member);
            }
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            connect.CancelAfter(TimeSpan.FromSeconds(10));
            await input.WaitForConnectionAsync(connect.Token);
            // The connecting process id must match the launched worker, so any other process that
            // opens the channel pipe first is rejected.
            if (!GetNamedPipeClientProcessId(input.SafePipeHandle.DangerousGetHandle(), out var collectorPid) ||
                collectorPid != worker.Id)
                throw new IOException("Collector identity rejected");
            // All of the handshake shares the 10-second budget. The collector must send READY with
            // the channel id and then receives START with the session id. Only after that is the
            // client told READY with the session and the collector pid.
            if (await HardwareServiceProtocol.ReadLineAsync(input, 64, connect.Token) != "READY " +
                channel.ToString("N"))
                throw new IOException("Collector handshake rejected");
            await HardwareServiceProtocol.WriteLineAsync(input,
                "START " + session, connect.Token);
            await HardwareServiceProtocol.WriteLineAsync(client,
                "READY " + session + " " + worker.Id, connect.Token);

            // Holding one byte more than a maximum frame lets an unterminated line that fills the
            // buffer be caught as over the limit.
            var buffer = new byte[HardwareSnapshot.MaximumBytes + 1];
            var length = 0;
            var sequence = 0L;
            while (!stop.IsCancellationRequested)
            {
                using var read = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // The first frame may take 30 seconds and later frames 10; a timeout cancels the
                // read and ends the session.
                read.CancelAfter(TimeSpan.FromSeconds(sequence == 0 ? 30 : 10));
                var count = await input.ReadAsync(buffer.AsMemory(length), read.Token);
                if (count == 0) throw new EndOfStreamException();
                var total = length + count;
                var lineStart = 0;
                // Only newly read bytes are scanned, because the carried-over bytes held no
                // newline.
                for (var i = length; i < total; i++)
                {
                    if (buffer[i] != '\n') continue;
                    var snapshot = HardwareSnapshot.Parse(buffer.AsSpan(lineStart, i - lineStart),
                        session, sequence, DateTimeOffset.UtcNow);
                    // Parse receives the previous sequence, and the sequence it returns becomes
                    // the baseline for the next line.
                    sequence = snapshot.Sequence;
                    finalCpuTicks = (worker.TotalProcessorTime + owner.TotalProcessorTime - startingCpu).Ticks;
                    snapshot = snapshot with { CollectorCpuTicks = finalCpuTicks };
                    var text = JsonSerializer.Serialize(snapshot);
                    if (Encoding.UTF8.GetByteCount(text) > HardwareSnapshot.MaximumBytes)
                        throw new InvalidDataException("Collector frame limit");
                    await HardwareServiceProtocol.WriteLineAsync(client, text, read.Token);
                    lineStart = i + 1;
                }
                // For example, 100 bytes in the buffer with lineStart at 60 leave 40 partial
                // bytes, which are moved to the front before the next read.
                length = total - lineStart;
                if (length == buffer.Length) throw new InvalidDataException("Collector frame limit");
                if (lineStart > 0) Buffer.BlockCopy(buffer, lineStart, buffer, 0, length);
            }
        }
        finally
        {
            // Shutdown order: send STOP and allow up to 2 seconds for the collector to exit. Then
            // terminate and close the job, and wait up to 5 seconds for the final CPU time. Next,
            // await the command reader, and last, report STOPPED within 1 second.
            stop.Cancel();
            if (input.IsConnected && worker is not null && !worker.HasExited)
            {
                try
                {
                    using var stopping = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await HardwareServiceProtocol.WriteLineAsync(input, "STOP", stopping.Token);
                    await worker.WaitForExitAsync(stopping.Token);
                }
                catch (Exception error) when (error is IOException or OperationCanceledException) { }
            }
            Native.TerminateJobObject(job, 0);
            Native.CloseHandle(job);
            if (worker is not null)
            {
                try
                {
                    await worker.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                    // CPU time read after exit includes the collector's last work.
                    finalCpuTicks = (worker.TotalProcessorTime + owner.TotalProcessorTime - startingCpu).Ticks;
                }
                finally { worker.Dispose(); }
            }
            // The command reader finishes promptly here because its read is linked to stop, which
            // is already cancelled.
            await commands;
            if (client.IsConnected)
            {
                try
                {
                    using var stopping = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await HardwareServiceProtocol.WriteLineAsync(client, "STOPPED " + session + " " + finalCpuTicks, stopping.Token);
                }
                catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
            }
        }
    }
}
