/*
 * Starts a program outside the installer's own elevated context, in one of two ways.
 * RunAsDesktopUser borrows the token of the process that owns the desktop shell window, duplicates
 * it into a primary token and passes it to CreateProcessWithTokenW. StartProcessAsCurrentUser
 * takes the token of the user in the active console session, builds that user's environment block
 * and calls CreateProcessAsUser, optionally waiting for the exit code. Every handle and block is
 * released in finally; a missing native library or entry point is logged and returned as false,
 * and other exceptions propagate.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using InstallerAPI.Common;

namespace InstallerUI.Various
{
    /// <summary>
    /// Starting a program with the rights of the user at the desktop rather than the installer's
    /// elevated rights (Windows API: advapi32, kernel32, user32, wtsapi32, userenv).
    /// </summary>
    internal static class UserProcess
    {
        /// <summary>
        /// Starts the program with the token of the desktop shell (explorer), as the signed-in
        /// user. False when there is no shell or the start fails.
        /// </summary>
        public static bool RunAsDesktopUser(this IEngineWrapper engine, string fileName, string args)
        {
            // All handles start at zero so the finally block closes only those actually obtained.
            var shellProcess = IntPtr.Zero;
            var shellToken = IntPtr.Zero;
            var primaryToken = IntPtr.Zero;
            try
            {
                // Zero when no shell is running, for example when no user has a desktop in this
                // session.
                var shellWindow = NativeMethods.GetShellWindow();
                if (shellWindow == IntPtr.Zero)
                {
                    engine.LogVerbose("No desktop shell window.");
                    return false;
                }
                // The return value, the thread id, is not needed; only the owning process id is.
                NativeMethods.GetWindowThreadProcessId(shellWindow, out var shellPid);
                // Query rights on the process are enough to open its token.
                shellProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_INFORMATION, false, shellPid);
                // The three calls run in order, each only if the one before succeeded; the first
                // failure ends the method with false, and Win32Exception without arguments picks
                // up that call's last error for the log.
                if (shellProcess == IntPtr.Zero
                    || !NativeMethods.OpenProcessToken(shellProcess, NativeMethods.TOKEN_DUPLICATE, out shellToken)
                    || !NativeMethods.DuplicateTokenEx(shellToken, NativeMethods.TOKEN_ALL_ACCESS, IntPtr.Zero,
                        NativeMethods.SecurityImpersonation, NativeMethods.TokenPrimary, out primaryToken))
                {
                    engine.LogVerbose($"Can't take the desktop user's token: {new Win32Exception().Message}");
                    return false;
                }
                // cb must hold the structure size; all other fields stay zero or null.
                var startup = new NativeMethods.STARTUPINFO { cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFO)) };
                // The command line repeats the quoted file name as its first token so paths with
                // spaces survive: C:\Program Files\App\app.exe with args -x gives "C:\Program
                // Files\App\app.exe" -x.
                if (!NativeMethods.CreateProcessWithTokenW(primaryToken, 0, fileName, Quote(fileName) + " " + args, 0,
                        IntPtr.Zero, null, ref startup, out var info))
                {
                    engine.LogVerbose($"CreateProcessWithTokenW failed: {new Win32Exception().Message}");
                    return false;
                }
                // The started process keeps running; this method does not wait, so it has no
                // further use for these handles.
                NativeMethods.CloseHandle(info.hThread);
                NativeMethods.CloseHandle(info.hProcess);
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                engine.LogVerbose($"[{nameof(RunAsDesktopUser)}]: {e.Message}");
                return false;
            }
            finally
            {
                // Released in reverse order of opening; Close skips handles still at zero.
                Close(primaryToken);
                Close(shellToken);
                Close(shellProcess);
            }
        }

        /// <summary>
        /// Starts the program in the active console session with that session user's token.
        /// With wait set, waits for it and returns its exit code in returnCode (else the Win32
        /// error of a failed start).
        /// </summary>
        public static bool StartProcessAsCurrentUser(this IEngineWrapper engine, string fileName, string args, bool wait,
            ref uint returnCode, bool visible)
        {
            var userToken = IntPtr.Zero;
            var environment = IntPtr.Zero;
            try
            {
                // The session attached to the physical console; with none attached, the token
                // query below fails.
                var sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
                // WTSQueryUserToken succeeds only for a caller running as LocalSystem with the TCB
                // privilege; otherwise the method fails here.
                if (!NativeMethods.WTSQueryUserToken(sessionId, out userToken))
                {
                    // On failure returnCode carries the Win32 error code instead of an exit code,
                    // and the method returns false.
                    returnCode = (uint)Marshal.GetLastWin32Error();
                    return false;
                }
                // The block holds the session user's own environment variables rather than the
                // installer's.
                NativeMethods.CreateEnvironmentBlock(out environment, userToken, false);
                // lpDesktop points the process at the interactive desktop, and
                // STARTF_USESHOWWINDOW makes wShowWindow count, so visible picks shown or hidden.
                var startup = new NativeMethods.STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(NativeMethods.STARTUPINFO)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = NativeMethods.STARTF_USESHOWWINDOW,
                    wShowWindow = (short)(visible ? NativeMethods.SW_SHOW : NativeMethods.SW_HIDE)
                };
                // The Unicode flag matches the block CreateEnvironmentBlock produces; visible
                // gives a new console window, otherwise a console program gets none.
                var flags = NativeMethods.CREATE_UNICODE_ENVIRONMENT | (visible ? NativeMethods.CREATE_NEW_CONSOLE : NativeMethods.CREATE_NO_WINDOW);
                if (!NativeMethods.CreateProcessAsUser(userToken, fileName, Quote(fileName) + " " + args, IntPtr.Zero, IntPtr.Zero,
                        false, flags, environment, null, ref startup, out var info))
                {
                    returnCode = (uint)Marshal.GetLastWin32Error();
                    return false;
                }
                // Waiting has no timeout and blocks the calling thread until the process ends;
                // without wait, returnCode keeps the value the caller passed in.
                if (wait)
                {
                    NativeMethods.WaitForSingleObject(info.hProcess, NativeMethods.INFINITE);
                    NativeMethods.GetExitCodeProcess(info.hProcess, out returnCode);
                }
                // Closed only after the wait, since GetExitCodeProcess needs the process handle.
                NativeMethods.CloseHandle(info.hThread);
                NativeMethods.CloseHandle(info.hProcess);
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                engine.LogVerbose($"[{nameof(StartProcessAsCurrentUser)}]: {e.Message}");
                return false;
            }
            finally
            {
                // Environment block and token are freed whether the start succeeded, failed or
                // threw.
                if (environment != IntPtr.Zero)
                {
                    NativeMethods.DestroyEnvironmentBlock(environment);
                }
                Close(userToken);
            }
        }

        /// <summary>
        /// Wraps the path in double quotes without further escaping, so C:\App\a.exe becomes
        /// "C:\App\a.exe".
        /// </summary>
        private static string Quote(string path) => "\"" + path + "\"";

        /// <summary>
        /// Zero-handle guard shared by both methods, so finally blocks can pass handles that were
        /// never opened.
        /// </summary>
        private static void Close(IntPtr handle)
        {
            if (handle != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(handle);
            }
        }

        /// <summary>
        /// P/Invoke declarations for the Win32 functions used above, with the flag and access
        /// values they need.
        /// </summary>
        private static class NativeMethods
        {
            public const uint PROCESS_QUERY_INFORMATION = 0x0400;
            public const uint TOKEN_DUPLICATE = 0x0002;
            public const uint TOKEN_ALL_ACCESS = 0xF01FF;
            public const int SecurityImpersonation = 2;
            public const int TokenPrimary = 1;
            public const int STARTF_USESHOWWINDOW = 0x1;
            public const int SW_HIDE = 0;
            public const int SW_SHOW = 5;
            public const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
            public const uint CREATE_NEW_CONSOLE = 0x10;
            public const uint CREATE_NO_WINDOW = 0x08000000;
            public const uint INFINITE = 0xFFFFFFFF;

            /// <summary>
            /// Field order and the Unicode string marshalling must follow the Win32 STARTUPINFOW
            /// layout, because the structure is passed by reference to the create-process calls.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct STARTUPINFO
            {
                public int cb;
                public string lpReserved;
                public string lpDesktop;
                public string lpTitle;
                public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
                public short wShowWindow, cbReserved2;
                public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
            }

            /// <summary>
            /// Filled by the create-process calls with the new process and thread handles and ids.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PROCESS_INFORMATION
            {
                public IntPtr hProcess, hThread;
                public int dwProcessId, dwThreadId;
            }

            [DllImport("user32.dll")]
            public static extern IntPtr GetShellWindow();

            /// <summary>
            /// SetLastError = true lets Marshal.GetLastWin32Error and Win32Exception read the error
            /// code after a failed call.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr handle);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

            [DllImport("kernel32.dll")]
            public static extern uint WTSGetActiveConsoleSessionId();

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel,
                int tokenType, out IntPtr newToken);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string application, string commandLine,
                uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo,
                out PROCESS_INFORMATION processInformation);

            /// <summary>
            /// With CharSet.Unicode and no exact spelling, the runtime binds CreateProcessAsUserW,
            /// the wide-character export.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes,
                IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
                ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

            [DllImport("wtsapi32.dll", SetLastError = true)]
            public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

            [DllImport("userenv.dll", SetLastError = true)]
            public static extern bool DestroyEnvironmentBlock(IntPtr environment);
        }
    }
}
