/*
 * Checks whether a Windows COM port can be opened right now by trying an exclusive overlapped open
 * through CreateFileW. It returns null when the open succeeds, or a user-facing message otherwise.
 * Name validation and the Windows check run first, so the native call is reached only for
 * well-formed names on Windows.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;

namespace TelteRex.Services
{
    public static class SerialPortAvailability
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string fileName,
            uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition,
            uint flagsAndAttributes, nint templateFile);

        public static string? Probe(string portName)
        {
            string normalized = portName.Trim().ToUpperInvariant();
            // The pattern rejects COM0 and leading zeros, while " com3 " is normalized to "COM3"
            // and passes.
            if (!Regex.IsMatch(normalized, "^COM[1-9][0-9]*$"))
                return "Select a Windows COM port such as COM14.";
            if (!OperatingSystem.IsWindows()) return "Serial availability checking requires Windows.";

            const uint genericRead = 0x80000000, genericWrite = 0x40000000;
            const uint openExisting = 3, overlapped = 0x40000000;
            // The \\.\ prefix lets names above COM9 open, and share mode 0 asks for exclusive
            // access, so a port held elsewhere fails here; disposal releases it at once.
            using var handle = CreateFileW(@"\\.\" + normalized, genericRead | genericWrite, 0, IntPtr.Zero,
                openExisting, overlapped, IntPtr.Zero);
            if (!handle.IsInvalid) return null;

            // Read straight after the failed call, before other calls can overwrite the last
            // error.
            int error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            return error switch
            {
                2 or // ERROR_FILE_NOT_FOUND usually means an unplugged USB adapter.
                3 or
                1167 => "The serial port is missing or the adapter was disconnected. Refresh the ports and check the adapter.",
                5 => "The serial port is already in use or Windows denied access (error 5).",
                32 or // Sharing violation.
                33 or // Lock violation.
                170 => $"The serial port is in use or locked (Windows error {error}).",
                _ => $"Windows could not open the serial port (error {error}): {new System.ComponentModel.Win32Exception(error).Message}",
            };
        }
    }
}
