/*
 * Wraps advapi32 and kernel32 calls that turn a process handle into a duplicated primary token, or
 * null when opening or duplicating fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Wrapper
{
    internal static unsafe class NativeMethods
    {
        /// <summary>
        /// Access rights for OpenProcessToken: query, and duplicate so DuplicateTokenEx can copy
        /// it.
        /// </summary>
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(void* processHandle, uint desiredAccess, out void* tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(void* existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out void* newToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(void* handle);

        /// <summary>
        /// Opens the token of the given process and returns a primary token duplicated from it, or null.
        /// </summary>
        internal static void* GetPrimaryToken(void* processHandle)
        {
            void* token;
            void* primaryToken;
            if (!OpenProcessToken(processHandle, TOKEN_QUERY | TOKEN_DUPLICATE, out token))
            {
                return null;
            }
            // The copy asks for MAXIMUM_ALLOWED access at SecurityImpersonation level as a
            // TokenPrimary token. The first handle is closed whether or not duplication worked,
            // and the caller owns the returned handle.
            bool duplicated = DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken);
            CloseHandle(token);
            return duplicated ? primaryToken : null;
        }
    }
}
