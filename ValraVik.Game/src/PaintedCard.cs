using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// One painted object as a feet-anchored card that faces the camera,
    /// drawn by a child sprite renderer.
    /// </summary>
    public class PaintedCard : MonoBehaviour, IPickAlpha
    {
        private static readonly int FeetId = Shader.PropertyToID("_FeetWS");
        private static readonly int BendId = Shader.PropertyToID("_Bend");
        private static readonly int GlowId = Shader.PropertyToID("_GlowColor");
        private static readonly Vector4 GlowOn = new Vector4(1.0f, 0.6462f, 0.0177f, 1.0f);

        private Color tint = Color.white;
        private float alpha = 1;
        private MaterialPropertyBlock properties;

        /// <summary>
        /// The child renderer is the part that is turned and scaled; the root stays put.
        /// </summary>
        protected SpriteRenderer card;

        public SpriteRenderer Renderer { get { return card; } }

        /// <summary>Where the shader takes the card's feet from. Defaults to
        /// the card's own transform when unset.</summary>
        public Transform FeetRoot { get; set; }

        /// <summary>Lie the card flat across the ground instead of standing
        /// it up: every Face turns it face-up rather than toward the
        /// camera.</summary>
        public bool Ground { get; set; }

        public Bounds Bounds { get { return card.bounds; } }

        /// <summary>
        /// u and v run from 0 to 1 across the sprite. No sprite reads as fully clear.
        /// </summary>
        public float Sample(float u, float v)
        {
            return card.sprite == null ? 0 : PaintedCardAlpha.Sample(card.sprite, u, v);
        }

        public void SetGlow(bool hovered)
        {
            // !this also catches a destroyed card, so hover changes arriving after that do
            // nothing.
            if (!this || !card) { return; }
            properties.SetVector(GlowId, hovered ? GlowOn : Vector4.zero);
            // Face writes to the same block, so the glow and feet values both survive every write.
            card.SetPropertyBlock(properties);
        }

        /// <summary>Empty card on <paramref name="material"/>, parented to
        /// <paramref name="parent"/>.</summary>
        public static PaintedCard Create(Transform parent, string label, Material material)
        {
            GameObject root = new GameObject(label);
            root.transform.SetParent(parent, false);
            PaintedCard painted = root.AddComponent<PaintedCard>();
            painted.InitializeCard(material);
            return painted;
        }

        protected void InitializeCard(Material material)
        {
            // Child object so the card can be scaled and turned apart from
            // its root.
            GameObject quad = new GameObject("Card");
            quad.transform.SetParent(transform, false);
            card = quad.AddComponent<SpriteRenderer>();
            card.sharedMaterial = material;
            card.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            card.receiveShadows = false;
            properties = new MaterialPropertyBlock();
        }

        public void Show(Sprite sprite, float worldWidth)
        {
            card.sprite = sprite;
            // The scale fits the sprite to worldWidth: a sprite 2 units wide shown 3 wide gets
            // scale 1.5. The sprite must not be null.
            card.transform.localScale = Vector3.one * (worldWidth / sprite.bounds.size.x);
            // Face at once so the new picture does not wait for LateUpdate.
            Face(Camera.main);
        }

        public void Show(PaintedBuildingState image)
        {
            Show(image.Sprite, image.WorldWidth);
        }

        public void ShowReference(Sprite sprite, float scale)
        {
            card.sprite = sprite;
            // Takes the scale as given, without fitting it to a width.
            card.transform.localScale = Vector3.one * scale;
            Face(Camera.main);
        }

        public void Deform(float x, float y)
        {
            // Multiplies into the scale Show fitted.
            Vector3 scale = card.transform.localScale;
            card.transform.localScale = new Vector3(scale.x * x, scale.y * y, scale.z);
        }

        public void SetAlpha(float value)
        {
            alpha = value;
            ApplyTint();
        }

        public void SetTint(Color value)
        {
            tint = value;
            ApplyTint();
        }

        private void ApplyTint()
        {
            Color color = tint;
            color.a *= alpha;
            card.color = color;
        }

        public Vector3 Anchor(PaintedBuildingState image, float[] uv)
        {
            // uv is measured from the pivot at 256 pixels per unit, before the card's own scale:
            // Width 512, PivotX 0.5 and u 0.75 give 0.5 local units to the right.
            return card.transform.TransformPoint(new Vector3(
                (uv[0] - image.PivotX) * image.Width / 256f,
                (uv[1] - image.PivotY) * image.Height / 256f,
                0));
        }

        public void Face(Camera camera)
        {
            Face(camera, 0f, Vector4.zero);
        }

        protected void Face(Camera camera, float rotation, Vector4 bend)
        {
            if (Ground)
            {
                // Lie flat, face up.
                card.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (camera != null)
            {
                // Faces the camera, with an optional roll about the view axis.
                card.transform.rotation = camera.transform.rotation * Quaternion.Euler(0, 0, rotation);
            }
            Vector3 feet = FeetRoot != null ? FeetRoot.position : transform.position;
            // The feet are sent again on every Face, since FeetRoot may have moved.
            properties.SetVector(FeetId, new Vector4(feet.x, feet.y, feet.z, 1));
            properties.SetVector(BendId, bend);
            card.SetPropertyBlock(properties);
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate so it follows a camera that moved during Update.
            Face(Camera.main);
        }
    }

    /// <summary>
    /// Baked soft ground shadow for buildings: one small texture and one
    /// shared material, drawn as a flat quad under the footprint.
    /// </summary>
    public static class PaintedContactShadow
    {
        /// <summary>Alpha at a point on the unit shadow quad: solid under the
        /// footprint, feathered to zero at the edges.</summary>
        public static float Alpha(float x, float y)
        {
            // Solid within 0.68 of the centre, then feathered over the last 0.32 by a smoothstep,
            // with a peak of 0.35. x 0.84 on the axis gives t 0.5 and alpha 0.175.
            const float inner = 0.68f;
            float dx = Math.Max(0, Math.Abs(x) - inner);
            float dy = Math.Max(0, Math.Abs(y) - inner);
            float t = Math.Max(0, Math.Min(1, 1 - (float)Math.Sqrt(dx * dx + dy * dy) / (1 - inner)));
            return 0.35f * t * t * (3 - 2 * t);
        }

        public static GameObject Create(Transform parent, Vector3 centre, float width, float depth)
        {
            const int size = 128;
            // The texture and material are built once and shared by every shadow.
            if (material == null)
            {
                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Building soft contact" };
                texture.wrapMode = TextureWrapMode.Clamp;
                PaintedContactShadow.texture = texture;
                Color[] pixels = new Color[size * size];
                for (int row = 0; row < size; row++)
                {
                    for (int column = 0; column < size; column++)
                    {
                        // Columns and rows map to -1..1 across the quad.
                        pixels[row * size + column] = new Color(0, 0, 0, Alpha(column / (float)(size - 1) * 2 - 1, row / (float)(size - 1) * 2 - 1));
                    }
                }
                texture.SetPixels(pixels);
                // Drops the CPU copy, so the texture is not readable afterwards.
                texture.Apply(false, true);
                Material ground = Resources.Load<Material>("Materials/CatGround");
                // Falls back to URP Unlit when the ground material resource is missing.
                material = ground != null ? new Material(ground) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                CatViewAssets.ConfigureGroundMaterial(material);
                material.SetTexture("_BaseMap", texture);
                // 2990 draws it just before the Transparent queue at 3000.
                material.renderQueue = 2990;
            }
            GameObject shadow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            shadow.name = "Building contact shadow";
            shadow.transform.SetParent(parent, false);
            // Shifted 3.5% of the width along +x and 3.5% of the depth along -z, and drawn 10%
            // larger than the footprint.
            shadow.transform.position = centre + new Vector3(width * 0.035f, 0, -depth * 0.035f);
            shadow.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            shadow.transform.localScale = new Vector3(width * 1.1f, depth * 1.1f, 1);
            Renderer renderer = shadow.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = -50;
            Collider collider = shadow.GetComponent<Collider>();
            // The shadow must not catch clicks or raycasts.
            collider.enabled = false;
            GreyboxMaterials.Release(collider);
            return shadow;
        }

        private static Texture2D texture;
        private static Material material;

        /// <summary>
        /// Releases the shared texture and material at startup, so a play session without domain
        /// reload does not keep old ones.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            GreyboxMaterials.Release(material);
            GreyboxMaterials.Release(texture);
            material = null;
            texture = null;
        }
    }

    /// <summary>
    /// Alpha lookup for picking. Readable textures are sampled directly; any other gets a 24x24
    /// mask read back from the GPU, once per sprite.
    /// </summary>
    internal static class PaintedCardAlpha
    {
        private const int Size = 24;
        private static readonly System.Collections.Generic.Dictionary<Sprite, byte[]> cache = new System.Collections.Generic.Dictionary<Sprite, byte[]>();

        public static float Sample(Sprite sprite, float u, float v)
        {
            if (sprite == null)
            {
                return 0;
            }
            Texture2D texture = sprite.texture;
            if (texture != null && texture.isReadable)
            {
                Rect source = sprite.textureRect;
                return texture.GetPixelBilinear((source.x + u * source.width) / texture.width, (source.y + v * source.height) / texture.height).a;
            }
            byte[] samples;
            if (!cache.TryGetValue(sprite, out samples))
            {
                // A failed build is cached as null too, so that sprite keeps answering 1.
                cache[sprite] = samples = Build(sprite);
            }
            if (samples == null)
            {
                return 1; // Without an alpha mask, keep rectangle semantics.
            }
            // A u or v of 1 clamps to the last cell, 23.
            int x = Mathf.Clamp((int)(u * Size), 0, Size - 1);
            int y = Mathf.Clamp((int)(v * Size), 0, Size - 1);
            return samples[y * Size + x] / 255f;
        }

        private static byte[] Build(Sprite sprite)
        {
            Texture2D texture = sprite.texture;
            if (texture == null)
            {
                return null;
            }
            Rect source = sprite.textureRect;
            RenderTexture target = null;
            Texture2D readable = null;
            // Kept so the active target is restored whatever happens.
            RenderTexture previous = RenderTexture.active;
            try
            {
                target = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32);
                // The scale and offset copy only the sprite's rectangle out of its texture.
                Graphics.Blit(texture, target, new Vector2(source.width / texture.width, source.height / texture.height), new Vector2(source.x / texture.width, source.y / texture.height));
                RenderTexture.active = target;
                readable = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                readable.Apply(false, false);
                Color32[] pixels = readable.GetPixels32();
                byte[] alpha = new byte[Size * Size];
                for (int index = 0; index < alpha.Length; index++)
                {
                    alpha[index] = pixels[index].a;
                }
                return alpha;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                if (readable != null)
                {
                    GreyboxMaterials.Release(readable);
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Cached masks belong to the previous session's sprites.
            cache.Clear();
        }
    }
}
