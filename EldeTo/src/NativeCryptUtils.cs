/*
 * Reads and writes a named property of a CNG object handle through the two ncrypt.dll property
 * calls, and turns any nonzero status into a Win32Exception. Reading takes two native calls: the
 * first, with no buffer, reports the byte count, and the second fills an array of that size, which
 * is then trimmed to the count the call reports. The two flag enums hold the same bit values and
 * are passed straight through as dwFlags.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EldeTo
{
    /// <summary>
    /// Reads and writes the properties of a CNG key through ncrypt.dll (Windows only).
    /// </summary>
    public static class NativeCryptUtils
    {
        /// <summary>
        /// Marked as flags, so the security-information bits can be combined with | to ask for
        /// several parts at once.
        /// </summary>
        [Flags]
        public enum NCryptGetPropertyFlags : uint
        {
            None = 0,
            OWNER_SECURITY_INFORMATION = 0x1,
            GROUP_SECURITY_INFORMATION = 0x2,
            DACL_SECURITY_INFORMATION = 0x4,
            SACL_SECURITY_INFORMATION = 0x8,
        }

        [Flags]
        public enum NCryptSetPropertyFlags : uint
        {
            None = 0,
            OWNER_SECURITY_INFORMATION = 0x1,
            GROUP_SECURITY_INFORMATION = 0x2,
            DACL_SECURITY_INFORMATION = 0x4,
            SACL_SECURITY_INFORMATION = 0x8,
        }

        /// <summary>
        /// CharSet.Unicode marshals the property name as a UTF-16 string, which is the form the
        /// NCrypt functions take.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
        static extern int NativeGetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbOutput, int cbOutput, out int pcbResult, NCryptGetPropertyFlags dwFlags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
        static extern int NativeSetProperty(SafeNCryptHandle hObject, string pszProperty, byte[] pbInput, int cbInput, NCryptSetPropertyFlags dwFlags);

        public static byte[] NCryptGetProperty(SafeNCryptHandle h, string property, NCryptGetPropertyFlags flags)
        {
            int size;
            // The first call asks for the size, the second fills the buffer.
            int status = NativeGetProperty(h, property, null, 0, out size, flags);
            if (status != 0)
                throw new Win32Exception(status);

            // If the size call reports zero, this is an empty array and the second call gets a
            // zero-length buffer.
            var value = new byte[size];
            status = NativeGetProperty(h, property, value, value.Length, out size, flags);
            if (status != 0)
                throw new Win32Exception(status);

            // Trims the array to the byte count reported by the second call, so the caller gets no
            // unused bytes at the end.
            Array.Resize(ref value, size);
            return value;
        }

        public static void NCryptSetProperty(SafeNCryptHandle h, string property, byte[] value, NCryptSetPropertyFlags flags)
        {
            // value must not be null, because its Length is read before the native call.
            int status = NativeSetProperty(h, property, value, value.Length, flags);
            if (status != 0)
                throw new Win32Exception(status);
        }
    }
}
