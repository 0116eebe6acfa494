using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    public sealed class FishingView : MonoBehaviour
    {
        private LineRenderer line, rod, ripple;
        private SpriteRenderer bobber, splash, catchIcon;
        private Material thread;
        private FarmRules rules;
        private Transform farm;

        /// <summary>
        /// The holder is parented to the cat. All positions are still set in world space through
        /// farm.TransformPoint.
        /// </summary>
        public static FishingView Create(Transform cat, Transform farm, FarmRules rules)
        {
            var holder = new GameObject("Fishing tackle");
            holder.transform.SetParent(cat, false);
            var view = holder.AddComponent<FishingView>();
            view.rules = rules; view.farm = farm;
            view.thread = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            view.thread.SetColor("_BaseColor", new Color(0.79f, 0.86f, 0.8f));
            view.line = view.Stroke("Fishing line", 0.006f, 2);
            view.rod = view.Stroke("Fallback rod", 0.014f, 2);
            // Thirty-three points with loop on trace a unit circle. Local space lets the
            // transform's scale set the ripple radius.
            view.ripple = view.Stroke("Water ripple", 0.008f, 33);
            view.ripple.loop = true;
            view.ripple.useWorldSpace = false;
            for (int i = 0; i < 33; i++)
            {
                float angle = i * Mathf.PI * 2 / 33;
                view.ripple.SetPosition(i, new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)));
            }
            view.bobber = view.Picture("Bobber"); view.splash = view.Picture("Bite splash");
            view.catchIcon = view.Picture("Caught fish");
            return view;
        }

        private LineRenderer Stroke(string name, float width, int count)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var renderer = child.AddComponent<LineRenderer>(); renderer.sharedMaterial = thread;
            renderer.positionCount = count; renderer.startWidth = renderer.endWidth = width;
            renderer.useWorldSpace = true; renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        private SpriteRenderer Picture(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform, false);
            var renderer = child.AddComponent<SpriteRenderer>();
            renderer.sharedMaterial = PaintedCropLibrary.ProductMaterial;
            return renderer;
        }

        private void Show(SpriteRenderer renderer, string id, Vector3 position, float width)
        {
            var sprite = PaintedPropLibrary.Current?.Good(id)?.Sprite;
            renderer.enabled = sprite != null;
            if (sprite == null) return;
            renderer.sprite = sprite; renderer.transform.position = position;
            renderer.transform.rotation = Camera.main != null ? Camera.main.transform.rotation : Quaternion.identity;
            // Dividing by the parent's lossy scale makes width a world size. Example: width 0.075
            // with a 0.5-wide sprite under scale 1 gives 0.15.
            renderer.transform.localScale = Vector3.one * (width / sprite.bounds.size.x) / transform.lossyScale.x;
        }

        public void Draw(HelperState cat, PaintedCatView painted)
        {
            bool show = cat.Fishing != null && cat.Phase == HelperPhase.Fishing;
            // The whole tackle hides unless the cat has a session and is in the fishing phase.
            gameObject.SetActive(show);
            if (!show) return;
            var session = cat.Fishing;
            int frame = FarmFishing.Frame(session);
            var catPoint = farm.TransformPoint(GridPresentation.AtHeight(rules.Grid.ToWorld(cat.Position), 0));
            // left is a sign (-1 or 1) that mirrors every sideways offset to the cat's facing.
            float left = cat.Facing.X < 0 ? -1 : 1;
            var hand = catPoint + Vector3.up * 0.43f;
            Vector3? tip = null;
            var clip = painted?.PlaybackClip;
            if (clip != null && clip.Anchors != null)
            {
                // The frame is clamped so a session frame beyond the clip still finds an anchor.
                int index = Mathf.Clamp(frame, 0, clip.Frames - 1);
                var anchor = clip.Anchors[index];
                hand = CellPoint(painted, clip, left, anchor[2], anchor[1]);
                // Tips are used only when the clip provides exactly one per frame.
                if (clip.Tips.Length == clip.Frames)
                    tip = CellPoint(painted, clip, left, clip.Tips[index][0], clip.Tips[index][1]);
            }
            var rod_tip = tip ?? hand + new Vector3(left * 0.34f, 0.30f, 0);
            // The line-drawn rod appears only when the clip supplies no rod tip.
            rod.enabled = tip == null;
            if (rod.enabled) { rod.SetPosition(0, hand + new Vector3(left * 0.08f, -0.15f, 0)); rod.SetPosition(1, rod_tip); }
            var bob = farm.TransformPoint(GridPresentation.AtHeight(rules.Grid.ToWorld(session.Bobber), 0.026f * rules.Grid.CellSize));
            line.SetPosition(0, rod_tip);
            line.SetPosition(1, bob + Vector3.up * 0.025f); // the float sits just proud of the water
            ripple.transform.position = bob;
            // The ripple radius grows from 0.07 to 0.11 over each 2 s of session time, then snaps
            // back.
            float circle = 0.07f + (float)(session.Timer % 2) * 0.04f;
            ripple.transform.localScale = Vector3.one * circle / transform.lossyScale.x;
            bool impact = session.Catch != null && frame == 5;
            Show(bobber, "pond_bobber", bob, 0.075f);
            // Both pictures are hidden every call and re-shown only on their own frames: splash on
            // 5, caught fish on 8.
            splash.enabled = false; catchIcon.enabled = false;
            if (impact) Show(splash, session.Presentation > 1.75 ? "pond_splash_0" : "pond_splash_1", bob, 0.22f);
            if (session.Catch != null && frame == 8)
                Show(catchIcon, session.Catch, hand + Vector3.up * 0.18f, 0.21f);
        }

        /// <summary>
        /// Clip pixel coordinates are taken relative to the pivot and divided by pixels per unit. x
        /// is mirrored by left.
        /// </summary>
        private static Vector3 CellPoint(PaintedCatView painted, PaintedCatClip clip, float left, float x, float y) =>
            painted.transform.TransformPoint(new Vector3(left * (x - clip.PivotX * clip.CellWidth) / clip.PixelsPerUnit,
                (y - clip.PivotY * clip.CellHeight) / clip.PixelsPerUnit, 0));

        /// <summary>
        /// Each view makes its own thread material, so it is released with the view.
        /// </summary>
        private void OnDestroy() => GreyboxMaterials.Release(thread);
    }
}
