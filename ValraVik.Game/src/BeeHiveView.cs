using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>World-space bees drawn from the critter sprites; they fly only while assigned.</summary>
    public sealed class BeeHiveView : IDisposable
    {
        /// <summary>
        /// Animation rate in frames per second for the looping bee sprite.
        /// </summary>
        const float Fps = 8;
        const float HeightFactor = 0.34f;
        const float PeakFactor = 1.2f;
        static Material sharedMaterial;
        readonly GameObject root;
        readonly Transform[] cards;
        readonly Renderer[] renderers;
        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        readonly FarmRules rules;
        readonly Vector3 hivePosition;
        readonly float catHeight;

        /// <summary>
        /// Created once and shared by every bee card. If the template material is missing, it falls
        /// back to the URP Unlit shader.
        /// </summary>
        static Material SharedMaterial()
        {
            if (sharedMaterial != null)
            {
                return sharedMaterial;
            }

            var template = Resources.Load<Material>("Materials/CatGround");
            sharedMaterial = template != null ? new Material(template)
                : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(sharedMaterial);
            // Set after the ground configuration, so this queue is the one the bees keep.
            sharedMaterial.renderQueue = 3006;
            return sharedMaterial;
        }

        /// <summary>
        /// Makes one hidden, collider-less quad per bee slot. Hive targets past count are never
        /// drawn.
        /// </summary>
        public BeeHiveView(Transform parent, FarmRules rules, Vector3 hivePosition, int count, float catHeight)
        {
            this.rules = rules;
            this.hivePosition = hivePosition;
            this.catHeight = catHeight;
            root = new GameObject("Bees");
            root.transform.SetParent(parent, false);
            cards = new Transform[count];
            renderers = new Renderer[count];
            for (var i = 0; i < count; i++)
            {
                var card = GameObject.CreatePrimitive(PrimitiveType.Quad);
                card.name = "Bee";
                card.transform.SetParent(root.transform, false);
                var col = card.GetComponent<Collider>();
                col.enabled = false;
                GreyboxMaterials.Release(col);
                cards[i] = card.transform;
                renderers[i] = card.GetComponent<Renderer>();
                renderers[i].sharedMaterial = SharedMaterial();
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }

            // Stays hidden until SetVisible(true).
            root.SetActive(false);
        }

        public void SetVisible(bool visible)
        {
            root.SetActive(visible);
        }

        /// <summary>Hive to bed and back with a small parabolic peak; fraction is progress 0..1.</summary>
        public static Vector3 TripPosition(Vector3 hive, Vector3 bed, float fraction, float peakHeight)
        {
            // Example: fraction .25 is on the outbound leg with halfFraction .5, so the bee is
            // midway and lifted by the full peakHeight, since sin(pi/2) is 1. At .5 it sits on the
            // bed with no lift, and at 1 it is back at the hive.
            fraction = Mathf.Clamp01(fraction);
            var outbound = fraction < .5f;
            var halfFraction = outbound ? fraction * 2 : (fraction - .5f) * 2;
            var position = Vector3.Lerp(outbound ? hive : bed, outbound ? bed : hive, halfFraction);
            position.y += Mathf.Sin(halfFraction * Mathf.PI) * peakHeight;
            return position;
        }

        public void Draw(Camera camera, BuildingState hive, float timer)
        {
            var sprite = CritterLibrary.Current?.Get("bee");
            for (var i = 0; i < cards.Length; i++)
            {
                // A missing or short target array counts as no target, so that bee is hidden.
                var target = hive.BeeTarget != null && i < hive.BeeTarget.Length ? hive.BeeTarget[i] : -1;
                if (target < 0 || sprite == null)
                {
                    cards[i].gameObject.SetActive(false);
                    continue;
                }

                // Flat cell index to grid coordinates. With Width 10, target 23 gives (3, 2).
                var cell = new Vec2(target % rules.Grid.Width, target / rules.Grid.Width);
                // BeeTimer counts down over the trip. With a trip of 8 s and 6 s left, fraction is
                // 1 - 6/8 = .25. The result is clamped to 0..1.
                var fraction = (float)Math.Max(0, Math.Min(1,
                    1 - hive.BeeTimer[i] / FarmBees.TripSeconds(hive.Origin, cell)));
                var bed = GridPresentation.AtHeight(rules.Grid.ToWorld(cell), 0);
                var outbound = fraction < .5f;
                var position = TripPosition(hivePosition, bed, fraction, catHeight * PeakFactor);
                // True when the bee is moving towards lower x on its current leg. The sprite is
                // then mirrored by a negative x scale.
                var mirrored = (outbound ? bed.x - hivePosition.x : hivePosition.x - bed.x) < 0;
                cards[i].gameObject.SetActive(true);
                cards[i].localPosition = position;
                // Billboard: the card always faces the camera.
                cards[i].rotation = camera.transform.rotation;
                var height = catHeight * HeightFactor;
                // Keeps the sprite's aspect ratio at the chosen height.
                var width = height * sprite.Width / sprite.Height;
                cards[i].localScale = new(mirrored ? -width : width, height, 1);
                var frame = PaintedCatPlayback.FrameIndex(timer, Fps, sprite.Textures.Length, true);
                // Per-bee texture goes through the property block, so the shared material stays
                // untouched.
                properties.SetTexture("_BaseMap", sprite.Textures[frame]);
                properties.SetColor("_BaseColor", Color.white);
                renderers[i].SetPropertyBlock(properties);
            }
        }

        public void Dispose()
        {
            GreyboxMaterials.Release(root);
        }

        /// <summary>
        /// Static material is cleared when the runtime starts up again, so a play session never
        /// reuses one from a previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntime()
        {
            GreyboxMaterials.Release(sharedMaterial);
            sharedMaterial = null;
        }
    }
}
