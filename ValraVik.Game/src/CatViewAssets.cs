using System;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class CatViewAssets : IDisposable
    {
        readonly Texture2D shadow;
        readonly Texture2D ring;
        readonly Texture2D star;
        readonly Texture2D drop;
        public Material Shadow { get; }
        public Material Ring { get; }
        public Sprite Star { get; }
        public Sprite Drop { get; }
        public Sprite Grumpy { get; private set; }

        public CatViewAssets()
        {
            var face = Resources.Load<Texture2D>("UI/V02/Icons/CatCard/face_grumpy");
            // Pivot near the bottom and pixels-per-unit equal to the width make the face one world
            // unit wide. Grumpy stays null when the resource is absent.
            if (face != null) { Grumpy = Sprite.Create(face, new Rect(0f, 0f, face.width, face.height), new Vector2(0.5f, 0.1f), face.width); }
            shadow = Texture("Cat contact shadow", (x, y) => new Color(0f, 0f, 0f, 0.28f * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)), 1.5f)));
            ring = Texture("Foreman ring", (x, y) =>
            {
                float distance = Mathf.Sqrt(x * x + y * y);
                // Fully opaque within 0.025 of radius 0.81, fading to nothing at 0.075.
                float strength = 1f - Edge(0.025f, 0.075f, Mathf.Abs(distance - 0.81f));
                return new Color(1f, 0.7f, 0.12f, strength * 0.8f);
            });
            star = Texture("Foreman star", (x, y) =>
            {
                float distance = float.MaxValue;
                bool inside = false;
                Vector2 p = new Vector2(x, y);
                for (int i = 0, previous = 9; i < 10; previous = i++)
                {
                    Vector2 a = StarPoint(i), b = StarPoint(previous);
                    // Even-odd crossing test across the ten star edges, starting with the closing
                    // edge from point 9 to point 0.
                    if ((a.y > y) != (b.y > y) && x < (b.x - a.x) * (y - a.y) / (b.y - a.y) + a.x) { inside = !inside; }
                    Vector2 segment = b - a;
                    distance = Mathf.Min(distance, (p - (a + segment * Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude))).magnitude);
                }
                // Inside, a dark rim within 0.025 of an edge blends to gold by 0.055; outside, the
                // dark colour fades to clear within 0.025, which softens the silhouette.
                return inside ? Color.Lerp(new Color(0.12f, 0.16f, 0.18f), new Color(1f, 0.78f, 0.18f), Edge(0.025f, 0.055f, distance))
                              : new Color(0.12f, 0.16f, 0.18f, 1f - Edge(0f, 0.025f, distance));
            });
            Shadow = GroundMaterial(shadow);
            Ring = GroundMaterial(ring);
            Star = Sprite.Create(star, new Rect(0f, 0f, star.width, star.height), Vector2.one * 0.5f, star.width);
            Star.name = "Foreman star";
            drop = Texture("Panic drop", (x, y) =>
            {
                // Below centre the outline is a circle of radius 0.55; above it, the width narrows
                // linearly to a tip at y = 1.
                float outline = y > 0f ? 0.55f * (1f - y) : Mathf.Sqrt(Mathf.Max(0f, 0.55f * 0.55f - y * y));
                // Scaling by 64 spreads the edge over about one texel, because texels are 2/128 =
                // 1/64 apart in sample space.
                return new Color(0.55f, 0.85f, 1f, Mathf.Clamp01((outline - Mathf.Abs(x)) * 64f));
            });
            Drop = Sprite.Create(drop, new Rect(0f, 0f, drop.width, drop.height), Vector2.one * 0.5f, drop.width);
        }

        static float Edge(float e0, float e1, float x)
        {
            // Smoothstep; e0 and e1 must differ or this divides by zero.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        static Vector2 StarPoint(int i)
        {
            // Starts at the top; even indices are outer tips at 0.9 and odd ones inner corners at
            // 0.4.
            float angle = Mathf.PI * 0.5f + i * Mathf.PI / 5f;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? 0.9f : 0.4f);
        }

        static Texture2D Texture(string name, Func<float, float, Color> sample)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                // Maps pixel centres onto -1..1 so each sampler sees a unit disc; column 0 samples
                // -0.9921875 and column 127 samples 0.9921875.
                for (int x = 0; x < 128; x++) { pixels[y * 128 + x] = sample((x + 0.5f) / 128f * 2f - 1f, (y + 0.5f) / 128f * 2f - 1f); }
            }
            texture.SetPixels(pixels);
            // Builds no mipmaps and marks the texture non-readable, so SetPixels cannot be called
            // on it after this.
            texture.Apply(false, true);
            return texture;
        }

        static Material GroundMaterial(Texture2D texture)
        {
            var source = Resources.Load<Material>("Materials/CatGround");
            var material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            ConfigureGroundMaterial(material);
            material.name = texture.name;
            material.SetTexture("_BaseMap", texture);
            return material;
        }

        public static void ConfigureGroundMaterial(Material material)
        {
            material.SetColor("_BaseColor", Color.white);
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 0f);
            // SrcAlpha and OneMinusSrcAlpha in Unity's BlendMode numbering.
            material.SetFloat("_SrcBlend", 5f);
            material.SetFloat("_DstBlend", 10f);
            // No depth writes, so overlapping transparent decals do not hide each other.
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetShaderPassEnabled("ShadowCaster", false);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }

        public void Dispose()
        {
            foreach (var item in new UnityEngine.Object[] { Shadow, Ring, Star, shadow, ring, star, Drop, drop, Grumpy })
            {
                if (item != null) { GreyboxMaterials.Release(item); }
            }
        }
    }

    public sealed class ChimneySmoke : IDisposable
    {
        readonly GameObject root;
        readonly Transform[] puffs = new Transform[4];
        readonly Renderer[] renderers = new Renderer[4];
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        readonly Texture2D texture;
        readonly Material material;
        readonly Vector3 origin;
        readonly Func<Vector3> worldOrigin;

        public ChimneySmoke(Transform parent, Vector3 origin, Func<Vector3> worldOrigin = null)
        {
            this.origin = origin;
            this.worldOrigin = worldOrigin;
            root = new GameObject("Chimney smoke");
            root.transform.SetParent(parent, false);
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Soft white smoke", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = new Vector2((x + 0.5f) / 32f - 1f, (y + 0.5f) / 32f - 1f).magnitude;
                    pixels[y * 64 + x] = new Color(0.98f, 0.98f, 0.95f, Mathf.Pow(Mathf.Clamp01(1f - distance), 1.6f) * 0.75f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            var source = Resources.Load<Material>("Materials/CatGround");
            material = source != null
                ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(material);
            material.SetTexture("_BaseMap", texture);
            // Queued after the ground decals so smoke draws over them.
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 10;
            for (int puff = 0; puff < puffs.Length; puff++)
            {
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "Smoke puff";
                quad.transform.SetParent(root.transform, false);
                var quadCollider = quad.GetComponent<Collider>();
                quadCollider.enabled = false;
                GreyboxMaterials.Release(quadCollider);
                puffs[puff] = quad.transform;
                renderers[puff] = quad.GetComponent<Renderer>();
                renderers[puff].sharedMaterial = material;
                renderers[puff].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[puff].receiveShadows = false;
            }
        }

        public void Draw(Camera camera, float timer)
        {
            float strength = Shader.GetGlobalFloat(FarmWindGlobals.StrengthId); Vector4 direction = Shader.GetGlobalVector(FarmWindGlobals.DirectionId);
            for (int index = 0; index < puffs.Length; index++)
            {
                // Index / 4 staggers the puffs a quarter cycle apart; each cycle lasts 1 / 0.24,
                // about 4.2 seconds.
                float age = Mathf.Repeat(timer * 0.24f + (float)index / puffs.Length, 1f); Vector3 offset = PuffOffset(age, timer, index, strength, direction.x, direction.z);
                var worldPoint = worldOrigin != null ? worldOrigin() : root.transform.TransformPoint(origin);
                // Facing the camera's rotation keeps each quad billboarded.
                puffs[index].position = worldPoint + offset; puffs[index].rotation = camera.transform.rotation;
                // Sine alpha is zero at birth and at age 1, so the wrap back to the chimney is
                // invisible.
                puffs[index].localScale = Vector3.one * Mathf.Lerp(0.22f, 0.65f, age); properties.SetColor("_BaseColor", new Color(1f, 1f, 1f, Mathf.Sin(age * Mathf.PI) * 0.7f));
                renderers[index].SetPropertyBlock(properties);
            }
        }
        public void SetVisible(bool visible) { root.SetActive(visible); }
        /// <summary>
        /// Default direction is (2, 1) normalised. With age 0.5, timer 0, index 0 and the defaults,
        /// drift is 0.5 × 0.55 × 0.35 ≈ 0.096 and height is 0.5.
        /// </summary>
        public static Vector3 PuffOffset(float age, float timer, int index, float strength = 0.35f, float directionX = 0.8944272f, float directionZ = 0.4472136f) { float drift = age * (0.55f + Mathf.Sin(timer * 0.7f + index) * 0.05f) * strength; return new Vector3(directionX * drift, 0.05f + age * 0.9f, directionZ * drift); }
        public void Dispose()
        {
            // Hidden first so the puffs vanish at once.
            root.SetActive(false);
            GreyboxMaterials.Release(root);
            GreyboxMaterials.Release(material);
            GreyboxMaterials.Release(texture);
        }
    }
}
