using System.Runtime.InteropServices;

namespace ForgePerformance.Crowd;

internal static partial class EntryAdmission
{
    /// <summary>
    /// Every native body that more than one method info points at (identical code folding), with
    /// those method infos, from a walk of every class of every image in the domain.
    /// </summary>
    private static Dictionary<nint, List<nint>> SharedBodies()
    {
        var bodies = new Dictionary<nint, List<nint>>();
        var assemblies = DomainAssemblies(Domain(), out var count);
        for (var a = 0; a < (int)count; a++)
        {
            var image = AssemblyImage(Marshal.ReadIntPtr(assemblies, a * IntPtr.Size));
            for (uint c = 0, classes = (uint)ImageClassCount(image); c < classes; c++)
            {
                var klass = ImageClass(image, c);
                nint iterator = 0;
                for (var method = ClassMethods(klass, ref iterator); method != 0; method = ClassMethods(klass, ref iterator))
                {
                    nint body = Marshal.ReadIntPtr(method);
                    if (body == 0) continue;
                    if (!bodies.TryGetValue(body, out var methods)) bodies[body] = methods = new();
                    methods.Add(method);
                }
            }
        }
        foreach (var (body, methods) in bodies) if (methods.Count < 2) bodies.Remove(body);
        return bodies;
    }
}
