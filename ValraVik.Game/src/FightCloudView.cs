using UnityEngine;

namespace ValraVik.Game
{
    public sealed class FightCloudView
    {
        private readonly ValraVik.Core.FarmRules rules;
        private readonly GreyboxMaterials materials;
        private readonly GameObject holder;
        private readonly Transform billboard, emoteAnchor;
        private readonly CatEmoteBubble bubble;
        private PaintedEffect effect;
        private GameObject fallback;
        private string shown;
        private int fighters;
        /// <summary>
        /// -1 means no fight is tracked, so whatever fight comes next counts as new.
        /// </summary>
        private int fight = -1;
        private float pop = 1f;
        private float cloudHeight = 0.504f;

        public FightCloudView(ValraVik.Core.FarmRules rules, Transform parent, GreyboxMaterials materials)
        {
            this.rules = rules;
            this.materials = materials;
            holder = new GameObject("Fight cloud");
            holder.transform.SetParent(parent, false);
            billboard = new GameObject("Billboard").transform;
            billboard.SetParent(holder.transform, false);
            emoteAnchor = new GameObject("Emote anchor").transform;
            emoteAnchor.SetParent(billboard, false);
            bubble = CatEmoteBubble.Create(emoteAnchor, 0.504f, null);
            holder.SetActive(false);
        }

        public bool Visible => holder.activeSelf;
        public Vector3 Position => holder.transform.position;
        /// <summary>One damped 1.0 -> 1.2 -> 1.0 event pulse without feedback loops.</summary>
        public static float Pop(float seconds) => 1 + 0.2f * Mathf.Sin(Mathf.Clamp01(seconds / 0.3f) * Mathf.PI);

        /// <summary>
        /// The fighter count is clamped to 2..8. Example: 2 gives 0.74 * 0.8064 ≈ 0.60, and 8 gives
        /// 1.46 * 0.8064 ≈ 1.18.
        /// </summary>
        public static float FallbackSize(int fighters) =>
            (0.5f + 0.12f * Mathf.Min(8, Mathf.Max(2, fighters))) * 0.504f * 1.6f;

        public void Refresh(ValraVik.Core.FarmState state, float dt)
        {
            var fight = state.Fight;
            if (fight == null)
            {
                if (holder.activeSelf) holder.SetActive(false);
                this.fight = -1;
                return;
            }
            if (!holder.activeSelf) holder.SetActive(true);
            holder.transform.position = GridPresentation.AtHeight(rules.Grid.ToWorld(fight.Centre), 0);
            var id = PaintedPropRules.CloudFor(fight.Count);
            // The visual is rebuilt only when the fighter count maps to a different cloud id.
            if (id != shown) Show(id, fight.Count);
            // A new fight restarts the pop and shows the annoyed emote. A count change within the
            // same fight only restarts the pop.
            if (fight.Id != this.fight)
            {
                this.fight = fight.Id;
                fighters = fight.Count;
                pop = 0;
                bubble.Show(EmoteId.Annoyed, true);
            }
            else if (fight.Count != fighters)
            {
                fighters = fight.Count;
                pop = 0;
            }
            pop += dt;
            float scale = Pop(pop);
            if (effect != null) effect.transform.localScale = Vector3.one * scale;
            if (fallback != null)
            {
                fallback.transform.localScale = Vector3.one * FallbackSize(fight.Count) * scale;
                fallback.transform.localRotation = Quaternion.Euler(Time.time * 140, Time.time * 230, Time.time * 90);
                // Lifting the sphere by half its size makes it rest on the ground instead of
                // sinking into it.
                fallback.transform.localPosition = Vector3.up * FallbackSize(fight.Count) * 0.5f;
            }
            var camera = Camera.main;
            if (camera != null) billboard.rotation = camera.transform.rotation;
            // Bubble sits above the visible cloud (the sprite top maps to cloudHeight).
            emoteAnchor.localPosition = Vector3.up * Mathf.Max(0, cloudHeight * 0.85f - 0.504f);
            bubble.Tick(dt, false);
        }

        private void Show(string id, int count)
        {
            shown = id;
            // The previous effect is released before a new one is created, so only one effect
            // exists at a time.
            if (effect != null) GreyboxMaterials.Release(effect.gameObject);
            effect = PaintedEffect.Create(holder.transform, id, 0.504f);
            var strip = PaintedPropLibrary.LoadRuntime()?.Effect(id);
            // The painted path is used only when both the effect and its strip exist. Cloud height
            // scales 190 px to 0.504 units, so a 380 px cell gives 1.008.
            if (effect != null && strip != null)
            {
                if (fallback != null) { GreyboxMaterials.Release(fallback); fallback = null; }
                cloudHeight = 0.504f * strip.CellHeight / 190f;
                return;
            }
            if (fallback == null)
            {
                fallback = materials.Primitive("Dust ball", PrimitiveType.Sphere, holder.transform,
                    Vector3.zero, Vector3.one, "#CDBB9A", 0.45f);
                var collider = fallback.GetComponent<Collider>();
                // The collider is removed so the sphere never blocks raycasts. Hit relies on
                // renderer bounds instead.
                if (collider != null) GreyboxMaterials.Release(collider);
            }
            cloudHeight = FallbackSize(count);
        }

        public bool Hit(Ray ray)
        {
            if (!holder.activeSelf) return false;
            Bounds bounds;
            if (effect != null)
            {
                bounds = effect.Card.Bounds;
            }
            else if (fallback != null && fallback.TryGetComponent(out Renderer renderer))
            {
                bounds = renderer.bounds;
            }
            else return false;
            // A 0.1 margin makes a small cloud easier to click.
            bounds.Expand(0.1f);
            return bounds.IntersectRay(ray);
        }

        public void Dispose()
        {
            if (holder != null) GreyboxMaterials.Release(holder);
        }
    }
}
