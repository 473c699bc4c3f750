/*
 * Decides whether a Harmony patch may detour a native game method, and applies the patch only when
 * that method is admitted. Patch calls Before, which resolves the method's native body through
 * Il2Cpp interop and checks the loaded module against a fingerprint. Before also refuses bodies
 * shared with other methods unless the embedded registry lists them, reads the same bytes from the
 * module file on disk and decodes the prologue. Patch then applies the patch and reverts it if
 * more than OverwriteLength bytes changed. Refusals and exceptions are reported through the error
 * callback as tab-separated records and return false, and the shared-body map is cached in
 * _sharedBodies on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using Iced.Intel;
using System.IO;
using System.Text.Json;
using ForgePerformance.LoadShedding;
using Il2CppInterop.Common;
using Code = Iced.Intel.Code;
using Mnemonic = Iced.Intel.Mnemonic;

namespace ForgePerformance.Crowd;

internal static partial class EntryAdmission
{
    /// <summary>
    /// OverwriteLength is the byte window a detour may touch; SnapshotLength sets how many bytes
    /// are read from the file and compared, so the decoder and Changed both work on 32-byte images.
    /// </summary>
    internal const int OverwriteLength = 6, SnapshotLength = 32;
    internal const string RefusedCode = "native-hook-prologue-refused";
    /// <summary>
    /// Parsed once, on first access: each array element yields a target name, an rva string whose
    /// first two characters are skipped and the rest parsed as hex, and the list of sharer names.
    /// </summary>
    private static readonly Lazy<SharedEntry[]> Registry = new(() =>
    {
        using var stream = typeof(EntryAdmission).Assembly.GetManifestResourceStream("shared-native-bodies.json")!;
        using var document = JsonDocument.Parse(stream);
        var entries = new List<SharedEntry>();
        foreach (var element in document.RootElement.EnumerateArray())
        {
            var sharers = new List<string>();
            foreach (var sharer in element.GetProperty("sharers").EnumerateArray()) sharers.Add(sharer.GetString()!);
            entries.Add(new(element.GetProperty("target").GetString()!, Convert.ToInt64(element.GetProperty("rva").GetString()![2..], 16), sharers.ToArray()));
        }
        return entries.ToArray();
    });
    /// <summary>
    /// Maps a native body address to the method-info pointers found on it; MethodName turns each
    /// pointer into a Class.Method string for Registered.
    /// </summary>
    private static Dictionary<nint, List<nint>>? _sharedBodies;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleFileNameW")]
    private static extern uint GetModuleFileName(nint module, StringBuilder path, int size);

    [DllImport("GameAssembly", EntryPoint = "il2cpp_domain_get", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Domain();
    [DllImport("GameAssembly", EntryPoint = "il2cpp_domain_get_assemblies", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint DomainAssemblies(nint domain, out nuint count);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_assembly_get_image", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint AssemblyImage(nint assembly);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_image_get_class_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint ImageClassCount(nint image);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_image_get_class", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ImageClass(nint image, uint index);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_class_get_methods", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ClassMethods(nint klass, ref nint iterator);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_method_get_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MethodNameOf(nint method);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_method_get_class", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint MethodClass(nint method);
    [DllImport("GameAssembly", EntryPoint = "il2cpp_class_get_name", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint ClassName(nint klass);

    /// <summary>
    /// Merges the patch type's Harmony attributes; a missing declaring type or method name gives
    /// null, which Before reports as method-not-found.
    /// </summary>
    internal static MethodBase? Target(Type patch)
    {
        var descriptor = HarmonyMethod.Merge(patch.GetFromType());
        return descriptor.declaringType != null && descriptor.methodName != null
            ? AccessTools.DeclaredMethod(descriptor.declaringType, descriptor.methodName, descriptor.argumentTypes)
            : null;
    }

    internal static bool PatchClass(Harmony patcher, Type patch, Action<string> error, bool sharersCheckedOffline = false)
    {
        var method = Target(patch);
        // Without a resolved target, the log name falls back to the patch class's own name.
        return Patch(method, method == null ? patch.Name : $"{method.DeclaringType?.FullName}.{method.Name}", patcher,
            () => patcher.CreateClassProcessor(patch).Patch(), error, sharersCheckedOffline);
    }

    internal static bool Patch(MethodBase? target, string name, Harmony patcher, Action patch, Action<string> error, bool sharersCheckedOffline = false)
    {
        try
        {
            // A null refusal means admitted; body and image are the native address and the file
            // bytes captured before patching, so Changed can measure the detour afterwards.
            if (Before(target, sharersCheckedOffline, out var body, out var image) is not { } refusal)
            {
                patch();
                // For example, a 5-byte jump written at offset 0 gives 5 and is kept, while a
                // change reaching offset 7 is reverted.
                var changed = Changed(body, image);
                if (changed <= OverwriteLength)
                {
                    return true;
                }
                // Removes every patch type this patcher's Id placed on the target, then falls
                // through to log the refusal.
                patcher.Unpatch(target!, HarmonyPatchType.All, patcher.Id);
                refusal = $"detour changed {changed} bytes";
            }
            error($"type=perf_native_hook\tstate=refused\tcode={RefusedCode}\ttarget={name}\treason={refusal}");
        }
        catch (Exception exception)
        {
            // Any exception, including one thrown while applying the patch, is logged as failed
            // rather than refused, and the method still returns false.
            error($"type=perf_native_hook\tstate=failed\tcode={RefusedCode}\ttarget={name}\treason={exception.GetType().Name}: {exception.Message}");
        }
        return false;
    }

    private static string? Before(MethodBase? method, bool sharersCheckedOffline, out nint body, out byte[] image)
    {
        body = IntPtr.Zero;
        image = Array.Empty<byte>();
        if (method == null) return "method-not-found";
        var accessor = Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method);
        var resolved = accessor?.GetValue(null);
        if (resolved is not nint info || info == IntPtr.Zero) return "native-method-info-unavailable";
        // The first pointer-sized field of the method info is read as the native body address.
        body = Marshal.ReadIntPtr(info);
        if (body == IntPtr.Zero) return "native-body-unavailable";
        var module = NativeModuleFingerprint.Verified("GameAssembly.dll", "C6A5C3CD8CA5FE2A8C1A71A3D107663E8CBF01404820DBBDA2EA10C4BFD7BF55", out var reason);
        if (module == IntPtr.Zero) return reason;
        // A shared body is refused unless a registry entry matches this Type.Method name, the
        // body's offset from the module base and the exact set of names on the body; callers that
        // already checked this pass sharersCheckedOffline to skip it.
        if (!sharersCheckedOffline && (_sharedBodies ??= SharedBodies()).TryGetValue(body, out var sharers) &&
            !Registered($"{method.DeclaringType?.Name}.{method.Name}", (long)body - module.ToInt64(), sharers.ConvertAll(MethodName)))
        {
            return "shared-native-method-body";
        }
        // Null here covers an out-of-range offset, a failed path lookup, no section holding all 32
        // bytes, a section without the required flag, or a short read.
        if (FileImage(module, body) is not { } file)
        {
            return "entry-outside-game-code";
        }
        image = file;
        if (PrologueRejection(image) is { } rejection)
        {
            return rejection;
        }
        var changed = Changed(body, image);
        // A nonzero difference means bytes were already rewritten; that is accepted only when it
        // stays within OverwriteLength and Harmony already has patch info for this method.
        if (changed != 0 && (changed > OverwriteLength || Harmony.GetPatchInfo(method) == null))
        {
            return "entry-patched-outside-harmony";
        }
        return null;
    }

    private static int Changed(nint body, byte[] image)
    {
        var current = new byte[image.Length];
        Marshal.Copy(body, current, 0, current.Length);
        var highest = 0;
        // highest is one past the last differing offset, not a count: differences at offsets 0 and
        // 4 give 5.
        for (var offset = 0; offset < current.Length; offset++) if (current[offset] != image[offset]) highest = offset + 1;
        return highest;
    }

    // A 5-byte near jump followed only by INT3 padding through the overwritten
    // window is accepted as is; every other instruction must be a plain legacy
    // integer operation on general-purpose registers.
    internal static string? PrologueRejection(byte[] code)
    {
        var decoder = Iced.Intel.Decoder.Create(64, new ByteArrayCodeReader(code));
        // Only instructions that start before offset 6 are decoded; the last one may run past the
        // window, and the checks below govern it.
        while (decoder.IP < OverwriteLength)
        {
            decoder.Decode(out var instruction);
            // offset is where the instruction starts, and it is used in the rejection text.
            var offset = unchecked((int)decoder.IP - instruction.Length);
            if (instruction.IsInvalid)
            {
                return "invalid-or-truncated-native-prologue";
            }
            if (instruction is { FlowControl: FlowControl.UnconditionalBranch, Length: 5 } &&
                instruction.GetOpKind(0) == OpKind.NearBranch64)
            {
                var padded = true;
                // Checks from the end of the jump up to OverwriteLength, and always at least one
                // byte: a jump at offset 0 ends at 5, so only byte 5 must be 0xCC. A jump without
                // that padding falls to the next check and is refused.
                for (var next = checked((int)decoder.IP); next < Math.Max(OverwriteLength, checked((int)decoder.IP) + 1); next++) padded &= code[next] == 0xCC;
                if (padded) return null;
            }
            if (instruction.FlowControl != FlowControl.Next)
            {
                return $"unsupported-native-prologue:{instruction.FlowControl}@{offset}";
            }
            // A 10-byte mov of a 64-bit immediate that crosses the window end is refused.
            if (instruction.Code == Code.Mov_r64_imm64 && decoder.IP > OverwriteLength)
            {
                return $"unsupported-native-prologue:mov-imm64-straddle@{offset}";
            }
            // Each register operand must be a general-purpose register; memory operands are not
            // checked here.
            for (var operand = 0; operand < instruction.OpCount; operand++)
            {
                if (instruction.GetOpKind(operand) == OpKind.Register && !instruction.GetOpRegister(operand).IsGPR())
                {
                    return $"unsupported-native-prologue:{instruction.Mnemonic}@{offset}";
                }
            }
            // Any non-legacy encoding is refused outright, and legacy instructions must use one of
            // the listed mnemonics.
            var refused = instruction.Encoding != EncodingKind.Legacy;
            if (!refused) refused = instruction.Mnemonic switch
            {
                Mnemonic.Add or Mnemonic.And or Mnemonic.Cmp or Mnemonic.Dec or Mnemonic.Inc
                    or Mnemonic.Lea or Mnemonic.Mov or Mnemonic.Movsx or Mnemonic.Movsxd or Mnemonic.Movzx
                    or Mnemonic.Nop or Mnemonic.Or or Mnemonic.Pop or Mnemonic.Push or Mnemonic.Sub
                    or Mnemonic.Test or Mnemonic.Xchg or Mnemonic.Xor => false,
                _ => true
            };
            if (refused)
            {
                return $"unsupported-native-prologue:{instruction.Mnemonic}@{offset}";
            }
        }
        // Reached when every instruction starting inside the window passed.
        return null;
    }

    private static byte[]? FileImage(nint module, nint target)
    {
        var rva = (long)target - (long)module;
        // Negative or oversized offsets mean the address is not inside this module's image.
        if (rva is < 0 or > int.MaxValue) return null;
        var path = new StringBuilder(1024);
        if (GetModuleFileName(module, path, path.Capacity) == 0) return null;
        using var file = File.OpenRead(path.ToString());
        using var reader = new BinaryReader(file);
        // Follows the PE layout: the header offset stored at 0x3C, the section count at +6 and the
        // optional-header size at +20; the section table starts 24 bytes past the header plus that
        // size.
        file.Position = 0x3C;
        var peOffset = reader.ReadInt32();
        file.Position = peOffset + 6;
        var sections = reader.ReadUInt16();
        file.Position = peOffset + 20;
        var optional = reader.ReadUInt16();
        file.Position = peOffset + 24 + optional;
        for (var index = 0; index < sections; index++)
        {
            var start = file.Position;
            file.Position += 8;
            var virtualSize = reader.ReadUInt32();
            var virtualAddress = reader.ReadUInt32();
            var rawSize = reader.ReadUInt32();
            var rawPointer = reader.ReadUInt32();
            file.Position = start + 36;
            var characteristics = reader.ReadUInt32();
            // All 32 snapshot bytes must lie within the smaller of the section's raw and virtual
            // sizes; otherwise the next section is tried.
            if (rva < virtualAddress || rva + SnapshotLength > virtualAddress + Math.Min(rawSize, virtualSize)) continue;
            // The first section that holds the bytes but lacks this characteristics bit ends the
            // search with null instead of continuing.
            if ((characteristics & 0x2000_0000) == 0) return null;
            file.Position = rawPointer + rva - virtualAddress;
            var bytes = reader.ReadBytes(SnapshotLength);
            return bytes.Length == SnapshotLength ? bytes : null;
        }
        return null;
    }

    private sealed record SharedEntry(string Target, long Rva, string[] Sharers);

    internal static bool Registered(string target, long rva, IReadOnlyCollection<string> onBody)
    {
        // Sorting both sides with an ordinal comparer makes the match order-insensitive, while
        // duplicates still count.
        var sorted = new List<string>(onBody);
        sorted.Sort(StringComparer.Ordinal);
        foreach (var entry in Registry.Value)
        {
            if (entry.Target != target || entry.Rva != rva) continue;
            // The target is added to the registry's sharers, so onBody must list exactly the
            // sharers plus the target.
            var sharers = new List<string>(entry.Sharers) { target };
            sharers.Sort(StringComparer.Ordinal);
            if (sharers.Count == sorted.Count && sharers.SequenceEqual(sorted)) return true;
        }
        return false;
    }

    /// <summary>
    /// Builds Class.Method from the native class and method names, the same form Before builds from
    /// DeclaringType.Name for the target.
    /// </summary>
    private static string MethodName(nint info)
        => $"{Marshal.PtrToStringAnsi(ClassName(MethodClass(info)))}.{Marshal.PtrToStringAnsi(MethodNameOf(info))}";
}
