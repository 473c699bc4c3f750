/*
 * Classifies scene decorations for load shedding by a class, the kind of use, and a set of risk
 * flags.
 */
namespace ForgePerformance.LoadShedding;

using UnityEngine;

internal enum DecorationClass
{  Unknown, Gameplay, VisualRotator, CombatDecal, StaticGeneralLight }

internal enum DecorationUse
{  Shadow, Distance, Animation, Decal, Light }

/// <summary>
/// Each risk value is a distinct bit, so several risks combine in one value.
/// </summary>
[Flags]
internal enum DecorationRisk
{
	None = 0,
	UnknownComponent = 1,
	Gameplay = 2,
	Collider = 4,
	BlocksSight = 8,
	AnimationEvents = 16,
	RootMotion = 32,
	StateBehaviour = 64,
	ControlledLight = 128,
	PlayerLight = 256,
	UnverifiedLightReceiver = 512
}
