using CullingSystem;
using ForgePerformance.LoadShedding;
using Cullables = Il2CppSystem.Collections.Generic.List<CullingSystem.C_Cullable>;

// SheddingHooks imports this namespace for the scope its shadow hook carries.
namespace DecorationShedding;

/// <summary>The decoration casters one shadow injection goes without, put back by ShadowRestore.</summary>
internal sealed record ShadowScope(Cullables List, RemovalPlan<C_Cullable> Plan);
