using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;
using System;

namespace ValraVik.Game;

// One fruit tree: the stage child for its growth is shown, and its
// trunk/leaves/blossom/fruit/snow parts toggle with the season. Leaf
// materials swap to seasonal ones. A painted card replaces the model
// where the library has one.
public readonly struct FruitTreeVisibility {
	/// <summary>
	/// Trunk is always true; it is set by the constructor, not by a parameter.
	/// </summary>
	public readonly bool Trunk;
	public readonly bool Leaves;
	public readonly bool Blossom;
	public readonly bool Fruit;
	public readonly bool Snow;

	public FruitTreeVisibility(bool leaves, bool blossom, bool fruit, bool snow) {
		Trunk = true;
		Leaves = leaves;
		Blossom = blossom;
		Fruit = fruit;
		Snow = snow;
	}

	public static FruitTreeVisibility At(TreeRules tree, int stage, Season season) {
		var name = FarmSeasons.Name(season);
		// Blossom needs stage 1 or above. Fruit needs the last stage, Stages - 1.
		return new FruitTreeVisibility(!tree.Deciduous || season != Season.Winter, stage >= 1 && name == tree.BlossomSeason, stage == tree.Stages - 1 && tree.FruitSeasons.Contains(name), season == Season.Winter);
	}
}

public sealed class FruitTreeView {
	public readonly GameObject Root;
	private readonly Transform[] stages;
	public readonly Vector3 Position;
	private readonly Transform[,] parts;
	private readonly TreeRules rules;
	private readonly LeafBinding[][] leaves;
	private readonly EnvironmentMaterials materials;
	private readonly GameObject petals;
	private readonly int stage;
	private readonly PaintedPlantCard painted;
	private readonly PaintedTree paintedTree;

	private sealed class LeafBinding {
		public Renderer Renderer;
		public Material[] Slots;
		public bool[] Foliage;
	}

	// indices match the visibility switch in SetSeason
	private static readonly string[] PartNames = { "trunk", "leaves", "blossom", "fruit", "snow" };

	public FruitTreeView(GameObject root, TreeRules rules, int stage, Vector3 position, EnvironmentMaterials materials, Mesh petalQuad = null, PaintedCropLibrary paintedLibrary = null, Material contactShadow = null) {
		this.rules = rules;
		// Clamped to 0..Stages-1 so visibility and stage lookup stay in range.
		this.stage = Math.Max(0, Math.Min(rules.Stages - 1, stage));
		Position = position;
		// the root sits at the tree's cell; petal cards are placed relative to it
		root.transform.localPosition = position;
		Root = root;
		this.materials = materials;
		// Petals are built once for spring and only toggled by SetSeason afterwards. Build returns
		// none for trees other than cherry and apple.
		var cellPetals = PetalCards.Build(rules.Id, position, Season.Spring);
		if (petalQuad != null && cellPetals.Count > 0) {
			petals = new GameObject("Fallen petals");
			petals.transform.SetParent(root.transform, false);
			var petalMaterial = materials.Get(EnvironmentSurface.Petals);
			foreach (var petal in cellPetals) {
				var child = new GameObject("Petals", typeof(MeshFilter), typeof(MeshRenderer));
				child.transform.SetParent(petals.transform, false);
				// Petal positions are in the root's parent space, so subtracting the root position
				// makes them local.
				child.transform.localPosition = petal.Position - position;
				child.transform.localRotation = Quaternion.Euler(0, petal.Yaw, 0);
				child.transform.localScale = Vector3.one * petal.Scale;
				child.GetComponent<MeshFilter>().sharedMesh = petalQuad;
				var petalRenderer = child.GetComponent<MeshRenderer>();
				petalRenderer.sharedMaterial = petalMaterial;
				petalRenderer.shadowCastingMode = ShadowCastingMode.Off;
			}
			// Hidden until SetSeason sees spring.
			petals.SetActive(false);
		}
		stages = CropStages.Find(root.transform, rules.Id);
		parts = new Transform[stages.Length, PartNames.Length];
		leaves = new LeafBinding[stages.Length][];
		for (var i = 0; i < stages.Length; i++) {
			foreach (var transform in stages[i].GetComponentsInChildren<Transform>(true)) {
				for (var p = 0; p < PartNames.Length; p++) {
					// If several children end with the same part name, the last one visited wins.
					if (MaterialMap.Normalize(transform.name).EndsWith("_" + PartNames[p], StringComparison.OrdinalIgnoreCase)) {
						parts[i, p] = transform;
					}
				}
			}
			var foliageRenderers = parts[i, 1] != null ? parts[i, 1].GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
			leaves[i] = new LeafBinding[foliageRenderers.Length];
			for (var r = 0; r < foliageRenderers.Length; r++) {
				var slots = foliageRenderers[r].sharedMaterials;
				var binding = new LeafBinding { Renderer = foliageRenderers[r], Slots = slots, Foliage = new bool[slots.Length] };
				for (var s = 0; s < slots.Length; s++) {
					// Foliage slots are identified here, before any seasonal swap. Once SetSeason
					// replaces them, they no longer compare equal to this material.
					binding.Foliage[s] = slots[s] == materials.Get(EnvironmentSurface.FruitFoliage);
				}
				leaves[i][r] = binding;
			}
		}
		if (paintedLibrary?.HasTree(rules.Id) == true) {
			paintedTree = paintedLibrary.Tree(rules.Id);
			// the card's variation seed comes from the tree's position
			painted = PaintedPlantCard.Create(root.transform, rules.Id + " painted", paintedLibrary.Material, contactShadow, (int)(position.x * 31f + position.z * 17f), true);
		}
	}

	// deciduous trees drop their leaves in winter and snow shows in winter;
	// blossom only in its season; fruit only on mature trees in its seasons
	public void SetSeason(Season season) {
		if (petals != null) {
			petals.SetActive(season == Season.Spring);
		}
		if (painted != null) {
			// The painted card replaces every stage model, so they are all hidden.
			foreach (var transform in stages) {
				transform.gameObject.SetActive(false);
			}
			var image = paintedTree.For(season);
			painted.Show(image, PaintedPlants.TreeWorldScale * PaintedPlants.YoungTreeScale(stage), PaintedPlants.TreeBend(season == Season.Winter && rules.Deciduous, (float)image.Height / image.Width));
			return;
		}
		var visibility = FruitTreeVisibility.At(rules, stage, season);
		for (var i = 0; i < stages.Length; i++) {
			// A stage beyond the available children shows the last one.
			stages[i].gameObject.SetActive(i == Math.Min(stage, stages.Length - 1));
			for (var p = 0; p < PartNames.Length; p++) {
				if (parts[i, p] != null) {
					var part = parts[i, p];
					var value = p switch {
						0 => visibility.Trunk,
						1 => visibility.Leaves,
						2 => visibility.Blossom,
						3 => visibility.Fruit,
						_ => visibility.Snow,
					};
					part.gameObject.SetActive(value);
				}
			}
			// non-deciduous trees keep summer foliage (no leaf drop)
			foreach (var binding in leaves[i]) {
				for (var s = 0; s < binding.Slots.Length; s++) {
					if (binding.Foliage[s]) {
						// Slots is reused and mutated in place, so it has to be reassigned to
						// sharedMaterials below to take effect.
						binding.Slots[s] = materials.Get(EnvironmentSurface.FruitFoliage, rules.Deciduous ? season : Season.Summer);
					}
				}
				binding.Renderer.sharedMaterials = binding.Slots;
			}
		}
	}
}
