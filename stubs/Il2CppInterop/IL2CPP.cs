// Stand-in for Il2CppInterop's IL2CPP static API, Il2CppException, DelegateSupport, ClassInjector,
// HideFromIl2Cpp and Il2CppInteropUtils: all answer from the stand-in class registry.
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        public static IntPtr GetIl2CppClass(string assemblyName, string namespaze, string className) =>
            Il2CppRuntime.ByClass.Values.FirstOrDefault(c => c.Declaring == null && c.Image == assemblyName && c.Namespace == namespaze && c.Name == className)?.Block ?? IntPtr.Zero;

        public static IntPtr GetIl2CppNestedType(IntPtr enclosingType, string nestedTypeName) =>
            Il2CppRuntime.ByClass.Values.FirstOrDefault(c => c.Declaring?.Block == enclosingType && c.Name == nestedTypeName)?.Block ?? IntPtr.Zero;

        /// <summary>Searches the class, then its parents, as il2cpp_class_get_field_from_name does.</summary>
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            for (var info = Il2CppRuntime.ByClass.GetValueOrDefault(clazz); info != null; info = info.Parent)
                foreach (var field in info.Fields)
                    if (Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(field)) == fieldName) return field;
            return IntPtr.Zero;
        }

        public static uint il2cpp_field_get_offset(IntPtr field) => (uint)Marshal.ReadInt32(field, 24);

        /// <summary>Writes the static member's value: an object's pointer, or a plain value's bytes.</summary>
        public static void il2cpp_field_static_get_value(IntPtr field, void* value)
        {
            var member = Il2CppRuntime.Fields[field];
            var current = member is PropertyInfo property ? property.GetValue(null) : ((FieldInfo)member).GetValue(null);
            if (current is null or Il2CppObjectBase) *(IntPtr*)value = ((Il2CppObjectBase)current)?.Pointer ?? IntPtr.Zero;
            else Marshal.StructureToPtr(current, (IntPtr)value, false);
        }

        /// <summary>Runs the registered method on the object at <paramref name="obj"/>; a throw comes back through <paramref name="exc"/>.</summary>
        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            var target = Il2CppRuntime.Methods[method];
            var parameters = target.GetParameters();
            var args = new object[parameters.Length];
            for (var i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                args[i] = typeof(Il2CppObjectBase).IsAssignableFrom(type) ? Il2CppRuntime.Wrap(type, (IntPtr)param[i]) : Marshal.PtrToStructure((IntPtr)param[i], type);
            }
            try
            {
                var result = target.Invoke(target.IsStatic ? null : Il2CppRuntime.Wrap(target.DeclaringType, obj), args);
                // A result that is not a wrapped object, such as an int or a struct, comes back as
                // IntPtr.Zero here, whereas il2cpp_runtime_invoke returns a value-type result
                // boxed as a native object.
                return (result as Il2CppObjectBase)?.Pointer ?? IntPtr.Zero;
            }
            catch (TargetInvocationException error)
            {
                // What goes into exc is a plain Il2CppSystem.Object that only carries the managed
                // exception in its state, not a native exception object of the thrown type.
                var thrown = Il2CppRuntime.Create(typeof(Il2CppSystem.Object));
                Il2CppRuntime.State(thrown.Pointer)["exception"] = error.InnerException;
                exc = thrown.Pointer;
                return IntPtr.Zero;
            }
        }

        public static IntPtr il2cpp_object_get_class(IntPtr obj) => Marshal.ReadIntPtr(obj);

        /// <summary>A native string: class, monitor, int length at 16, UTF-16 characters from 20.</summary>
        public static string Il2CppStringToManaged(IntPtr il2CppString) =>
            il2CppString == IntPtr.Zero ? null : new string((char*)(il2CppString + 20), 0, Marshal.ReadInt32(il2CppString, 16));

        public static IntPtr ManagedStringToIl2Cpp(string str)
        {
            if (str == null) return IntPtr.Zero;
            var pointer = Il2CppRuntime.Block(22 + 2L * str.Length);
            Marshal.WriteIntPtr(pointer, Il2CppRuntime.Class(typeof(string)));
            Marshal.WriteInt32(pointer, 16, str.Length);
            str.AsSpan().CopyTo(new Span<char>((char*)(pointer + 20), str.Length));
            return pointer;
        }

        /// <summary>Bytes the stand-in runtime has allocated for native objects (it never frees them).</summary>
        public static long il2cpp_gc_get_used_size() => Il2CppRuntime.AllocatedBytes;

        /// <summary>The icall another stand-in registered with Il2CppRuntime.RegisterICall; null when none is.</summary>
        public static T ResolveICall<T>(string signature) where T : Delegate => Il2CppRuntime.ResolveICall<T>(signature);
    }

    public class Il2CppException : Exception
    {
        /// <summary>
        /// The message is the managed exception's own message, or a fixed text when there is none,
        /// whereas Il2CppInterop's class builds it from the native exception's formatted text and
        /// stack trace.
        /// </summary>
        public Il2CppException(IntPtr exception)
            : base((Il2CppRuntime.State(exception).GetValueOrDefault("exception") as Exception)?.Message ?? "IL2CPP exception") { }

        public static void RaiseExceptionIfNecessary(IntPtr returnedException)
        {
            if (returnedException != IntPtr.Zero) throw new Il2CppException(returnedException);
        }
    }

    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            var converted = Il2CppRuntime.Create<TIl2Cpp>();
            ((Il2CppSystem.Delegate)(object)converted).Body = @delegate;
            return converted;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // The plug-in imports the namespace and calls nothing in it.
    public static class ClassInjector { }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        private static readonly Dictionary<MethodBase, FieldInfo> Holders = new();
        private static ModuleBuilder _module;

        /// <summary>A static field holding the method's info pointer: one emitted holder type per method.</summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
        {
            if (Holders.TryGetValue(method, out var field)) return field;
            _module ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Il2CppMethodInfoPointers"), AssemblyBuilderAccess.Run).DefineDynamicModule("Pointers");
            var holder = _module.DefineType("MethodInfo" + Holders.Count, TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            holder.DefineField("NativeMethodInfoPtr", typeof(IntPtr), FieldAttributes.Public | FieldAttributes.Static);
            field = holder.CreateType()!.GetField("NativeMethodInfoPtr");
            field.SetValue(null, Il2CppRuntime.Method(method));
            return Holders[method] = field;
        }
    }
}
