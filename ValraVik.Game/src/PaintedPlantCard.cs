using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValraVik.Game
{
    // A painted crop, sapling or tree: a camera-facing card (PaintedCard)
    // with an optional contact shadow and vertex-shader idle wind. A
    // billboard child carries the scale, flip, bend and felling rotation,
    // and the shadow stays flat under the plant.
    public sealed class PaintedPlantCard : PaintedCard
    {
        // At zero or below, plants stop bending in the wind.
        public static float SimulationSpeed = 1f;
        private Transform billboard;
        private Transform shadow;
        private float scale = 1f;
        private float phase;
        private float extraRotation;
        private Vector4 bend;
        private Sprite shown;
        private bool flip;
        private bool tree;

        /// <summary>
        /// seed drives phase and flip through the shared cell hash, so a plant keeps its look as it
        /// moves from sapling to tree card.
        /// </summary>
        public static PaintedPlantCard Create(
            Transform parent, string label, Material material,
            Material shadowMaterial, int seed, bool tree)
        {
            var holder = new GameObject(label);
            holder.transform.SetParent(parent, false);
            var card = holder.AddComponent<PaintedPlantCard>();
            card.tree = tree;
            card.phase = PaintedPlants.Phase(seed);
            card.flip = PaintedPlants.Flip(seed);
            card.InitializeCard(material);
            // Scale, flip and bend act on this inner card, which leaves the holder and the shadow
            // unflipped.
            card.billboard = card.card.transform;

            if (shadowMaterial != null)
            {
                var disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
                disc.name = "Contact shadow";
                disc.transform.SetParent(holder.transform, false);
                // The small lift keeps the disc off the ground plane.
                disc.transform.localPosition = new Vector3(0, 0.012f, 0);
                disc.transform.localRotation = Quaternion.Euler(90, 0, 0);
                var render = disc.GetComponent<MeshRenderer>();
                render.sharedMaterial = shadowMaterial;
                render.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                render.receiveShadows = false;
                // Primitive quads come with a collider; it is disabled so the shadow takes no part
                // in physics or raycasts.
                var collider = disc.GetComponent<Collider>();
                collider.enabled = false;
                GreyboxMaterials.Release(collider);
                card.shadow = disc.transform;
            }
            return card;
        }

        public void Show(PaintedPlantImage image, float worldScale,
            Vector4 windBend)
        {
            if (image?.Sprite == null) return;
            // The card's phase always replaces the caller's z.
            windBend.z = phase;
            // Returns early when nothing changed, so calling this every frame costs little.
            if (ReferenceEquals(shown, image.Sprite) && scale == worldScale
                && bend.Equals(windBend))
                return;
            shown = image.Sprite;
            if (card.sprite != image.Sprite) card.sprite = image.Sprite;
            scale = worldScale;
            bend = windBend;
            billboard.localScale =
                new Vector3(flip ? -scale : scale, scale, scale);
            if (shadow != null)
            {
                // Example: a 190 px wide image at scale 1 gives radius 0.7 and a depth of 0.294.
                float radius = image.Width
                               / PaintedCropLibrary.PixelsPerUnit
                               * scale * 0.7f;
                shadow.localScale = new Vector3(radius, radius * 0.42f, 1);
            }
        }

        // Felling is rotation only: the bottom pivot keeps the plant on the
        // cell centre, and it composes with the wind bend.
        public void SetRotation(float degrees)
        {
            extraRotation = degrees;
        }

        public void SetTint(float darken)
        {
            // darken 0 keeps full colour and 1 gives black. Alpha stays 1.
            base.SetTint(new Color(1f - darken, 1f - darken, 1f - darken));
        }

        private void LateUpdate()
        {
            var camera = Camera.main;
            if (camera == null || billboard == null) return;
            // At zero speed the bend is dropped, but the felling rotation still applies.
            Face(camera, extraRotation,
                SimulationSpeed <= 0f ? Vector4.zero : bend);
        }
    }
}
