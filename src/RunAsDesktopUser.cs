/*
 * Starts a program with a copy of the token of the process that owns the shell window, so that a
 * program running elevated can give a child the desktop user's ordinary rights. RunApplication
 * first enables SeIncreaseQuotaPrivilege on its own token. It then resolves the shell's process
 * id, opens that process, duplicates its token into a primary token and hands that token to
 * CreateProcessWithTokenW. Each failing native call becomes a Win32Exception carrying the last
 * error code, and the finally block closes whichever handles were opened.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ADeLe
{
    /// <summary>
    /// Starts a process from an elevated program un-elevated, as the user who owns the desktop shell
    /// </summary>
    public static class RunAsDesktopUser
    {
        /// <summary>
        /// Access rights and flags with the values the Win32 headers give them, each passed to the
        /// matching native call.
        /// </summary>
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
        private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;
        /// <summary>
        /// The impersonation level and token type for DuplicateTokenEx; a primary token is what
        /// CreateProcessWithTokenW takes.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        public static void RunApplication(string path, string arguments, string workingDirectory)
        {
            // Every handle starts at zero so the finally block can tell which ones were opened
            // before a failure.
            IntPtr shellProcess = IntPtr.Zero;
            IntPtr shellToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            try
            {
                //Starting a process with another token needs this privilege on our own
                EnablePrivilege("SeIncreaseQuotaPrivilege");

                //Take the token of the desktop shell's process, fails with an invalid window when there is no shell
                uint shellProcessId;
                GetWindowThreadProcessId(GetShellWindow(), out shellProcessId);
                // A zero process id means the shell window could not be resolved.
                if (shellProcessId == 0)
                    throw new Win32Exception();
                // Query rights are what OpenProcessToken needs on the shell process.
                shellProcess = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellProcessId);
                if (shellProcess == IntPtr.Zero)
                    throw new Win32Exception();
                if (!OpenProcessToken(shellProcess, TOKEN_DUPLICATE, out shellToken))
                    throw new Win32Exception();
                // The copy gets query, duplicate and assign-primary rights for
                // CreateProcessWithTokenW, plus the rights to adjust defaults and session id; a
                // null attributes pointer gives it default security.
                if (!DuplicateTokenEx(shellToken, TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                                      IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                    throw new Win32Exception();

                STARTUPINFO startupInfo = new STARTUPINFO();
                // cb must hold the marshalled size of the struct; every other field stays zero or
                // null.
                startupInfo.cb = Marshal.SizeOf(startupInfo);
                PROCESS_INFORMATION processInfo;
                // The path is quoted so that spaces in it do not split it, so C:\Program
                // Files\x.exe with the arguments -a gives "C:\Program Files\x.exe" -a.
                StringBuilder commandLine = new StringBuilder("\"" + path + "\"" + (arguments == null ? "" : " " + arguments));
                // A null workingDirectory gives the child the caller's current directory.
                if (!CreateProcessWithTokenW(primaryToken, 0, path, commandLine, 0, IntPtr.Zero, workingDirectory, ref startupInfo, out processInfo))
                    throw new Win32Exception();
                // The child is not waited on, so both of its handles are closed at once.
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                // Closed in reverse order of opening; a handle still at zero was never opened.
                if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (shellProcess != IntPtr.Zero) CloseHandle(shellProcess);
            }
        }

        private static void EnablePrivilege(string privilege)
        {
            IntPtr token;
            // GetCurrentProcess gives a pseudo-handle that needs no closing, so only the token is
            // closed below.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES, out token))
                throw new Win32Exception();
            try
            {
                TOKEN_PRIVILEGES privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                // The || stops at the first call that fails, so the exception carries that call's
                // error code.
                if (!LookupPrivilegeValue(null, privilege, out privileges.Luid)
                    || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                    throw new Win32Exception();
                //It succeeds without enabling a privilege the token doesn't hold, and says so in the last error
                if (Marshal.GetLastWin32Error() != 0)
                    throw new Win32Exception();
            }
            finally
            {
                CloseHandle(token);
            }
        }

        /// <summary>
        /// Pack = 4 puts the 8-byte Luid at offset 4, straight after the count, as in one native
        /// LUID_AND_ATTRIBUTES entry; default packing would put it at 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Mirrors STARTUPINFOW field by field, with its strings marshalled as UTF-16 for the W
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
                                                    int impersonationLevel, int tokenType, out IntPtr newToken);

        /// <summary>
        /// The LUID is received as one 64-bit long, which has the same size as the native struct.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
                                                         int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string applicationName, StringBuilder commandLine,
                                                           int creationFlags, IntPtr environment, string currentDirectory,
                                                           ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    }
}
