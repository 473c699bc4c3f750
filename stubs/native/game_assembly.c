/* Stand-in for the Windows and IL2CPP exports the plug-in imports (kernel32.dll, user32.dll,
   GameAssembly.dll): each forwards to the managed stand-in runtime, which binds the targets at
   Il2CppRuntime.Start through stand_in_bind. Every argument of these imports is an integer or a
   pointer, so on x64 one forwarder shape passes all of them through in their registers. */
#include <stdint.h>
#include <string.h>

typedef intptr_t (*target)(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t);

#define EXPORTS \
    X(GetModuleHandleW) X(GetModuleFileNameW) X(GetCurrentThreadId) X(GetThreadId) X(OpenThread) \
    X(CloseHandle) X(GetThreadTimes) X(GetThreadDescription) X(LocalFree) X(EnumWindows) \
    X(GetWindowThreadProcessId) X(GetClassNameW) X(IsWindowVisible) X(GetForegroundWindow) \
    X(SetForegroundWindow) X(GetShellWindow) X(il2cpp_domain_get) X(il2cpp_domain_get_assemblies) \
    X(il2cpp_assembly_get_image) X(il2cpp_image_get_class_count) X(il2cpp_image_get_class) \
    X(il2cpp_class_get_methods) X(il2cpp_method_get_name) X(il2cpp_method_get_class) X(il2cpp_class_get_name)

/* Before Start binds a target, its export answers 0 (no module, no thread, no window). */
#define X(name) \
    static target bound_##name; \
    intptr_t name(intptr_t a, intptr_t b, intptr_t c, intptr_t d, intptr_t e) \
    { return bound_##name ? bound_##name(a, b, c, d, e) : 0; }
EXPORTS
#undef X

void stand_in_bind(const char *name, target body)
{
#define X(export) if (strcmp(name, #export) == 0) bound_##export = body;
    EXPORTS
#undef X
}

/* Probe imports GetClassName with CharSet.Unicode; only Windows appends the W to such a name. */
intptr_t GetClassName(intptr_t, intptr_t, intptr_t, intptr_t, intptr_t) __attribute__((alias("GetClassNameW")));
