// Stand-in for the game's GameAssembly.dll: a small PE image with one short x64 body per stand-in game
// method, written to the game folder and mapped in memory at its section addresses.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Il2CppInterop.Runtime;

/// <summary>Methods carrying the same <see cref="Shared"/> key get one native body, as IL2CPP's identical-code folding gives them.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class Il2CppBodyAttribute : Attribute
{
    public string Shared { get; set; }
}

public static partial class Il2CppRuntime
{
    private static readonly string[] GameAssemblies = { "UnityEngine", "Modules-ASM", "Assets-ASM", "Plugins-ASM", "Wwise-ASM" };
    private const int FileAlign = 0x200, SectionAlign = 0x1000, BodySize = 32;
    private static byte[] _file;
    internal static IntPtr ImageBase;
    internal static string ImagePath;

    /// <summary>
    /// Starts the stand-in runtime for a game folder: writes and maps its GameAssembly.dll and makes
    /// the kernel32/user32/GameAssembly imports answer. The loader calls it before any plug-in loads.
    /// The image is built once per process; every call writes the same bytes into its own folder.
    /// </summary>
    public static void Start(string gameFolder)
    {
        if (_file == null)
        {
            Runtime.NativeExports.Bind();
            _file = BuildImage();
        }
        Directory.CreateDirectory(gameFolder);
        ImagePath = Path.GetFullPath(Path.Combine(gameFolder, "GameAssembly.dll"));
        File.WriteAllBytes(ImagePath, _file);
    }

    private static unsafe byte[] BuildImage()
    {
        var code = new MemoryStream();
        var names = new StringBuilder();
        var bodies = new List<(IntPtr Info, int Offset)>();
        var shared = new Dictionary<string, int>();
        foreach (var name in GameAssemblies)
        {
            Assembly assembly;
            try { assembly = Assembly.Load(name); }
            catch (FileNotFoundException) { continue; }
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsInterface || type.ContainsGenericParameters || type.IsDefined(typeof(CompilerGeneratedAttribute)) ||
                    typeof(Delegate).IsAssignableFrom(type)) continue;
                foreach (var info in Register(type).Methods)
                {
                    var method = Methods[info];
                    var key = method.GetCustomAttribute<Il2CppBodyAttribute>()?.Shared;
                    if (key == null || !shared.TryGetValue(key, out var offset))
                    {
                        offset = (int)code.Length;
                        code.Write(Body(bodies.Count));
                        if (key != null) shared[key] = offset;
                    }
                    bodies.Add((info, offset));
                    names.Append(method.DeclaringType.FullName).Append("::").Append(method.Name).Append('\n');
                }
            }
        }
        var sections = new (string Name, byte[] Data, uint Flags)[] { (".text", code.ToArray(), 0x60000020), (".rdata", Encoding.ASCII.GetBytes(names.ToString()), 0x40000040) };
        var file = Pe(sections, out var layout, out var imageSize);
        // Mapped as the loader would: headers at the base, each section at its virtual address.
        ImageBase = (IntPtr)NativeMemory.AlignedAlloc((nuint)imageSize, 0x10000);
        new Span<byte>((void*)ImageBase, imageSize).Clear();
        Marshal.Copy(file, 0, ImageBase, FileAlign);
        for (var i = 0; i < sections.Length; i++) Marshal.Copy(file, layout[i].File, ImageBase + layout[i].Virtual, layout[i].Raw);
        foreach (var (info, offset) in bodies) Marshal.WriteIntPtr(info, ImageBase + layout[0].Virtual + offset);
        return file;
    }

    // push rbx; sub rsp,0x20; mov rbx,rcx; mov eax,index; add rsp,0x20; pop rbx; ret; int3 padding.
    private static byte[] Body(int index)
    {
        var body = new byte[BodySize];
        Array.Fill(body, (byte)0xCC);
        new byte[] { 0x53, 0x48, 0x83, 0xEC, 0x20, 0x48, 0x8B, 0xD9, 0xB8, 0, 0, 0, 0, 0x48, 0x83, 0xC4, 0x20, 0x5B, 0xC3 }.CopyTo(body, 0);
        BitConverter.TryWriteBytes(body.AsSpan(9), index);
        return body;
    }

    private static int Align(int value, int alignment) => (value + alignment - 1) / alignment * alignment;

    /// <summary>A PE32+ DLL for x64: DOS stub header, COFF header, optional header, section table, sections.</summary>
    private static byte[] Pe((string Name, byte[] Data, uint Flags)[] sections, out (int File, int Virtual, int Raw)[] layout, out int imageSize)
    {
        layout = new (int, int, int)[sections.Length];
        int fileAt = FileAlign, virtualAt = SectionAlign;
        for (var i = 0; i < sections.Length; i++)
        {
            layout[i] = (fileAt, virtualAt, Align(sections[i].Data.Length, FileAlign));
            fileAt += layout[i].Raw;
            virtualAt += Align(Math.Max(1, sections[i].Data.Length), SectionAlign);
        }
        imageSize = virtualAt;
        var file = new byte[fileAt];
        using var w = new BinaryWriter(new MemoryStream(file));
        w.Write((ushort)0x5A4D);
        w.Seek(0x3C, SeekOrigin.Begin);
        w.Write(0x80);
        w.Seek(0x80, SeekOrigin.Begin);
        // COFF: "PE\0\0", AMD64, section count, no symbols, optional header size, DLL | executable | large address aware.
        w.Write(0x4550);
        w.Write((ushort)0x8664);
        w.Write((ushort)sections.Length);
        w.Write(0L);
        w.Write(0);
        w.Write((ushort)240);
        w.Write((ushort)0x2022);
        // Optional header (PE32+): linker 14.0, code and data sizes, no entry point, base of code.
        w.Write((ushort)0x20B);
        w.Write((ushort)14);
        w.Write(layout[0].Raw);
        w.Write(layout[1].Raw);
        w.Write(0);
        w.Write(0);
        w.Write(layout[0].Virtual);
        w.Write(0x180000000L);
        w.Write(SectionAlign);
        w.Write(FileAlign);
        // OS 6.0, image 0.0, subsystem 6.0, then image and header sizes, checksum, GUI subsystem,
        // high-entropy VA | dynamic base | NX, stack and heap sizes, 16 empty data directories.
        w.Write((ushort)6);
        w.Write((ushort)0);
        w.Write(0);
        w.Write((ushort)6);
        w.Write((ushort)0);
        w.Write(0);
        w.Write(imageSize);
        w.Write(FileAlign);
        w.Write(0);
        w.Write((ushort)2);
        w.Write((ushort)0x160);
        foreach (var size in new[] { 0x100000L, 0x1000L, 0x100000L, 0x1000L }) w.Write(size);
        w.Write(0);
        w.Write(16);
        w.Seek(16 * 8, SeekOrigin.Current);
        for (var i = 0; i < sections.Length; i++)
        {
            w.Write(Encoding.ASCII.GetBytes(sections[i].Name.PadRight(8, '\0')));
            w.Write(sections[i].Data.Length);
            w.Write(layout[i].Virtual);
            w.Write(layout[i].Raw);
            w.Write(layout[i].File);
            w.Write(0L);
            w.Write(0);
            w.Write(sections[i].Flags);
            sections[i].Data.CopyTo(file, layout[i].File);
        }
        return file;
    }
}
