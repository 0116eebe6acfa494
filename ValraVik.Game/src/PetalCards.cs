using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game;

// Spring petal carpet: flat ground cards around cherry/apple trees.
// Position/size derive deterministically from the seed and the trunk
// position, so the same layout is rebuilt without shared state. The quad
// mesh is built here.
public readonly struct PetalCardInstance {
	public readonly Vector3 Position;
	public readonly float Yaw;
	public readonly float Scale;

	public PetalCardInstance(Vector3 position, float yaw, float scale) {
		Position = position;
		Yaw = yaw;
		Scale = scale;
	}
}

public static class PetalCards {
	public static System.Collections.Generic.List<PetalCardInstance> Build(string tree, Vector3 trunk, Season season, int seed = 1234) {
		var cards = new System.Collections.Generic.List<PetalCardInstance>();
		if (season != Season.Spring || (tree != "cherry" && tree != "apple")) {
			return cards;
		}
		// Positions are truncated to centimetres before mixing, so the same trunk spot always
		// gives the same layout. The cherry offset separates cherry from apple at the same spot.
		var random = new System.Random(seed * 7919 + (int)(trunk.x * 100) * 104729 + (int)(trunk.z * 100) * 13007 + (tree == "cherry" ? 3571 : 0));
		// Cherry gets 5..8 cards, apple 2..3.
		var count = tree == "cherry" ? 5 + random.Next(4) : 2 + random.Next(2);
		for (var i = 0; i < count; i++) {
			var angle = random.NextDouble() * Math.PI * 2;
			// The square root spreads cards evenly over the disc's area, up to 1.1 from the trunk.
			var radius = (float)Math.Sqrt(random.NextDouble()) * 1.1f;
			// Cards sit 0.015 above ground. Yaw is 0..360 and scale 0.4..0.7.
			cards.Add(new PetalCardInstance(new Vector3(trunk.x + (float)Math.Cos(angle) * radius, 0.015f, trunk.z + (float)Math.Sin(angle) * radius), (float)random.NextDouble() * 360, 0.4f + (float)random.NextDouble() * 0.3f));
		}
		return cards;
	}

	// a flat unit quad centred on the origin
	public static Mesh MakeQuad() {
		var mesh = new Mesh { name = "Flat fallen petals" };
		mesh.vertices = new[] {
			new Vector3(-0.5f, 0, -0.5f),
			new Vector3(0.5f, 0, -0.5f),
			new Vector3(0.5f, 0, 0.5f),
			new Vector3(-0.5f, 0, 0.5f),
		};
		mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
		mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
		// Wound clockwise as seen from above, so the face and its normals point up.
		mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		return mesh;
	}
}
