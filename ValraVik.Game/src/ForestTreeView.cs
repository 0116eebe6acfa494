using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game;

// One forested tile's living scenery: the stages are baked per tree type as
// "<type>_stump"/"_s0"/"_s1"/"_s2" parts of one model prefab. Exactly one
// stage part is active at a time. Chopping fells the tree when the server
// clears it, with a short shake on each hit; painted cards replace the
// mesh where the library has art, with generated fallback art when the
// model is missing.
public sealed class ForestTreeView {
	private sealed class Part {
		public Transform Transform;
		public int Stage;
		public bool Variant;
		public bool Leaves;
		public bool Snow;
		public bool Blossom;
	}

	private sealed class Binding {
		public Renderer Renderer;
		public Material[] Solid;
		public Material[] Faded;
	}

	public readonly GameObject Root;
	public readonly Vector3 Position;
	private readonly List<Part> parts = new();
	private readonly Binding[] bindings;
	private readonly EnvironmentMaterials materials;
	private readonly string type;
	private readonly bool quarry;
	private readonly bool variant;
	private readonly Quaternion yaw;
	private int hits;
	private int stage = int.MinValue;
	private float fall = -1f;
	private float shake;
	private bool faded;
	private bool present;
	private bool hasVariant;
	private Season season;
	private Bounds bounds;
	private readonly PaintedPlantCard painted;
	private readonly PaintedTree paintedTree;
	private readonly bool developed;
	private readonly PaintedPlantImage sapling;
	private readonly PaintedCard quarryCard;
	private readonly Sprite[] quarryImages;
	private const float QuarryWorldWidth = 1.3f;
	// set SetActive only on real transitions: native SetActive walks are
	// costly when many trees refresh every frame
	private sbyte rootOn = -1;

	private void ShowRoot(bool on) {
		var want = on ? (sbyte)1 : (sbyte)0;
		if (rootOn == want) {
			return;
		}
		rootOn = want;
		Root.SetActive(on);
	}

	public bool Painted => painted != null || quarryCard != null;

	public Bounds FramingBounds { get; private set; }

	public PaintedCard Card {
		get {
			if (painted != null && painted.gameObject.activeInHierarchy) {
				return painted;
			}
			if (quarryCard != null && quarryCard.gameObject.activeInHierarchy) {
				return quarryCard;
			}
			return null;
		}
	}

