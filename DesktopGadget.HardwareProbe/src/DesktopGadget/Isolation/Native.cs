/*
 * Declares Win32 imports and sequential mirrors of job-object, process-creation and token
 * structures, with small marshalling helpers around them. Alloc copies a struct into unmanaged
 * memory. SetJob builds on Alloc and QueryJob uses a similar block to write and read job
 * information classes, and both free that memory before returning. Check turns a false return into
 * a Win32Exception carrying the last Win32 error, so it is only meaningful after imports declared
 * with SetLastError. IsAppContainer reads a process token and reports whether it is an
 * AppContainer with no capabilities, the expected container SID and low integrity.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace DesktopGadget.Isolation;

internal static class Native
{
    /// <summary>
    /// Flags for BasicLimits.Flags: the first makes the ActiveProcess field cap how many processes
    /// may run in the job, and the second terminates every process in the job when the last handle
    /// to the job is closed.
    /// </summary>
    internal const uint LimitActiveProcess = 0x0008, LimitKillOnJobClose = 0x2000;

    /// <summary>JOBOBJECTINFOCLASS values passed to SetJob and QueryJob.</summary>
    internal static class JobInfo
    {
        internal const int ExtendedLimitInformation = 9;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint OpenJobObjectW(uint access, bool inherit, string name);
    /// <summary>
    /// Returns an HRESULT rather than a BOOL, so its result cannot go through Check; a SID returned
    /// on success is released with FreeSid.
    /// </summary>
    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    internal static extern int CreateAppContainerProfile(string name, string display, string description, nint capabilities, uint count, out nint sid);
    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    internal static extern int DeleteAppContainerProfile(string name);
    [DllImport("advapi32.dll")]
    internal static extern nint FreeSid(nint sid);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool InitializeProcThreadAttributeList(nint list, int count, uint flags, ref nuint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool UpdateProcThreadAttribute(nint list, uint flags, nuint attribute, nint value, nuint size, nint previous, nint returned);
    [DllImport("kernel32.dll")]
    internal static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CreateProcessW(string? app, StringBuilder cmd, nint processAttributes, nint threadAttributes, bool inherit, uint flags, nint environment, string? directory, ref StartupEx startup, out ProcessInfo info);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateJobObjectW(nint attributes, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetInformationJobObject(nint job, int kind, nint info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool QueryInformationJobObject(nint job, int kind, nint info, uint size, nint returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateJobObject(nint job, uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint ResumeThread(nint thread);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetExitCodeProcess(nint handle, out uint code);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(nint token, int kind, nint info, int size, out int returned);

    internal static void Check(bool ok)
    {
        if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Allocates exactly Marshal.SizeOf&lt;T&gt;() bytes and copies value in; the caller owns the
    /// block and must free it with Marshal.FreeHGlobal, as SetJob does in its finally. fDeleteOld
    /// is false because the fresh block holds no earlier structure.
    /// </summary>
    internal static nint Alloc<T>(T value) where T : struct
    {
        nint memory = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        Marshal.StructureToPtr(value, memory, false);
        return memory;
    }

    internal static T QueryJob<T>(nint job, int kind) where T : struct
    {
        nint memory = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        try
        {
            // A zero returned-length pointer means the written byte count is not reported, and the
            // full size of T is passed, so T must match the layout of the requested class, e.g.
            // Limits for ExtendedLimitInformation.
            Check(QueryInformationJobObject(job, kind, memory, (uint)Marshal.SizeOf<T>(), 0));
            return Marshal.PtrToStructure<T>(memory);
        }
        finally { Marshal.FreeHGlobal(memory); }
    }

    internal static void SetJob<T>(nint job, int kind, T value) where T : struct
    {
        nint memory = Alloc(value);
        try
        {
            Check(SetInformationJobObject(job, kind, memory, (uint)Marshal.SizeOf<T>()));
        }
        finally { Marshal.FreeHGlobal(memory); }
    }

    internal static bool IsAppContainer(nint process, nint expectedSid)
    {
        Check(OpenProcessToken(process, 8, out var token));
        // One 8192-byte buffer serves all four token queries; each query overwrites the last, so
        // every result is checked before the next call.
        nint buffer = Marshal.AllocHGlobal(8192);
        try
        {
            // TokenIsAppContainer
            Check(GetTokenInformation(token, 29, buffer, 8192, out _));
            if (Marshal.ReadInt32(buffer) != 1) return false;
            // TokenCapabilities: no capabilities granted
            Check(GetTokenInformation(token, 30, buffer, 8192, out _));
            // The capabilities data begins with a 32-bit group count, so any nonzero count means
            // some capability was granted.
            if (Marshal.ReadInt32(buffer) != 0) return false;
            // TokenAppContainerSid
            Check(GetTokenInformation(token, 31, buffer, 8192, out _));
            // The data begins with a pointer to the SID, which lies inside the same buffer; both
            // SIDs are copied into SecurityIdentifier values and compared by value.
            if (new SecurityIdentifier(Marshal.ReadIntPtr(buffer)) != new SecurityIdentifier(expectedSid)) return false;
            // TokenIntegrityLevel: low
            Check(GetTokenInformation(token, 25, buffer, 8192, out _));
            // The label's first field points at the integrity SID, and only this exact low-level
            // SID string passes.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value == "S-1-16-4096";
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            CloseHandle(token);
        }
    }

    internal struct Accounting
    {
        public long User;
        public long Kernel;
        public long PeriodUser;
        public long PeriodKernel;
        public uint Faults;
        public uint Total;
        public uint Active;
        public uint Terminated;
    }

    internal struct BasicLimits
    {
        public long ProcessTime;
        public long JobTime;
        public uint Flags;
        public nuint MinWorking;
        public nuint MaxWorking;
        public uint ActiveProcess;
        public nuint Affinity;
        public uint Priority;
        public uint Scheduling;
    }

    internal struct Cpu
    {
        public uint Flags;
        public uint Rate;
    }

    internal struct Io
    {
        public ulong ReadOps;
        public ulong WriteOps;
        public ulong OtherOps;
        public ulong ReadBytes;
        public ulong WriteBytes;
        public ulong OtherBytes;
    }

    internal struct Limits
    {
        public BasicLimits Basic;
        public Io Io;
        public nuint ProcessMemory;
        public nuint JobMemory;
        public nuint PeakProcessMemory;
        public nuint PeakJobMemory;
    }

    internal struct ProcessInfo
    {
        public nint Process;
        public nint Thread;
        public uint Pid;
        public uint Tid;
    }

    /// <summary>
    /// Layout used with a proc-thread attribute to start a process inside an AppContainer; a zero
    /// Count grants no capabilities, which IsAppContainer later requires.
    /// </summary>
    internal struct SecurityCapabilities
    {
        public nint Sid;
        public nint Capabilities;
        public uint Count;
        public uint Reserved;
    }

    /// <summary>
    /// CharSet is declared, but every string field is an nint, so desktop or title strings must be
    /// marshalled by the caller as pointers, and Size must hold the byte size of the structure
    /// passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Startup
    {
        public int Size;
        public nint Reserved;
        public nint Desktop;
        public nint Title;
        public uint X;
        public uint Y;
        public uint XSize;
        public uint YSize;
        public uint XCount;
        public uint YCount;
        public uint Fill;
        public uint Flags;
        public ushort Show;
        public ushort ReservedSize;
        public nint ReservedBytes;
        public nint Input;
        public nint Output;
        public nint Error;
    }

    internal struct StartupEx
    {
        public Startup Startup;
        public nint Attributes;
    }
}
