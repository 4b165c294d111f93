/*
 * Seals and unseals byte arrays with DPAPI under the current Windows account and never shows a
 * prompt. Protect and Unprotect share one Run helper that pins the input, calls the API and copies
 * the result into a managed array, and the pair is exposed as the account store's seal.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using ZalriRa.Core;

namespace ZalriRa;

/// <summary>Windows' own encryption, bound to this Windows account. The bytes it produces mean
/// nothing on another disk, another machine, or another account — which is exactly the point.</summary>
internal static class Dpapi
{
    /// <summary>No prompt, ever.</summary>
    private const int UiForbidden = 0x1;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(
        ref Blob data, string? description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob data, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// The "ZalriRa" description is stored in the sealed blob; no extra entropy is passed, so the
    /// account binding is the only key.
    /// </summary>
    public static byte[] Protect(byte[] plain) => Run(plain, (ref Blob input, out Blob output) =>
        CryptProtectData(ref input, "ZalriRa", 0, 0, 0, UiForbidden, out output));

    /// <summary>
    /// Bytes sealed under another account or altered on disk make the call fail, and Run throws a
    /// Win32Exception.
    /// </summary>
    public static byte[] Unprotect(byte[] sealedBytes) => Run(sealedBytes, (ref Blob input, out Blob output) =>
        CryptUnprotectData(ref input, 0, 0, 0, 0, UiForbidden, out output));

    /// <summary>The seal the account store uses.</summary>
    public static AccountStore.SessionSeal Seal { get; } = new(Protect, Unprotect);

    private delegate bool Call(ref Blob input, out Blob output);

    /// <summary>The output buffer belongs to the crypto API, so it is copied out and must go
    /// back with LocalFree.</summary>
    private static byte[] Run(byte[] bytes, Call call)
    {
        // Pinned so the GC can't move the array while the API reads through its raw address.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = bytes.Length, Data = pin.AddrOfPinnedObject() };
            // SetLastError on the imports makes this error code valid; on failure there is no
            // output buffer to free.
            if (!call(ref input, out var output))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // Copied into managed memory before the finally block hands the buffer back.
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally { LocalFree(output.Data); }
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// Sequential layout mirrors DATA_BLOB: a 32-bit size followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public nint Data;
    }
}