	public ForestTreeView(ResourceState resource, int index, int seed, GridRules grid, Transform parent, EnvironmentModels models, EnvironmentMaterials materials, GreyboxMaterials colors, PaintedCropLibrary paintedLibrary = null, Material contactShadow = null, bool developed = false) {
		this.materials = materials;
		type = resource.Type;
		quarry = resource.Kind == ResourceKind.Quarry;
		this.developed = developed;
		var cell = ForestStartLayout.CellSeed(seed, index);
		variant = (cell & 1) == 0;
		// Anchored resources sit at the centre of their cell (+0.5 on both axes); others sit on
		// the cell corner. The index is row-major: x = index % Width, y = index / Width.
		Position = GridPresentation.AtHeight(grid.ToWorld(index % grid.Width + (resource.Anchor.HasValue ? .5f : 0f), index / grid.Width + (resource.Anchor.HasValue ? .5f : 0f)), 0f);
		// Any type not named here, including unknown ones, gets the palm model.
		var model = quarry ? EnvironmentModel.Stonepile : type == "pine" ? EnvironmentModel.Pine : type == "oak" ? EnvironmentModel.Oak : type == "apple" ? EnvironmentModel.AppleTree : type == "cherry" ? EnvironmentModel.CherryTree : type == "orange" ? EnvironmentModel.OrangeTree : EnvironmentModel.Tree;
		Root = models.Spawn(model, parent) ?? Fallback(parent, colors, materials);
		Root.transform.localPosition = Position;
		// For a non-negative hash the yaw spans -15..15 degrees, e.g. cell 40 gives 40 % 31 - 15 =
		// -6.
		yaw = Quaternion.Euler(0f, (cell % 31) - 15f, 0f);
		Root.transform.localRotation = yaw;
		// Scale spans 0.9..1.1 for a non-negative hash, e.g. (cell >> 8) % 2001 = 1000 gives 0.9 +
		// 0.1 = 1.0.
		Root.transform.localScale = Vector3.one * (.9f + ((cell >> 8) % 2001) / 10000f);
		foreach (var part in Root.GetComponentsInChildren<Transform>(true)) {
			var partName = MaterialMap.Normalize(part.name).ToLowerInvariant();
			// The stump must match exactly, while stages match by prefix so "_s1_leaves" and
			// similar parts belong to their stage. "_s2b" also matches "_s2" and is stage 2. -2
			// marks children that are not stage parts.
			var partStage = partName == type + "_stump" ? -1 : partName.StartsWith(type + "_s0", StringComparison.Ordinal) ? 0 : partName.StartsWith(type + "_s1", StringComparison.Ordinal) ? 1 : partName.StartsWith(type + "_s2", StringComparison.Ordinal) ? 2 : -2;
			if (partStage != -2) {
				var partVariant = partName.StartsWith(type + "_s2b", StringComparison.Ordinal);
				hasVariant |= partVariant;
				parts.Add(new Part {
					Transform = part,
					Stage = partStage,
					Variant = partVariant,
					Leaves = partName.EndsWith("_leaves", StringComparison.Ordinal),
					Snow = partName.EndsWith("_snow", StringComparison.Ordinal),
					Blossom = partName.EndsWith("_blossom", StringComparison.Ordinal),
				});
			}
		}
		var renderers = Root.GetComponentsInChildren<Renderer>(true);
		bindings = new Binding[renderers.Length];
		for (var i = 0; i < renderers.Length; i++) {
			renderers[i].shadowCastingMode = ShadowCastingMode.On;
			bindings[i] = new Binding { Renderer = renderers[i] };
			// Framing bounds cover every renderer, including inactive stages, and are taken once
			// here. They are not updated as the stage changes.
			if (i == 0) {
				FramingBounds = renderers[i].bounds;
			} else {
				var encapsulated = FramingBounds;
				encapsulated.Encapsulate(renderers[i].bounds);
				FramingBounds = encapsulated;
			}
		}
		// quarry stones use painted stage images "quarry_s0".."quarry_s2"
		// when all three are present
		if (quarry) {
			var library = PaintedPropLibrary.LoadRuntime();
			var images = new Sprite[3];
			for (var i = 0; i < images.Length; i++) {
				images[i] = library?.Good("quarry_s" + i)?.Sprite;
			}
			// The painted stone card is only used when all three stage images exist; otherwise the
			// mesh path stays.
			if (Array.TrueForAll(images, image => image != null)) {
				quarryImages = images;
				quarryCard = PaintedCard.Create(Root.transform, "Quarry painted", library.Material);
				quarryCard.transform.position = parent.TransformPoint(Position + new Vector3(0f, .015f, -grid.CellSize * .65f));
				PaintedContactShadow.Create(quarryCard.transform, parent.TransformPoint(Position + new Vector3(0f, .008f, 0f)), grid.CellSize * 1.7f, grid.CellSize * 1.5f);
			}
		}
		if (!quarry && paintedLibrary?.HasTree(type) == true) {
			paintedTree = paintedLibrary.Tree(type);
			painted = PaintedPlantCard.Create(Root.transform, type + " painted", paintedLibrary.Material, contactShadow, index, true);
			// Sapling art is only used for developed views. Otherwise stage 0 shows the scaled
			// tree image.
			if (developed && paintedLibrary.HasSapling(type)) {
				sapling = paintedLibrary.Sapling(type);
			}
		}
		// This must run before any Fade, because it builds the Solid/Faded material arrays.
		SetSeason(Season.Summer);
	}

