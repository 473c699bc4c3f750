// Stand-in for what kernel32.dll, user32.dll and GameAssembly.dll answer the plug-in: the C library in
// stubs/native (libGameAssembly.so) exports those names and forwards each call here.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using static Il2CppInterop.Runtime.Il2CppRuntime;

namespace Il2CppInterop.Runtime.Runtime;

internal static unsafe class NativeExports
{
    // The stand-in desktop: the game's one top-level window and the shell's, owned by another process.
    private const nint Game = 0x10010, Shell = 0x10020;
    private static readonly Dictionary<nint, uint> Threads = new();
    private static nint _lastHandle = 0x2000, _foreground = Game, _domain;
    private static uint _windowThread;

    /// <summary>
    /// Loads the library next to this assembly and hands it every export below. libGameAssembly.so
    /// answers [DllImport("GameAssembly")] by the runtime's own probing of the output folder; kernel32.dll
    /// and user32.dll don't exist on Linux, so their failed probes are resolved to the same library.
    /// </summary>
    internal static void Bind()
    {
        var library = NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(NativeExports).Assembly.Location)!, "libGameAssembly.so"));
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => name is "kernel32.dll" or "user32.dll" or "GameAssembly" ? library : IntPtr.Zero;
        var bind = (delegate* unmanaged<byte*, nint, void>)NativeLibrary.GetExport(library, "stand_in_bind");
        foreach (var method in typeof(NativeExports).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (!method.IsDefined(typeof(UnmanagedCallersOnlyAttribute))) continue;
            var name = Marshal.StringToHGlobalAnsi(method.Name);
            bind((byte*)name, method.MethodHandle.GetFunctionPointer());
            Marshal.FreeHGlobal(name);
        }
        _windowThread = CurrentThread();
    }

    private static uint CurrentThread() => uint.Parse(Path.GetFileName(new FileInfo("/proc/thread-self").LinkTarget));

    private static int Copy(string text, char* buffer, int capacity)
    {
        if (text == null || capacity <= 0) return 0;
        var length = Math.Min(text.Length, capacity - 1);
        text.AsSpan(0, length).CopyTo(new Span<char>(buffer, length));
        buffer[length] = '\0';
        return length;
    }

    // A file of /proc/self/task/<tid> for an open thread handle; null once the thread is gone.
    private static string Task(nint handle, string file)
    {
        try { return Threads.TryGetValue(handle, out var id) ? File.ReadAllText($"/proc/self/task/{id}/{file}") : null; }
        catch (IOException) { return null; }
    }

    [UnmanagedCallersOnly]
    private static nint GetModuleHandleW(char* name) =>
        name != null && Path.GetFileNameWithoutExtension(new string(name)).Equals("GameAssembly", StringComparison.OrdinalIgnoreCase) ? ImageBase : 0;

    [UnmanagedCallersOnly]
    private static uint GetModuleFileNameW(nint module, char* buffer, uint size) =>
        module != 0 && module == ImageBase ? (uint)Copy(ImagePath, buffer, (int)size) : 0;

    [UnmanagedCallersOnly]
    private static uint GetCurrentThreadId() => CurrentThread();

    [UnmanagedCallersOnly]
    private static uint GetThreadId(nint thread) => Threads.GetValueOrDefault(thread);

    [UnmanagedCallersOnly]
    private static nint OpenThread(uint access, int inherit, uint id)
    {
        if (!Directory.Exists($"/proc/self/task/{id}")) return 0;
        Threads[_lastHandle += 4] = id;
        return _lastHandle;
    }

    [UnmanagedCallersOnly]
    private static int CloseHandle(nint handle) => Threads.Remove(handle) ? 1 : 0;

    /// <summary>Linux counts thread time in clock ticks of 1/100 s; Windows in 100 ns units. Creation counts from boot.</summary>
    [UnmanagedCallersOnly]
    private static int GetThreadTimes(nint thread, long* creation, long* exit, long* kernel, long* user)
    {
        if (Task(thread, "stat") is not { } text) return 0;
        // Fields after the parenthesised command name, from field 3 (state) on.
        var stat = text[(text.LastIndexOf(')') + 2)..].Split(' ');
        *creation = long.Parse(stat[19]) * 100_000;
        *exit = 0;
        *kernel = long.Parse(stat[12]) * 100_000;
        *user = long.Parse(stat[11]) * 100_000;
        return 1;
    }

    /// <summary>The thread's name (comm, as .NET sets it from Thread.Name), freed by the caller with LocalFree.</summary>
    [UnmanagedCallersOnly]
    private static int GetThreadDescription(nint thread, nint* description)
    {
        var name = Task(thread, "comm");
        *description = name == null ? 0 : Marshal.StringToHGlobalUni(name.TrimEnd('\n'));
        return name == null ? unchecked((int)0x80070006) : 0;
    }

    [UnmanagedCallersOnly]
    private static nint LocalFree(nint memory)
    {
        Marshal.FreeHGlobal(memory);
        return 0;
    }

    [UnmanagedCallersOnly]
    private static int EnumWindows(nint callback, nint parameter)
    {
        foreach (var window in new[] { Shell, Game })
            if (((delegate* unmanaged<nint, nint, int>)callback)(window, parameter) == 0) break;
        return 1;
    }

    [UnmanagedCallersOnly]
    private static uint GetWindowThreadProcessId(nint window, uint* process)
    {
        var (owner, thread) = window == Game ? ((uint)Environment.ProcessId, _windowThread) : window == Shell ? (1u, 1u) : (0u, 0u);
        if (process != null) *process = owner;
        return thread;
    }

    [UnmanagedCallersOnly]
    private static int GetClassNameW(nint window, char* buffer, int capacity) =>
        Copy(window == Game ? "UnityWndClass" : window == Shell ? "Progman" : null, buffer, capacity);

    [UnmanagedCallersOnly]
    private static int IsWindowVisible(nint window) => window is Game or Shell ? 1 : 0;

    [UnmanagedCallersOnly]
    private static nint GetForegroundWindow() => _foreground;

    [UnmanagedCallersOnly]
    private static int SetForegroundWindow(nint window)
    {
        if (window is not (Game or Shell)) return 0;
        _foreground = window;
        return 1;
    }

    [UnmanagedCallersOnly]
    private static nint GetShellWindow() => Shell;

    [UnmanagedCallersOnly]
    private static nint il2cpp_domain_get() => _domain != 0 ? _domain : _domain = Block(16);

    /// <summary>One assembly per image, and the assembly pointer is the image pointer.</summary>
    [UnmanagedCallersOnly]
    private static nint il2cpp_domain_get_assemblies(nint domain, nuint* count)
    {
        var images = Images.Values.ToArray();
        var array = Block(images.Length * IntPtr.Size);
        for (var i = 0; i < images.Length; i++) Marshal.WriteIntPtr(array, i * IntPtr.Size, images[i].Block);
        *count = (nuint)images.Length;
        return array;
    }

    [UnmanagedCallersOnly]
    private static nint il2cpp_assembly_get_image(nint assembly) => assembly;

    private static ImageInfo Image(nint image) => Images.Values.FirstOrDefault(info => info.Block == image);

    [UnmanagedCallersOnly]
    private static nuint il2cpp_image_get_class_count(nint image) => (nuint)(Image(image)?.Classes.Count ?? 0);

    [UnmanagedCallersOnly]
    private static nint il2cpp_image_get_class(nint image, uint index) =>
        Image(image) is { } info && index < info.Classes.Count ? info.Classes[(int)index].Block : 0;

    /// <summary>The iterator holds how many methods were handed out so far.</summary>
    [UnmanagedCallersOnly]
    private static nint il2cpp_class_get_methods(nint klass, nint* iterator) =>
        ByClass.TryGetValue(klass, out var info) && *iterator < info.Methods.Count ? info.Methods[(int)(*iterator)++] : 0;

    [UnmanagedCallersOnly]
    private static nint il2cpp_method_get_name(nint method) => Marshal.ReadIntPtr(method, 16);

    [UnmanagedCallersOnly]
    private static nint il2cpp_method_get_class(nint method) => Marshal.ReadIntPtr(method, 24);

    [UnmanagedCallersOnly]
    private static nint il2cpp_class_get_name(nint klass) => Marshal.ReadIntPtr(klass, 16);
}
