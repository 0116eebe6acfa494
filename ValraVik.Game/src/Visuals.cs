using System;
using System.Collections.Generic;
using ValraVik.Core;
using ValraVik.Character;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// All island materials derive from one shader's basis: Cozy Stylized's defining
    /// ramp shading, where the shader's palette properties
    /// win over any dressing token and the surface's tint paints the one hue.
    /// Grass does NOT come from here: it is foliage cards on a global flyweight
    /// (GrassCards/GrassCardMaterials), each sort of card
    /// with its painted sheet and its own blend.
    public sealed class GreyboxMaterials : IDisposable
    {
        private readonly Material basis;

        readonly bool ownsBasis;
        readonly Dictionary<(Color32, float), Material> colors = new();

        public GreyboxMaterials() {
            // A material from Resources is reused only when it already runs FarmPainterly;
            // otherwise a new basis is built and owned here.
            basis = Resources.Load<Material>("Materials/GreyboxLit");
            var painterly = Resources.Load<Shader>("FarmPainterly");
            if (painterly == null) throw new InvalidOperationException("Falta Resources/FarmPainterly. Ejecuta ValraVik/Setup.");
            // Returning here leaves ownsBasis false, so Dispose never destroys the loaded asset.
            if (basis != null && basis.shader == painterly) return;
            basis = new Material(painterly);
            ConfigurePainterly(basis, Color.white, CoolerTint(Color.white));
            ownsBasis = true;
        }

        /// <summary>
        /// Unparseable strings fall back to white.
        /// </summary>
        public static Color Hex(string hex) => ColorUtility.TryParseHtmlString(hex, out var color) ? color : Color.white;

        public Material Get(string hex, float saturation = 0.8f) {
            return Get(Hex(hex), saturation);
        }

        public Material Get(Color color, float saturation = 0.8f) {
            // Color32 quantises to 8-bit channels, so near-equal colours share one material, while
            // saturation must match exactly. The name holds only RGB, so entries can share a name.
            var key = ((Color32)color, saturation);
            if (colors.TryGetValue(key, out var material)) return material;
            material = new Material(basis) { name = "Greybox_" + ColorUtility.ToHtmlStringRGB(color) };
            // Every surface inherits its color, so each day drains into eve on the SAME tint
            // by construction; ShadowTint stays the single steady cool shadow.
            ConfigurePainterly(material, color, CoolerTint(color));
            // This must come after ConfigurePainterly, which resets _Saturation to 0.8 through
            // ConfigureLighting.
            material.SetFloat("_Saturation", saturation);
            colors.Add(key, material);
            return material;
        }

        /// Small cool lift for the painterly second bucket (lighter side). The SHADOW side
        /// takes its hue from ShadowTint (set once at material build), so tint variety never
        /// drags the whole face's shadow the opposite way; the bundled day cycle keeps the rainbow.
        public static Color CoolerTint(Color color) {
            // This blends 8% toward a bluish grey with the same peak, then rescales so the peak
            // channel is 0.88 of the original. For example, white becomes about (0.86, 0.86,
            // 0.88); black stays black, and alpha is kept.
            var max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            var cooler = Color.Lerp(color, new Color(max * 0.7f, max * 0.74f, max, color.a), 0.08f);
            var scale = max > 0f ? max * 0.88f / Mathf.Max(cooler.r, Mathf.Max(cooler.g, cooler.b)) : 0f;
            return new Color(cooler.r * scale, cooler.g * scale, cooler.b * scale, color.a);
        }

        public static void ConfigureLighting(Material material) {
            material.SetFloat("_Saturation", 0.8f);
            material.SetFloat("_Wrap", 0.65f);
            material.SetColor("_ShadowTint", Hex("#7B7DB0"));
            material.SetColor("_LightTint", Hex("#FFF0D8"));
        }

        /// Painterly surfaces carry their own two-tone look and take no vertex color.
        public static void ConfigurePainterly(Material material, Color tintA, Color tintB) {
            material.SetColor("_TintA", tintA);
            material.SetColor("_TintB", tintB);
            material.SetFloat("_UseVertexColor", 0f);
            material.SetFloat("_VariationScale", 1f);
            material.SetFloat("_Granulation", 0.65f);
            ConfigureLighting(material);
        }

        public GameObject Primitive(string name, PrimitiveType type, Transform parent,
                Vector3 position, Vector3 scale, string color, float saturation = 0.8f) {
            // The material comes from the cache and is freed by Dispose, not along with the
            // primitive.
            var primitive = GameObject.CreatePrimitive(type);
            primitive.name = name;
            primitive.transform.SetParent(parent, false);
            primitive.transform.localPosition = position;
            primitive.transform.localScale = scale;
            primitive.GetComponent<Renderer>().sharedMaterial = Get(color, saturation);
            var collider = primitive.GetComponent<Collider>();
            // Destroy is deferred in play mode, so the collider is disabled first to stop it
            // acting in the meantime.
            if (collider != null) { collider.enabled = false; Release(collider); }
            return primitive;
        }

        public void Dispose() {
            foreach (var material in colors.Values) Release(material);
            colors.Clear();
            if (ownsBasis) Release(basis);
        }

        internal static void Release(UnityEngine.Object obj) {
            // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }
    }

    public sealed class HelperView
    {
        private readonly Transform root;

        public HelperView(Transform parent, GreyboxMaterials materials, bool foreman) {
            root = new GameObject("PrimitiveFallback").transform;
            root.SetParent(parent, false);
            // ~10% smaller: at 1.0x the debug body read as a large standing presence on a
            // notebook view; the art's own render tightening still lands inside this budget.
            var scale = (foreman ? 0.64f : 0.56f) * 0.9f;
            root.localScale = Vector3.one * scale;
            var color = foreman ? "#F2A65A" : "#7CCFCF";
            materials.Primitive("Body", PrimitiveType.Sphere, root, new Vector3(0.0f, 0.3f, 0.0f), new Vector3(0.38f, 0.5f, 0.3f), color);
            materials.Primitive("Head", PrimitiveType.Sphere, root, new Vector3(0.0f, 0.64f, 0.0f), new Vector3(0.4f, 0.36f, 0.32f), color);
            foreach (var side in new[] { -1f, 1f }) {
                materials.Primitive("Ear", PrimitiveType.Cube, root, new Vector3(side * 0.13f, 0.82f, 0f), new Vector3(0.1f, 0.14f, 0.12f), color);
                // The eyes sit on the -z face, which Refresh turns toward the facing direction.
                materials.Primitive("Eye", PrimitiveType.Cube, root, new Vector3(side * 0.09f, 0.65f, -0.16f), Vector3.one * 0.04f, "#283D43");
            }
        }

        public void Refresh(HelperState helper) {
            // LookRotation rejects a zero vector, so a zero facing keeps the last rotation.
            // Negating the facing turns +z away, so the -z face points along Facing, with Facing.Y
            // mapped to world z.
            if (helper.Facing.X != 0.0f || helper.Facing.Y != 0.0f) {
                root.rotation = Quaternion.LookRotation(new Vector3(-helper.Facing.X, 0, -helper.Facing.Y));
            }
        }
    }
}
