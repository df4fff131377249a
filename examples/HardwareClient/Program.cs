// The desktop gadget's side of the hardware service: connects to the service's pipe, prints every
// reading of the given number of snapshots, ends the session and prints the STOPPED line.
// Usage: HardwareClient <snapshots>
using System.Globalization;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using DesktopGadget.Contracts;

if (args.Length != 1 || !int.TryParse(args[0], out int wanted) || wanted < 1)
{
    Console.Error.WriteLine("usage: HardwareClient <snapshots>");
    return 2;
}
Console.OutputEncoding = new UTF8Encoding(false);
using var pipe = new NamedPipeClientStream(".", HardwareServiceProtocol.PipeName, PipeDirection.InOut,
    PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
try
{
    await pipe.ConnectAsync(15_000);
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
    string ready = await HardwareServiceProtocol.ReadLineAsync(pipe, 128, timeout.Token);
    string[] words = ready.Split(' ');
    if (words is not ["READY", var text, var pid] || !Guid.TryParse(text, out Guid session) || !int.TryParse(pid, out _))
        throw new InvalidDataException("Unexpected greeting: " + ready);
    Console.WriteLine(ready);
    long sequence = 0;
    for (int count = 1; ; count++)
    {
        string line = await HardwareServiceProtocol.ReadLineAsync(pipe, HardwareSnapshot.MaximumBytes + 1, timeout.Token);
        if (line.StartsWith("STOPPED " + session + " ", StringComparison.Ordinal))
        {
            Console.WriteLine(line);
            return 0;
        }
        var snapshot = HardwareSnapshot.Parse(Encoding.UTF8.GetBytes(line), session, sequence, DateTimeOffset.UtcNow);
        sequence = snapshot.Sequence;
        Console.WriteLine($"#{snapshot.Sequence} CollectorCpuTicks={snapshot.CollectorCpuTicks}");
        foreach (var reading in snapshot.Readings)
            Console.WriteLine($"  {reading.Id} | {reading.Device} | {reading.Name} | " + (reading.Quality == "Unavailable"
                ? "Unavailable: " + reading.Reason
                : reading.Value is { } value ? value.ToString(CultureInfo.InvariantCulture) + " " + reading.Unit : reading.Text));
        if (count == wanted) await HardwareServiceProtocol.WriteLineAsync(pipe, "STOP", timeout.Token);
    }
}
catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException
    or TimeoutException or OperationCanceledException or DecoderFallbackException)
{
    Console.Error.WriteLine("Protocol error: " + error.Message);
    return 1;
}
