using ValraVik.Core;
namespace ValraVik.Game;

/// <summary>
/// Out is a phase of its own, distinct from a never-lit Unlit.
/// </summary>
public enum CampfirePhase { Unlit, Igniting, Lit, Out }
