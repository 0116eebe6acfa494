using UnityEngine;
using UnityEngine.Rendering;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>Hiring sign at the house corner: painted post and board that flip between open and closed faces, with a primitive fallback.</summary>
    public sealed class HiringSignView : MonoBehaviour
    {
        /// <summary>
        /// Full open/closed swing time; the face swaps halfway through, when the board is edge-on.
        /// </summary>
        public const float FlipSeconds = 0.35f;
        PaintedCard post; SpriteRenderer board; TextMesh text; MeshRenderer textRenderer; Transform boardPivot;
        Sprite open, closed; GameObject fallback; Renderer fallbackBoard; Material openMaterial, closedMaterial;
        /// <summary>
        /// hiring is the requested state, shown is the face on screen; flip runs 0..1 and 1 means
        /// idle.
        /// </summary>
        MaterialPropertyBlock block; bool shown, hiring, initialized; float flip = 1f, sway; string language;
        Color textInk = new Color32(0x4A, 0x28, 0x0F, 0xFF);
        float panelWidth = 0.5f, panelHeight = 0.15f;
        /// <summary>
        /// Sits at the house's far-x column on its MinY row, nudged .12 outward and .015 up.
        /// </summary>
        public static Vector3 RootPoint(GridRules grid, PlacePosition house)
        {
            var corner = grid.ToWorld(house.MinX + house.W - .5f, house.MinY);
            return new Vector3(corner.X + .12f, .015f, corner.Y - .12f);
        }

        public static HiringSignView Create(Transform parent, GridRules grid, PlacePosition house)
        {
            var view = new GameObject("Hiring sign").AddComponent<HiringSignView>();
            view.transform.SetParent(parent, false);
            view.transform.localPosition = RootPoint(grid, house);
            view.Build();
            return view;
        }

        void Build()
        {
            block = new MaterialPropertyBlock();
            var catalog = PaintedPropLibrary.LoadRuntime();
            var meta = catalog?.Entry("hiring_sign");
            var postImage = catalog?.Building("hiring_sign", "post");
            var open = catalog?.Building("hiring_sign", "open");
            var closed = catalog?.Building("hiring_sign", "closed");
            var anchor = catalog?.Anchor("hiring_sign", "board");
            // All four art pieces must load, otherwise the primitive sign is built instead.
            if (postImage?.Sprite != null && open?.Sprite != null && closed?.Sprite != null && anchor != null)
            {
                post = PaintedCard.Create(transform, "Post", catalog.Material);
                post.transform.localPosition = Vector3.zero;
                post.Show(postImage);
                post.Renderer.flipX = false;
                this.open = open.Sprite;
                this.closed = closed.Sprite;
                boardPivot = new GameObject("Board pivot").transform;
                boardPivot.SetParent(post.Renderer.transform, false);
                // Anchor and pivot are normalized; at 256 px per unit, anchor .75, pivot .5 on a
                // 128 px image gives .125 units.
                boardPivot.localPosition = new Vector3((anchor[0] - postImage.PivotX) * postImage.Width / 256f,
                    (anchor[1] - postImage.PivotY) * postImage.Height / 256f, -.002f);
                board = new GameObject("Board").AddComponent<SpriteRenderer>();
                board.transform.SetParent(boardPivot, false);
                board.sharedMaterial = catalog.Material;
                board.sprite = this.open;
                board.shadowCastingMode = ShadowCastingMode.Off;
                board.receiveShadows = false;
                // The small negative z and the higher sorting order keep the board in front of the
                // post, and the text in front of the board.
                board.sortingOrder = post.Renderer.sortingOrder + 1;
                // Panel is min x, min y, max x, max y in normalized image space; the text is
                // centered in it.
                var panel = meta?.TextPanel ?? new[] { 0.1f, 0.17f, 0.64f, 0.56f };
                AddText(board.transform, open, panel);
            }
            else BuildFallback();
        }

        void AddText(Transform parent, PaintedBuildingState image, float[] panel)
        {
            var child = new GameObject("Text"); child.transform.SetParent(parent, false);
            var pixels = 256f;
            float x = ((panel[0] + panel[2]) * .5f - image.PivotX) * image.Width / pixels;
            float y = ((panel[1] + panel[3]) * .5f - image.PivotY) * image.Height / pixels;
            child.transform.localPosition = new Vector3(x, y, -.004f);
            text = child.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter; text.alignment = TextAlignment.Center; text.fontSize = 64;
            ApplyTextLight();
            textRenderer = child.GetComponent<MeshRenderer>();
            textRenderer.shadowCastingMode = ShadowCastingMode.Off;
            textRenderer.receiveShadows = false;
            textRenderer.sortingOrder = (board != null ? board.sortingOrder : 0) + 1;
            // The 92% and 80% factors leave a margin inside the panel.
            panelWidth = (panel[2] - panel[0]) * image.Width / pixels * .92f;
            panelHeight = (panel[3] - panel[1]) * image.Height / pixels * .8f;
        }

        void BuildFallback()
        {
            fallback = new GameObject("Fallback sign"); fallback.transform.SetParent(transform, false);
            var post = GameObject.CreatePrimitive(PrimitiveType.Cube); post.transform.SetParent(fallback.transform, false);
            post.transform.localPosition = new Vector3(0, .45f, 0); post.transform.localScale = new Vector3(.08f, .9f, .08f);
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube); board.transform.SetParent(fallback.transform, false);
            board.transform.localPosition = new Vector3(.28f, .62f, 0); board.transform.localScale = new Vector3(.5f, .24f, .04f);
            // Colliders are removed, so Hit tests the renderer bounds instead.
            foreach (var collider in fallback.GetComponentsInChildren<Collider>()) Destroy(collider);
            fallbackBoard = board.GetComponent<Renderer>();
            // These materials are owned here and released in OnDestroy.
            openMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")) { color = new Color(.44f, .66f, .29f) };
            closedMaterial = new Material(openMaterial) { color = new Color(.8f, .27f, .2f) };
            var child = new GameObject("Text"); child.transform.SetParent(board.transform.parent, false);
            child.transform.localPosition = new Vector3(.28f, .62f, -.03f);
            text = child.AddComponent<TextMesh>(); text.anchor = TextAnchor.MiddleCenter; text.fontSize = 64; textInk = Color.white;
            ApplyTextLight();
            textRenderer = child.GetComponent<MeshRenderer>();
            panelWidth = .44f; panelHeight = .16f;
        }

        public bool Hit(Ray ray)
        {
            if (board != null && board.sprite != null)
            {
                var transform = board.transform;
                var plane = new Plane(transform.forward, transform.position);
                if (!plane.Raycast(ray, out var distance)) return false;
                // Local space undoes the flip squash, so sprite bounds still match the visible
                // board.
                var local = transform.InverseTransformPoint(ray.GetPoint(distance));
                var bounds = board.sprite.bounds;
                return local.x >= bounds.min.x && local.x <= bounds.max.x && local.y >= bounds.min.y && local.y <= bounds.max.y;
            }
            return fallbackBoard != null && fallbackBoard.bounds.IntersectRay(ray);
        }

        public void Refresh(bool open, float dt)
        {
            // The first call shows the current state at once, without animating.
            if (!initialized) { initialized = true; hiring = open; shown = open; ApplyFace(); }
            // A change mid-flip restarts the swing from 0.
            if (open != hiring) { hiring = open; flip = 0; }
            if (flip < 1f)
            {
                // With dt .035, flip gains .1 per frame and finishes in ten frames.
                flip = Mathf.Min(1f, flip + dt / FlipSeconds);
                if (flip >= .5f && shown != hiring) { shown = hiring; ApplyFace(); }
                // After landing, the board wobbles up to ±6° and the wobble fades over 1.25 s.
                if (flip >= 1f) sway = 1f;
            }
            sway = Mathf.Max(0f, sway - dt * .8f);
            // |cos| goes 1 → 0 at the halfway point → 1, giving a card-flip squash.
            var squash = flip < 1f ? Mathf.Abs(Mathf.Cos(flip * Mathf.PI)) : 1f;
            var angle = Mathf.Sin(Time.time * 7f) * 6f * sway;
            if (boardPivot != null)
            {
                // A floor of .02 keeps the scale from reaching zero.
                boardPivot.localScale = new Vector3(Mathf.Max(.02f, squash), 1f, 1f);
                boardPivot.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
            else if (fallback != null) fallback.transform.localScale = new Vector3(Mathf.Max(.02f, squash), 1f, 1f);
            // A language change reloads the font and label even when no flip is running.
            if (language != FarmText.CurrentLanguage) ApplyFace();
            ApplyTextLight();
        }

        void ApplyFace()
        {
            language = FarmText.CurrentLanguage;
            if (board != null) board.sprite = shown ? open : closed;
            if (fallbackBoard != null) fallbackBoard.sharedMaterial = shown ? openMaterial : closedMaterial;
            if (text == null) return;
            var face = Resources.Load<Font>(FarmUiSkin.FontFor(language)) ??
                       Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (face != null)
            {
                text.font = face;
                textRenderer.sharedMaterial = face.material;
            }
            text.text = FarmText.Get(shown ? "sign.hiring_open" : "sign.hiring_closed");
            ApplyTextLight();
            Fit();
        }

        void ApplyTextLight()
        {
            if (text != null) text.color = textInk * PaintedLight.CurrentTint;
        }

        void Fit()
        {
            text.characterSize = 1f;
            var face = text.font;
            var value = text.text ?? "";
            float width = 0;
            if (face != null)
            {
                // Glyphs must be in the font texture before GetCharacterInfo can report advances.
                face.RequestCharactersInTexture(value, text.fontSize);
                foreach (var letter in value)
                    if (face.GetCharacterInfo(letter, out var info, text.fontSize)) width += info.advance;
            }
            // The floor avoids division by zero for empty text.
            float intrinsicW = Mathf.Max(.001f, width / 10f);
            float intrinsicH = text.fontSize / 10f;
            // A uniform scale by the tighter ratio fits the text in both width and height.
            text.transform.localScale = Vector3.one * Mathf.Min(panelWidth / intrinsicW, panelHeight / intrinsicH);
        }

        void LateUpdate()
        {
            ApplyTextLight();
            if (post == null || board == null) return;
            // Runs after Update so the board repeats the post's per-renderer properties set this
            // frame.
            post.Renderer.GetPropertyBlock(block);
            board.SetPropertyBlock(block);
        }
        void OnDestroy() { if (openMaterial != null) Destroy(openMaterial); if (closedMaterial != null) Destroy(closedMaterial); }
    }
}
