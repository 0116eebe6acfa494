using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// <summary>Dusk-only looping critter motes; cards follow the read camera and never own gameplay state.</summary>
    public sealed class FireflyFieldView : IDisposable
    {
        private const float Fps = 3;
        private const float HeightFactor = 0.16f;
        private const float DriftSpeed = 0.15f;
        /// <summary>
        /// Count yields MinCount plus a remainder of 0..4, so 8 to 12 cards show, within the
        /// MaxCount pool.
        /// </summary>
        public const int MinCount = 8, MaxCount = 12;

        private readonly GameObject root;
        private readonly Transform[] cards;
        private readonly Renderer[] renderers;
        private readonly float catHeight;
        private static Material sharedMaterial;
        private readonly MaterialPropertyBlock properties = new();

        public FireflyFieldView(Transform parent, float catHeight)
        {
            this.catHeight = catHeight;
            root = new GameObject("Fireflies");
            root.transform.SetParent(parent, false);
            // All MaxCount cards are created once. Draw only toggles them, so no objects are
            // created per frame.
            cards = new Transform[MaxCount];
            renderers = new Renderer[MaxCount];
            for (int i = 0; i < MaxCount; i++)
            {
                var card = GameObject.CreatePrimitive(PrimitiveType.Quad);
                card.name = "Firefly";
                card.transform.SetParent(root.transform, false);
                var collider = card.GetComponent<Collider>();
                // Cards must never catch clicks, so their colliders are disabled and released.
                collider.enabled = false;
                GreyboxMaterials.Release(collider);
                cards[i] = card.transform;
                renderers[i] = card.GetComponent<Renderer>();
                renderers[i].sharedMaterial = SharedMaterial();
                renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }
            root.SetActive(false);
        }

        public void SetVisible(bool visible) => root.SetActive(visible);

        private static Material SharedMaterial()
        {
            // One material is shared by every card and instance. Per-card texture and colour go
            // through the property block, so the material is never copied.
            if (sharedMaterial != null) return sharedMaterial;
            var template = Resources.Load<Material>("Materials/CatGround");
            sharedMaterial = template != null ? new Material(template)
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(sharedMaterial);
            // A destination blend of One keeps what is behind at full weight, so the motes can
            // only brighten the scene.
            sharedMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
            // The queue is set above the default transparent queue of 3000, so the motes draw
            // after ordinary transparents.
            sharedMaterial.renderQueue = 3006;
            return sharedMaterial;
        }

        public static bool Active(ValraVik.Core.DayPhase phase) => phase == ValraVik.Core.DayPhase.Dusk;

        public static int Count(int appearanceSeed) =>
            MinCount + (int)(ValraVik.Core.ForestStartLayout.CellSeed(appearanceSeed, 9001) % 5);

        /// <summary>A lit flowering field when there is one, else any active field, else the house.</summary>
        public static (ValraVik.Core.Vec2 centre, float radius) Area(ValraVik.Core.FarmState state,
            ValraVik.Core.FarmRules rules)
        {
            var fields = ValraVik.Core.FarmPlan.LotsByRole(rules, "fields");
            int lit = -1, any = -1;
            // The first open field is kept as a fallback. The first open flowering field wins, and
            // the loop stops there.
            foreach (int index in fields)
                if (state.Lots.TryGetValue(index, out var lot) && lot.Open)
                {
                    if (any < 0) any = index;
                    if (lot.Flower) { lit = index; break; }
                }
            int chosen = lit >= 0 ? lit : any;
            // With no open field, the motes hover over the house using half a lot as radius. A
            // field uses one cell less: (LotSize - 1) / 2.
            if (chosen < 0) return (rules.Places.House.ToVec2(), rules.Plan.LotSize * 0.5f);
            return (ValraVik.Core.FarmPlan.Centre(rules, chosen), (rules.Plan.LotSize - 1) * 0.5f);
        }

        /// <summary>Pure Lissajous orbit; every particle keeps its seed phase for all timer values.</summary>
        public static Vector3 Drift(int seed, float timer, float radius)
        {
            // The remainders give each seed fixed phases. A negative seed yields a negative
            // remainder, which still works as a phase. Height stays within 0..0.6 of radius.
            float px = seed * 12.9898f % 6.2832f, pz = seed * 78.233f % 6.2832f;
            float x = Mathf.Sin(timer * DriftSpeed + px) * radius;
            float z = Mathf.Cos(timer * DriftSpeed * 0.8f + pz) * radius;
            float y = (Mathf.Sin(timer * DriftSpeed * 1.3f + px) * 0.5f + 0.5f) * radius * 0.6f;
            return new Vector3(x, y, z);
        }

        public void Draw(Camera camera, ValraVik.Core.FarmState state, ValraVik.Core.FarmRules rules, float timer)
        {
            var sprite = CritterLibrary.Current?.Get("firefly");
            // Without a firefly sprite, count is 0: every card is hidden and sprite is never read.
            int count = sprite == null ? 0 : Count(state.AppearanceSeed);
            var area = Area(state, rules);
            var centre = GridPresentation.AtHeight(rules.Grid.ToWorld(area.centre), catHeight * 0.8f);
            float radius = area.radius * rules.Grid.CellSize;
            for (int i = 0; i < cards.Length; i++)
            {
                if (i >= count) { cards[i].gameObject.SetActive(false); continue; }
                cards[i].gameObject.SetActive(true);
                // Seeds come from the appearance seed and the card index, so a save always lays
                // its fireflies out the same way.
                var offset = Drift(state.AppearanceSeed * 131 + i * 17, timer, radius);
                cards[i].localPosition = centre + offset;
                cards[i].rotation = camera.transform.rotation;
                float side = catHeight * HeightFactor;
                cards[i].localScale = new Vector3(side, side, 1);
                // i * 0.53 phases the cards out of unison.
                int frame = PaintedCatPlayback.FrameIndex(timer + i * 0.53, Fps, sprite.Textures.Length, true);
                // Brightness pulses between 0 and 1, offset per card by its index.
                float brightness = 0.5f + 0.5f * Mathf.Sin(timer * 2f + i);
                properties.SetTexture("_BaseMap", sprite.Textures[frame]);
                properties.SetColor("_BaseColor", new Color(1, 1, 1, brightness));
                renderers[i].SetPropertyBlock(properties);
            }
        }

        public void Dispose() => GreyboxMaterials.Release(root);

        /// <summary>Shared material must not dangle into the next play session under Domain Reload Disabled.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntime()
        {
            GreyboxMaterials.Release(sharedMaterial);
            sharedMaterial = null;
        }
    }
}
