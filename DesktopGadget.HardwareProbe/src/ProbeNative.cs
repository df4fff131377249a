/*
 * Imports kernel32 calls that open a named job object, place a process in a job, test job
 * membership, close handles and read a named pipe server's process id; CloseHandle alone lacks
 * SetLastError, so its failure code is not kept.
 */
using System.Runtime.InteropServices;

internal static class ProbeNative
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenJobObjectW(uint access, bool inherit, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool AssignProcessToJobObject(nint job, nint process);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool IsProcessInJob(nint process, nint job, out bool member);
    [DllImport("kernel32.dll")]
    internal static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetNamedPipeServerProcessId(nint pipe, out uint pid);
}
