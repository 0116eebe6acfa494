using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ValraVik.Game
{
    /// <summary>Per-crop shop icons, keyed by the crop's item id.
    /// Icons are rendered once per crop, at the model's fully-grown stage, through the environment
    /// models' own prefabs. Anything that cannot be rendered - an unknown id or a headless build -
    /// keeps the flat-colour circle.</summary>
    public sealed class CropIcons : System.IDisposable
    {
        public const int Size = 64;
        readonly FarmRules rules;
        /// <summary>
        /// Lookups here are exact and case-sensitive, while RenderModels matches model names
        /// ignoring case.
        /// </summary>
        readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>(System.StringComparer.Ordinal);
        bool rendered;

        /// <summary>
        /// A null or unknown id returns null instead of throwing.
        /// </summary>
        public Texture2D this[string cropId] => cropId != null && icons.TryGetValue(cropId, out Texture2D icon) ? icon : null;

        public CropIcons(FarmRules rules)
        {
            this.rules = rules;
            // Every crop starts with a circle, so a known id always has a texture. A duplicate
            // crop id makes Add throw.
            foreach (CropRules crop in rules.Crops) icons.Add(crop.Id, Circle(GreyboxMaterials.Hex(crop.Color)));
        }

        static Texture2D Circle(Color color)
        {
            Color[] px = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++) {
                // Distance from the centre of the 64-pixel grid. Alpha 27.5 - r is fully opaque
                // within 26.5 pixels and fades out over one pixel, which gives a smooth edge.
                float r = new Vector2(x - 31.5f, y - 31.5f).magnitude;
                px[y * Size + x] = new Color(color.r, color.g, color.b, Mathf.Clamp01(27.5f - r));
            }
            Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Crop icon fallback" };
            t.wrapMode = TextureWrapMode.Clamp;
            t.SetPixels(px);
            // Uploads the texture without mipmaps and drops the CPU-side copy, so the texture is
            // no longer readable.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Renders each crop's model into its own icon. Idempotent; safe when unavailable.</summary>
        public void RenderModels()
        {
            // The flag is set before any work, so a failure partway through is not retried and any
            // icons already rendered are kept.
            if (rendered) return;
            rendered = true;
            RenderTexture previous = RenderTexture.active;
            // Off-screen, far from the farm.
            GameObject stage = new GameObject("Temporary crop icons");
            stage.transform.position = new Vector3(10000f, 10000f, 10000f);
            GreyboxMaterials materials = new GreyboxMaterials();
            EnvironmentMaterials farmMaterials = new EnvironmentMaterials(materials);
            EnvironmentModels models = new EnvironmentModels(farmMaterials, materials);
            RenderTexture target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            try {
                GameObject camObj = new GameObject("Icon camera");
                camObj.transform.SetParent(stage.transform, false);
                Camera cam = camObj.AddComponent<Camera>();
                cam.enabled = false;                          // rendered explicitly via RenderPipeline
                cam.orthographic = true;
                cam.aspect = 1f;                              // the target is square
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.clear;
                cam.cullingMask = int.MinValue;               // layer 31 only
                cam.allowHDR = cam.allowMSAA = false;
                cam.nearClipPlane = 0.01f;
                cam.targetTexture = target;
                cam.GetUniversalAdditionalCameraData().renderPostProcessing = false;
                cam.GetUniversalAdditionalCameraData().renderShadows = false;
                GameObject lightObj = new GameObject("Icon light");
                lightObj.transform.SetParent(stage.transform, false);
                lightObj.transform.rotation = Quaternion.Euler(45f, -30f, 0f);
                Light sun = lightObj.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.intensity = 1.2f;
                // The light is limited to layer 31 as well, so it never lights the farm itself.
                sun.cullingMask = int.MinValue;
                sun.shadows = LightShadows.None;
                // One request is reused for every crop, all writing into the same target.
                UniversalRenderPipeline.SingleCameraRequest request = new UniversalRenderPipeline.SingleCameraRequest { destination = target };
                foreach (CropRules crop in rules.Crops) {
                    // The crop id must name an EnvironmentModel, ignoring case; otherwise the crop
                    // keeps its circle.
                    if (!System.Enum.TryParse(crop.Id, true, out EnvironmentModel kind)) continue;
                    GameObject model = models.Spawn(kind, stage.transform);
                    if (model == null) continue;
                    try {
                        CropModelView view = new CropModelView(model.transform, crop.Id, crop.Stages, 1f);
                        view.Refresh(1f, true);               // flower and fruit shown, not the sprout
                        // Includes inactive children, so the whole model lands on the only layer
                        // the camera sees.
                        foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
                        // Fit the rendered model's own bounds.
                        bool any = false; Bounds bounds = new Bounds();
                        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>()) {
                            // Disabled renderers are left out so the framing fits only the parts
                            // actually drawn.
                            if (!renderer.enabled) continue;
                            if (!any) { bounds = renderer.bounds; any = true; } else bounds.Encapsulate(renderer.bounds);
                        }
                        // With nothing visible the circle stays; the finally block still hides and
                        // releases the model.
                        if (!any) continue;
                        cam.transform.rotation = Quaternion.Euler(25f, -25f, 0f);
                        // The half-diagonal times 3 plus 1 keeps the camera outside the bounds,
                        // and the far plane reaches past the far side. Example: extents magnitude
                        // 0.5 gives distance 2.5 and a far plane of 6.
                        float distance = bounds.extents.magnitude * 3f + 1f;
                        cam.transform.position = bounds.center - cam.transform.forward * distance;
                        cam.farClipPlane = distance * 2f + 1f;
                        float halfWidth = 0f;
                        // Each bounds corner is projected into camera space. With aspect 1 the
                        // larger of |x| and |y| must fit the orthographic half-height. A 12%
                        // margin is added, and the 0.01 floor covers zero-size bounds.
                        for (int i = 0; i < 8; i++) {
                            Vector3 corner = new Vector3(
                                (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                                (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                                (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                            Vector3 local = cam.transform.InverseTransformVector(corner - bounds.center);
                            halfWidth = Mathf.Max(halfWidth, Mathf.Abs(local.x), Mathf.Abs(local.y));
                        }
                        cam.orthographicSize = Mathf.Max(0.01f, halfWidth * 1.12f);
                        // Without a pipeline asset the camera renders directly. If URP rejects the
                        // request, the crop keeps its circle.
                        if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline == null) cam.Render();
                        else if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, request)) UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, request);
                        else continue;
                        // ReadPixels copies from the active render texture.
                        RenderTexture.active = target;
                        Texture2D icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = crop.Id + " icon" };
                        icon.wrapMode = TextureWrapMode.Clamp;
                        icon.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                        icon.Apply(false, true);
                        // Released before it is replaced, so the circle is not leaked.
                        GreyboxMaterials.Release(icons[crop.Id]);         // the flat fallback
                        icons[crop.Id] = icon;
                    } finally {
                        // Runs on every exit, including continue, so each spawned model is hidden
                        // and released.
                        model.SetActive(false);
                        GreyboxMaterials.Release(model);
                    }
                }
                // Detached before the temporary target is returned to the pool.
                cam.targetTexture = null;
            } finally {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                stage.SetActive(false);
                GreyboxMaterials.Release(stage);
                farmMaterials.Dispose();
                materials.Dispose();
            }
        }

        public void Dispose()
        {
            // Releases rendered icons and any remaining circles; afterwards the indexer returns
            // null for every id.
            foreach (Texture2D icon in icons.Values) GreyboxMaterials.Release(icon);
            icons.Clear();
        }
    }
}
