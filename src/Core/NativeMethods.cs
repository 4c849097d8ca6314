using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanriVio.Core
{
    /// <summary>Win32 and native NT calls used across the app.</summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Access right the handle needs before NtSuspendProcess or NtResumeProcess accepts it.
        /// </summary>
        public const uint PROCESS_SUSPEND_RESUME = 0x0800;
        /// <summary>
        /// Information class for SetProcessInformation paired with PROCESS_POWER_THROTTLING_STATE.
        /// </summary>
        public const int ProcessPowerThrottling = 4;
        public const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
        /// <summary>
        /// A bit set in ControlMask but clear in StateMask turns that throttling off. Set in both
        /// turns it on.
        /// </summary>
        public const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;

        /// <summary>
        /// Three uints, 12 bytes. Field order must match the native struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Must be set to the struct size, 64 bytes (2 uints plus 7 ulongs), before
            /// GlobalMemoryStatusEx, or the call fails.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// The delegate must stay referenced until EnumWindows returns. Returning false stops the
        /// enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // kernel32
        [DllImport("kernel32.dll")] public static extern IntPtr GetCurrentProcess();
        /// <summary>
        /// Returns IntPtr.Zero on failure. Each handle it returns must be closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Values are in 100 ns units and kernel time includes idle. Between two samples, busy =
        /// kernel + user - idle, e.g. idle 600, kernel 800, user 200 gives 400 of 1000, or 40 %.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool SetPriorityClass(IntPtr process, uint priorityClass);
        [DllImport("kernel32.dll", SetLastError = true)] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessInformation(IntPtr process, int informationClass, ref PROCESS_POWER_THROTTLING_STATE information, int size);
        /// <summary>
        /// size goes in as the StringBuilder capacity and comes back as the characters written,
        /// without the terminator.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

        // psapi
        [DllImport("psapi.dll")] public static extern bool EmptyWorkingSet(IntPtr process);

        // user32
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int processId);
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SystemParametersInfoW")]
        public static extern bool SystemParametersInfo(uint action, uint param, int[] pvParam, uint winIni);

        // advapi32 (service control manager)
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
        public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
        public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint access);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfigW")]
        public static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string? binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies,
            string? serviceStartName, string? password, string? displayName);
        [DllImport("advapi32.dll", SetLastError = true)] public static extern bool CloseServiceHandle(IntPtr handle);

        // advapi32 (token privileges)
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct TOKEN_PRIVILEGES
        {
            /// <summary>
            /// Pack = 4 keeps Luid at offset 4 with no padding, matching one native
            /// LUID_AND_ATTRIBUTES entry. PrivilegeCount must then be 1.
            /// </summary>
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        public static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);
        /// <summary>
        /// A true result does not mean every privilege was granted. GetLastError then reports
        /// ERROR_NOT_ALL_ASSIGNED.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        // kernel32 (processor topology)
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION
        {
            /// <summary>
            /// UIntPtr follows process bitness, so one entry is 32 bytes in a 64-bit process (8 + 4
            /// + 4 padding + 16) and 24 in a 32-bit one.
            /// </summary>
            public UIntPtr ProcessorMask;
            public int Relationship;
            // A union (core flags, cache descriptor, …) of 16 bytes; only its size matters here.
            public ulong Reserved0, Reserved1;
        }
        /// <summary>
        /// returnLength goes in as the buffer size in bytes. When that is too small, the call fails
        /// and writes the size needed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint returnLength);

        // ntdll
        [DllImport("ntdll.dll")] public static extern int NtSuspendProcess(IntPtr process);
        /// <summary>
        /// The ntdll calls return NTSTATUS: 0 is success and negative values are failures.
        /// </summary>
        [DllImport("ntdll.dll")] public static extern int NtResumeProcess(IntPtr process);
        [DllImport("ntdll.dll")] public static extern int NtSetInformationProcess(IntPtr process, int informationClass, ref int information, int length);
        /// <summary>
        /// Values are in 100 ns units, e.g. 5000 = 0.5 ms and 156250 = 15.625 ms. "maximum" is the
        /// finest resolution, so it is the smallest number.
        /// </summary>
        [DllImport("ntdll.dll")] public static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);
        /// <summary>
        /// set = false drops this process's request. current returns the resolution in effect
        /// afterwards.
        /// </summary>
        [DllImport("ntdll.dll")] public static extern int NtSetTimerResolution(uint desired, bool set, out uint current);
        [DllImport("ntdll.dll")] public static extern int NtQuerySystemInformation(int informationClass, IntPtr buffer, int length, out int returnLength);
        [DllImport("ntdll.dll")] public static extern int NtSetSystemInformation(int informationClass, ref int information, int length);
    }
}
