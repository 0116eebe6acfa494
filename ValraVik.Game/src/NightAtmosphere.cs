using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game {
/// <summary>Warm window glow and camera-facing fireflies at night. Purely visual; they hold no spawn, hit, or save state.</summary>
public sealed class NightAtmosphere : IDisposable {
    /// <summary>
    /// The fixed count sizes the transform, renderer and anchor arrays, so every loop below runs
    /// over exactly this many flies.
    /// </summary>
    public const int FireflyCount = 12;
    readonly GameObject root;
    readonly Material material;
    readonly Texture2D texture;
    readonly List<Window> windows = new List<Window>();
    readonly Transform[] flies = new Transform[FireflyCount];
    readonly Renderer[] renderers = new Renderer[FireflyCount];
    readonly Vector3[] anchors = new Vector3[FireflyCount];
    readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    bool placed;
    static class ShaderIds { internal static readonly int Emission = Shader.PropertyToID("_EmissionColor"), Color = Shader.PropertyToID("_BaseColor"); }

    public NightAtmosphere(Transform parent) {
        root = new GameObject("Night fireflies");
        root.transform.SetParent(parent, false);
        texture = new Texture2D(16, 16, TextureFormat.RGBA32, false) { name = "Firefly glow", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[256];
        for (var y = 0; y < 16; y++) for (var x = 0; x < 16; x++) {
            // Distance from the texture centre in half-widths, so alpha falls off squared toward
            // the edge. Texel 7 gives -0.0625; corners reach zero alpha.
            var d = new Vector2((x + .5f) / 8f - 1, (y + .5f) / 8f - 1).magnitude;
            pixels[y * 16 + x] = new Color(1f, .85f, .35f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f));
        }
        // No mipmaps, and the CPU copy is dropped, so the pixels cannot be read or rewritten
        // later.
        texture.SetPixels(pixels); texture.Apply(false, true);
        var shared = Resources.Load<Material>("Materials/CatGround");
        // The material is a copy, so setting the glow texture leaves the shared asset untouched.
        material = shared != null ? new Material(shared) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        CatViewAssets.ConfigureGroundMaterial(material);
        material.SetTexture("_BaseMap", texture);
        for (var i = 0; i < flies.Length; i++) {
            var obj = GameObject.CreatePrimitive(PrimitiveType.Quad); obj.name = "Firefly"; obj.transform.SetParent(root.transform, false);
            flies[i] = obj.transform; GreyboxMaterials.Release(obj.GetComponent<Collider>()); obj.transform.localScale = Vector3.one * .085f;
            var rendered = obj.GetComponent<Renderer>(); renderers[i] = rendered; rendered.sharedMaterial = material; rendered.shadowCastingMode = ShadowCastingMode.Off; rendered.receiveShadows = false; rendered.enabled = false;
        }
    }
    public static bool IsWindowPart(string name) => name.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0;
    public void RegisterWindows(GameObject cabin, EnvironmentModels models = null) {
        // A slot counts as a window by model slot, renderer name or material name. Registering the
        // same cabin twice adds duplicate entries.
        foreach (var renderer in cabin.GetComponentsInChildren<Renderer>(true)) { var materials = renderer.sharedMaterials; for (var i = 0; i < materials.Length; i++) if (models?.IsWindowSlot(renderer, i) == true || IsWindowPart(renderer.name) || materials[i] != null && IsWindowPart(materials[i].name)) windows.Add(new Window { Renderer = renderer, Slot = i }); }
    }
    /// <summary>
    /// Daylight 0 gives full glow and 0.6 or more gives none. At 0.3 the SmoothStep input is 0.5,
    /// so glow is 0.5.
    /// </summary>
    public static float Glow(FarmClock clock) => 1 - Mathf.SmoothStep(0, 1, (float)(clock.Daylight / 0.6));
    public void Refresh(FarmState state, FarmClock clock, IslandView islands, GridRules grid) {
        var glow = Glow(clock); properties.Clear(); properties.SetColor(ShaderIds.Emission, new Color(1, .49f, .12f) * (glow * .85f));
        foreach (var window in windows) window.Renderer.SetPropertyBlock(properties, window.Slot);
        // Anchors are picked only once. Later cell changes never move the flies. An empty cell
        // list would divide by zero.
        if (!placed) {
            for (var i = 0; i < flies.Length; i++) {
                var index = (int)(ForestStartLayout.CellSeed(state.AppearanceSeed, i) % (uint)state.Cells.Count);
                // From the seeded start, probe forward for the first tree or home cell. If none
                // exists, the seeded cell is kept.
                for (var offset = 0; offset < state.Cells.Count; offset++) { var candidate = (index + offset) % state.Cells.Count; var resource = state.Cells[candidate].Resource; if (resource != null && resource.Kind == ResourceKind.Tree || state.Cells[candidate].Land == Land.Built) { index = candidate; break; } }
                anchors[i] = GridPresentation.AtHeight(grid.ToWorld((index % state.Width) + .35f, (index / state.Width) - .35f), .3f);
            }
            placed = true;
        }
        var time = state.SimTime;
        for (var i = 0; i < flies.Length; i++) {
            renderers[i].enabled = glow > 0.001f && islands.Visible(anchors[i]);
            // Each axis has its own frequency and a per-fly phase, so flies never move in step.
            // Height stays 0.02 to 0.26 above the anchor.
            flies[i].localPosition = anchors[i] + new Vector3((float)Math.Sin(time * .23 + i) * .38f, .14f + (float)Math.Sin(time * .41 + i * 2) * .12f, (float)Math.Cos(time * .19 + i * 3) * .32f);
            // Alpha pulses between 0.3 and 1 of the current glow.
            properties.Clear(); properties.SetColor(ShaderIds.Color, new Color(1, 1, 1, glow * (.65f + .35f * (float)Math.Sin(time * 1.1 + i)))); renderers[i].SetPropertyBlock(properties);
        }
    }
    public void Draw(Camera camera) { foreach (var fly in flies) fly.rotation = camera.transform.rotation; }
    public void Dispose() { root.SetActive(false); GreyboxMaterials.Release(root); GreyboxMaterials.Release(material); GreyboxMaterials.Release(texture); }
    struct Window { public Renderer Renderer; public int Slot; }
}
}