	private GameObject Fallback(Transform parent, GreyboxMaterials colors, EnvironmentMaterials environment) {
		var group = new GameObject(type + " (missing media)");
		group.transform.SetParent(parent, false);
		// Range(-1, 4) yields -1..2; quarries get no stump.
		foreach (var part in Enumerable.Range(-1, 4).Where(i => !quarry || i != -1)) {
			var child = new GameObject(part == -1 ? type + "_stump" : type + "_s" + part);
			child.transform.SetParent(group.transform, false);
			if (quarry) {
				// rock stages grow with the quarry stage
				colors.Primitive(child.name + "_rock", PrimitiveType.Sphere, child.transform, Vector3.up * (.18f + part * .12f), new Vector3(.85f, .35f + part * .3f, .8f), "#AAA69A").GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.IslandRock);
				continue;
			}
			var height = part < 0 ? .18f : part == 0 ? .65f : part == 1 ? 1.35f : 2.25f;
			colors.Primitive(child.name + "_trunk", PrimitiveType.Cylinder, child.transform, Vector3.up * height * .35f, new Vector3(.12f, height * .35f, .12f), "#A98C70").GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.Bark);
			if (part >= 0) {
				colors.Primitive(child.name + "_leaves", PrimitiveType.Sphere, child.transform, Vector3.up * height * .72f, new Vector3(height * .62f, height * .65f, height * .62f), "#7E9C62").GetComponent<Renderer>().sharedMaterial = environment.Get(type == "pine" ? EnvironmentSurface.PineNeedles : EnvironmentSurface.Foliage);
				colors.Primitive(child.name + "_snow", PrimitiveType.Sphere, child.transform, Vector3.up * height, new Vector3(height * .55f, .12f, height * .55f), "#F2F5F8").GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.Snow);
				if (type == "wildcherry") {
					colors.Primitive(child.name + "_blossom", PrimitiveType.Sphere, child.transform, new Vector3(.15f, height * .85f, -.15f), Vector3.one * height * .3f, "#F2B8CC");
				}
			}
		}
		return group;
	}

	/// <summary>
	/// Call this before SetSeason. SetSeason snapshots the renderers' current materials as Solid,
	/// so a still-faded tree would record its faded materials as solid.
	/// </summary>
	public void PrepareSeason() {
		if (faded) {
			foreach (var binding in bindings) {
				binding.Renderer.sharedMaterials = binding.Solid;
			}
		}
		faded = false;
	}

	public void SetSeason(Season value) {
		season = value;
		// non-pine leaf parts take the season's foliage material
		foreach (var part in parts) {
			if (part.Leaves && type != "pine") {
				foreach (var renderer in part.Transform.GetComponentsInChildren<Renderer>(true)) {
					renderer.sharedMaterial = materials.Get(EnvironmentSurface.FruitFoliage, value);
				}
			}
		}
		foreach (var binding in bindings) {
			// The snapshot is taken after the foliage swap so Solid holds this season's materials.
			binding.Solid = binding.Renderer.sharedMaterials;
			binding.Faded = new Material[binding.Solid.Length];
			for (var i = 0; i < binding.Solid.Length; i++) {
				binding.Faded[i] = materials.Faded(binding.Solid[i]);
			}
			if (faded) {
				binding.Renderer.sharedMaterials = binding.Faded;
			}
		}
		ApplyParts();
	}

	private void ApplyParts() {
		if (quarryCard != null) {
			// the painted stone card replaces the mesh renderers entirely
			foreach (var binding in bindings) {
				binding.Renderer.enabled = false;
			}
			// A negative stage (cleared, or not yet applied) hides the card. The clamp keeps the
			// image index within 0..2.
			quarryCard.gameObject.SetActive(stage >= 0);
			if (stage >= 0) {
				quarryCard.Show(quarryImages[Mathf.Clamp(stage, 0, 2)], QuarryWorldWidth);
				bounds = quarryCard.Bounds;
			}
		} else if (painted != null) {
			foreach (var part in parts) {
				// With a painted card, the mesh is only used to show the stump after clearing.
				part.Transform.gameObject.SetActive(part.Stage == -1 && stage == -1);
			}
			painted.gameObject.SetActive(stage >= 0);
			if (stage == 0 && sapling != null) {
				painted.Show(sapling, 1f, Vector4.zero);
				bounds = painted.Bounds;
			} else if (stage >= 0) {
				var image = paintedTree.For(season);
				painted.Show(image, PaintedPlants.TreeWorldScale * PaintedPlants.YoungTreeScale(stage), PaintedPlants.TreeBend(season == Season.Winter && type != "pine", (float)image.Height / image.Width));
				bounds = painted.Bounds;
			}
		} else {
			foreach (var part in parts) {
				// each stage has its own parts; s2/s2b alternate by cell
				// hash; leaves, snow and blossom follow the season
				var on = part.Stage == stage && (part.Stage != 2 || part.Variant == (variant && hasVariant));
				if (part.Leaves) {
					on &= type == "pine" || season != Season.Winter;
				}
				if (part.Snow) {
					on &= season == Season.Winter;
				}
				if (part.Blossom) {
					on &= type == "wildcherry" && season == Season.Spring;
				}
				part.Transform.gameObject.SetActive(on);
			}
			// If no renderer is active (e.g. no stump after clearing), bounds keep their previous
			// value.
			var found = false;
			foreach (var binding in bindings.Where(b => ActiveBelowRoot(b.Renderer.transform))) {
				if (!found) {
					bounds = binding.Renderer.bounds;
					found = true;
				} else {
					bounds.Encapsulate(binding.Renderer.bounds);
				}
			}
		}
	}

	/// <summary>
	/// This stops at Root, so the check ignores whether Root itself is hidden by ShowRoot.
	/// </summary>
	private bool ActiveBelowRoot(Transform part) {
		while (part != null && part != Root.transform) {
			if (!part.gameObject.activeSelf) {
				return false;
			}
			part = part.parent;
		}
		return true;
	}

	public void Refresh(ResourceState resource, bool visible, float dt) {
		quarryCard?.Face(Camera.main);
		present = resource != null;
		// a visible view shows while the resource exists or its fall plays
		var rootOn = visible && (present || fall >= 0f);
		ShowRoot(rootOn);
		if (!present && fall < 0f) {
			return;
		}
		// A missing resource reads as stage -1 (cleared).
		var next = resource?.Stage ?? -1;
		if (resource != null && resource.Hits != hits) {
			// Only a rising hit count shakes the tree; a lower count just resyncs.
			if (resource.Hits > hits) {
				shake = .18f;
			}
			hits = resource.Hits;
		}
		// Stage changes that arrive during a fall are not applied now. The fall's end picks up the
		// latest value.
		if (next != stage && fall < 0f) {
			// A grown tree cleared by the server keeps its current stage while it falls, so the
			// standing art stays visible until the fall finishes.
			if (!quarry && stage >= 0 && next == -1) {
				fall = 0f;
				shake = 0f;
			} else {
				stage = next;
				ApplyParts();
			}
		}
		if (fall >= 0f) {
			fall += dt;
			if (painted != null) {
				painted.SetRotation(PaintedPlants.FallRotation(fall));
			} else {
				// Tips 85 degrees about z over 0.6 s, eased by SmoothStep.
				Root.transform.localRotation = yaw * Quaternion.Euler(0f, 0f, -85f * Mathf.SmoothStep(0f, 1f, fall / .6f));
			}
			if (fall >= .6f) {
				// the fall is over: show the new stage, and hide the root
				// when the resource is gone
				fall = -1f;
				stage = next;
				Root.transform.localRotation = yaw;
				painted?.SetRotation(0f);
				ApplyParts();
				ShowRoot(visible && present);
				return;
			}
		} else if (shake > 0f) {
			// Shake decays to zero over 0.18 s. The amplitude is shake * 20 degrees, e.g. 3.6 at
			// the first hit, and it oscillates via sin(shake * 100).
			shake = Mathf.Max(0f, shake - dt);
			if (painted != null) {
				painted.SetRotation(Mathf.Sin(shake * 100f) * shake * 20f);
			} else {
				Root.transform.localRotation = yaw * Quaternion.Euler(0f, 0f, Mathf.Sin(shake * 100f) * shake * 20f);
			}
		}
	}

	public bool Falling => fall >= 0f;

	// the avatar reads as occluded when its screen point lies inside the
	// tree's screen rect and the tree's nearest corner is in front of it
	public static bool Covers(Vector3 min, Vector3 max, Vector3 target, float nearestDepth) => target.z > 0 && nearestDepth < target.z && target.x >= min.x && target.x <= max.x && target.y >= min.y && target.y <= max.y;

	private bool Near(Vector3 avatar, float run) {
		// coarse positional test before the screen projection: the reach
		// grows with the bounds' height above the avatar times the run,
		// plus an allowance for how far the bounds extend
		var r = bounds.extents.magnitude * 1.5f;
		var reach = (bounds.max.y + r - avatar.y) * run + r + 1f;
		var dx = bounds.center.x - avatar.x;
		var dz = bounds.center.z - avatar.z;
		return reach > 0 && dx * dx + dz * dz <= reach * reach;
	}

	public void Fade(in ScreenProjection projection, Vector3 avatarScreen, Vector3 avatar, float run) {
		var over = false;
		// painted cards fade on the same target as the renderer path
		var near = present && !quarry && stage >= 0 && rootOn == 1 && Near(avatar, run);
		if (near) {
			var min = new Vector3(float.MaxValue, float.MaxValue, 0f);
			var max = new Vector3(float.MinValue, float.MinValue, 0f);
			var depth = float.MaxValue;
			// Bits 0..2 of i pick min or max on x, y and z, giving all 8 corners.
			for (int i = 0; i < 8; i++)
			{
				var p = projection.ToScreen(new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z));
				// Corners behind the camera are skipped. If all are behind, min stays above max
				// and Covers fails.
				if (p.z <= 0) {
					continue;
				}
				min.x = Mathf.Min(min.x, p.x);
				min.y = Mathf.Min(min.y, p.y);
				max.x = Mathf.Max(max.x, p.x);
				max.y = Mathf.Max(max.y, p.y);
				depth = Mathf.Min(depth, p.z);
			}
			over = Covers(min, max, avatarScreen, depth);
		}
		if (painted != null && near) {
			// keep bounds current while the painted card is the display
			bounds = painted.Bounds;
		}
		// Materials are only touched when the fade state flips.
		if (faded == over) {
			return;
		}
		faded = over;
		painted?.SetAlpha(faded ? .35f : 1f);
		// The painted card fades through alpha alone; the hidden mesh renderers keep their
		// materials.
		if (painted != null) {
			return;
		}
		foreach (var binding in bindings) {
			binding.Renderer.sharedMaterials = faded ? binding.Faded : binding.Solid;
		}
	}
}
