using System;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    public sealed class PetalBurstView : IDisposable
    {
        public const int Capacity = 5;
        private const float LifeSeconds = 1.1f;
        private const float FallHeight = 0.55f;
        private const float HeightFactor = 0.16f;
        private readonly GameObject root;
        private readonly Transform[] cards;
        private readonly Renderer[] renderers;
        private readonly Vector3[] origin;
        private readonly Vector2[] drift;
        private readonly float[] age;
        private readonly float catHeight;
        private static Material sharedMaterial;

        private static Material SharedMaterial()
        {
            if (sharedMaterial != null) return sharedMaterial;
            var template = Resources.Load<Material>("Materials/CatGround");
            sharedMaterial = template != null ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(sharedMaterial);
            sharedMaterial.renderQueue = 3006;
            return sharedMaterial;
        }
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        public PetalBurstView(Transform parent, float catHeight)
        {
            this.catHeight = catHeight;
            root = new GameObject("Petal bursts");
            root.transform.SetParent(parent, false);
            cards = new Transform[Capacity];
            renderers = new Renderer[Capacity];
            origin = new Vector3[Capacity];
            drift = new Vector2[Capacity];
            age = new float[Capacity];
            for (int i = 0; i < Capacity; i++)
            {
                // Any age above LifeSeconds marks a slot as free, so every card starts out
                // available and hidden.
                age[i] = 2.1f;
                var card = GameObject.CreatePrimitive(PrimitiveType.Quad);
                card.name = "Petal";
                card.transform.SetParent(root.transform, false);
                var collider = card.GetComponent<Collider>();
                collider.enabled = false;
                GreyboxMaterials.Release(collider);
                cards[i] = card.transform;
                renderers[i] = card.GetComponent<Renderer>();
                renderers[i].sharedMaterial = SharedMaterial();
                renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
                cards[i].gameObject.SetActive(false);
            }
            root.SetActive(false);
        }

        public void Spawn(Vector3 feet, int helperId, int dropSeq, int appearanceSeed)
        {
            int count = 3 + (int)(ForestStartLayout.CellSeed(appearanceSeed, helperId * 619 + dropSeq) % 3u);
            for (int spawned = 0, slot = 0; slot < Capacity && spawned < count; slot++)
            {
                // Live slots are skipped, so a burst gets fewer than count petals when slots are
                // busy; count ranges 3 to 5 against a pool of 5.
                if (age[slot] <= LifeSeconds) continue;
                uint seed = ForestStartLayout.CellSeed(appearanceSeed, helperId * 433 + slot * 71 + dropSeq * 11);
                origin[slot] = feet;
                age[slot] = 0f;
                float angle = (seed % 1000u) / 1000f * Mathf.PI * 2f;
                // The low three decimal digits of the seed pick the angle and the next three pick
                // the speed, from 0.08 to 0.2. For seed 123456, the angle is 0.456 turns and the
                // speed is 0.08 + 0.123 × 0.12 ≈ 0.095.
                drift[slot] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (0.08f + (seed / 1000u % 1000u) / 1000f * 0.12f);
                spawned++;
            }
        }

        public void Draw(Camera camera, float dt)
        {
            var painted = PaintedPropLibrary.Current?.Good("petals");
            bool active = false;
            for (int i = 0; i < Capacity; i++)
            {
                if (age[i] > LifeSeconds) { cards[i].gameObject.SetActive(false); continue; }
                age[i] += dt;
                // Age still advances without a sprite, so the burst expires on schedule.
                if (age[i] > LifeSeconds || painted?.Sprite == null) { cards[i].gameObject.SetActive(false); continue; }
                active = true;
                float t = age[i] / LifeSeconds;
                // Height eases out, reaching FallHeight with zero slope at t = 1. At t = 0.5 it is
                // 0.55 × 0.75 ≈ 0.41.
                var p = origin[i] + new Vector3(drift[i].x * t, FallHeight * t * (2f - t), drift[i].y * t);
                cards[i].gameObject.SetActive(true);
                cards[i].localPosition = p;
                cards[i].rotation = camera.transform.rotation;
                float height = catHeight * HeightFactor;
                // Keeps the painted aspect. A cat height of 1 with a 200×100 sprite gives 0.32 ×
                // 0.16.
                float width = height * painted.Width / painted.Height;
                cards[i].localScale = new Vector3(width, height, 1f);
                properties.SetTexture("_BaseMap", painted.Sprite.texture);
                properties.SetColor("_BaseColor", new Color(1f, 1f, 1f, 1f - t));
                renderers[i].SetPropertyBlock(properties);
            }
            // The root is shown only while at least one card is visible.
            root.SetActive(active);
        }

        public void Dispose() => GreyboxMaterials.Release(root);

        /// <summary>
        /// The static material can outlive a play session, so it is released and rebuilt fresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntime()
        {
            GreyboxMaterials.Release(sharedMaterial);
            sharedMaterial = null;
        }
    }
}
