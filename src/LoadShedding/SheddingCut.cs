namespace ForgePerformance.LoadShedding;

/// <summary>
/// The cuts the controller can refuse, as flags so one field holds every refused cut of a session
/// or a level.
/// </summary>
[Flags]
internal enum SheddingCut
{
    CorpseShadows = 1 << 0,
    CorpseTimer = 1 << 1,
    Dust = 1 << 2,
    Thinning = 1 << 3,
    Visor = 1 << 4,
    Garden = 1 << 5,
    DecorationShadows = 1 << 6,
    DecorationCulling = 1 << 7,
    DecorationAnimation = 1 << 8,
    DecorationLights = 1 << 9,
}
