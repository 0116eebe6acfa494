using UnityEngine;

namespace ValraVik.Game;

// One world instance of a grass card (deterministic layout data)
public readonly struct GrassCardInstance {
	public readonly Vector2Int Cell;
	public readonly Vector3 Position;
	public readonly float Height;
	public readonly float Yaw;
	public readonly GrassTier Tier;
	public readonly bool SecondTuft;
	/// <summary>
	/// Low tufts are 1.4x wider than tall, e.g. height 0.5 gives width 0.7; other tiers are square.
	/// </summary>
	public float Width => Tier == GrassTier.Low ? Height * 1.4f : Height;

	public GrassCardInstance(Vector2Int cell, Vector3 position, float height, float yaw, GrassTier tier, bool secondTuft = false) {
		Cell = cell;
		Position = position;
		Height = height;
		Yaw = yaw;
		Tier = tier;
		SecondTuft = secondTuft;
	}
}
