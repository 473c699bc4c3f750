/*
 * Hands out a loaded native module's handle only in a 64-bit process and only when the SHA-256 of
 * its file on disk equals the expected value. Otherwise it returns zero, with a note naming the
 * reason.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ForgePerformance.LoadShedding;

internal static class NativeModuleFingerprint {
    internal const string GameSha256 = "C6A5C3CD8CA5FE2A8C1A71A3D107663E8CBF01404820DBBDA2EA10C4BFD7BF55";

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW", CharSet = CharSet.Unicode)]
    private static extern uint GetModuleFileName(IntPtr module, StringBuilder path, int size);

    internal static IntPtr Verified(string name, string expected, out string note) {
        note = "none";
        if (IntPtr.Size != 8) {
            note = "requires_x64";
            return IntPtr.Zero;
        }
        var module = GetModuleHandle(name);
        if (module == IntPtr.Zero) {
            note = name + "_not_loaded";
            return IntPtr.Zero;
        }
        var path = new StringBuilder(1024);
        // A zero return means the path could not be read, and the 1024-character buffer is the
        // limit passed in.
        if (GetModuleFileName(module, path, path.Capacity) == 0) {
            note = "module_path_unavailable";
            return IntPtr.Zero;
        }
        var actual = FileHashCache.Sha256(path.ToString());
        // This is an exact, case-sensitive string comparison; on a mismatch the note carries the
        // actual hash.
        if (actual != expected) {
            note = "unsupported_" + name + "_sha256:" + actual;
            return IntPtr.Zero;
        }
        return module;
    }
}
