using System;
using System.Collections.Generic;
using System.Globalization;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>One immutable GUI surface built from the supplied asset pack.</summary>
    public sealed class FarmUiSkin : IDisposable
    {
        /// <summary>Nine-slice borders per kit piece.</summary>
        public static readonly Slice[] Slices =
        {
            new Slice("panel", 72, 72, 72, 72), new Slice("tag", 36, 36, 100, 36), new Slice("bubble", 40, 40, 40, 40), new Slice("ribbon", 58, 58, 24, 24),
            new Slice("button_normal", 28, 28, 28, 28), new Slice("button_hover", 28, 28, 28, 28), new Slice("button_pressed", 28, 28, 28, 28), new Slice("button_disabled", 28, 28, 28, 28),
            new Slice("tab_normal", 26, 26, 26, 26), new Slice("tab_selected", 26, 26, 26, 26), new Slice("progress_empty", 16, 16, 10, 10), new Slice("progress_full", 16, 16, 10, 10)
        };
        public static readonly Color Ink = new Color32(0x6b, 0x4a, 0x32, 0xff);
        public static readonly Color Moss = new Color32(0x7f, 0xa3, 0x5a, 0xff);
        public static readonly Color Cancel = new Color32(0xd9, 0x60, 0x4f, 0xff);
        public GUISkin Skin { get; private set; }
        public Font Font;
        public GUIStyle Panel, Tag, Chip, CompactLabel, Round, Button, SelectedTab, NormalTab, Label, Title, Center, Tip;
        /// <summary>Global switch for captions under toolbar buttons.</summary>
        public static bool Labels;

        private readonly Func<string, Texture2D> loader;
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private readonly Dictionary<string, GUIContent> contents = new Dictionary<string, GUIContent>(StringComparer.Ordinal);
        private readonly Dictionary<int, GUIContent> numbers = new Dictionary<int, GUIContent>();
        private readonly GUIContent scratch = new GUIContent();
        private Texture2D fallback, chipTexture, tokenTexture;
        private Font ownedFont;
        private GUIStyle progressEmpty;
        private GUIStyle fittedText;
        private string fontLanguage;
        private bool shippedFont;
        private int hoverFrame = -1;
        private string hoverText;
        private int pinnedFrame = -1;
        private string pinnedText;
        private Vector2 pinnedPoint;

        /// <param name="loader">Resource source; defaults to Resources.Load.</param>
        public FarmUiSkin(Func<string, Texture2D> loader = null)
        {
            this.loader = loader ?? Resources.Load<Texture2D>;
        }

        /// <summary>Stable UI texture. Missing player packaging is not a farm-time error.</summary>
        public Texture2D Texture(string path)
        {
            Texture2D texture;
            // Missing art is cached as null too, so each path is loaded only once. A null path
            // throws.
            if (!textures.TryGetValue(path, out texture))
            {
                texture = loader("UI/" + path);
                textures.Add(path, texture);
            }
            return texture;
        }

        /// <summary>Cache text as immutable display data; callers must not mutate the result.</summary>
        public GUIContent Content(string value)
        {
            GUIContent content;
            if (!contents.TryGetValue(value, out content))
            {
                content = new GUIContent(value);
                contents.Add(value, content);
            }
            return content;
        }

        /// <summary>Number label, with infinity written for negative values.</summary>
        public GUIContent Number(int value)
        {
            GUIContent content;
            if (!numbers.TryGetValue(value, out content))
            {
                // Every negative value shows as "∞", but each one gets its own cache entry.
                content = new GUIContent(value < 0 ? "∞" : value.ToString(CultureInfo.InvariantCulture));
                numbers.Add(value, content);
            }
            return content;
        }

        public GUIContent Text(string key) { return Content(FarmText.Get(key)); }

        /// <summary>Headline face per language.</summary>
        public static string FontFor(string language)
        {
            switch (language)
            {
                case "ja": return "Fonts/MochiyPopOne-Regular";
                case "ru": return "Fonts/Nunito-Black";
                case "zh-CN": return "Fonts/ZCOOLKuaiLe-Regular";
                default: return "Fonts/DynaPuff-CondensedSemiBold";
            }
        }

        public static bool Cjk(string language) { return language == "ja" || language == "zh-CN"; }

        /// <summary>
        /// Only the first call builds styles. Later calls refresh the font when the language has
        /// changed and ignore the new basis. The basis is cloned, so the edits below never touch
        /// the shared asset.
        /// </summary>
        public void Build(GUISkin basis)
        {
            if (Skin != null) { RefreshFont(); return; }
            Skin = UnityEngine.Object.Instantiate(basis);
            fontLanguage = null;
            // The font must be picked before any style is built, because Piece and the label
            // styles copy Font.
            PickFont();
            Skin.font = Font;
            fallback = new Texture2D(24, 24, TextureFormat.RGBA32, false) { name = "UI fallback" };
            fallback.wrapMode = TextureWrapMode.Clamp;
            var cloud = new Color[24 * 24];
            for (int y = 0; y < 24; y++)
            for (int x = 0; x < 24; x++)
            {
                // This is the distance outside the inner square from 7 to 16. Alpha is clamp01(7.5
                // - distance) * 0.97. Inner pixels get 0.97, pixel (0,10) gets 0.485, and corner
                // (0,0) at a distance of about 9.9 gets 0.
                Vector2 edge = new Vector2(
                    Mathf.Max(7 - x, 0, x - 16),
                    Mathf.Max(7 - y, 0, y - 16));
                cloud[y * 24 + x] = new Color(0.16f, 0.21f, 0.19f, Mathf.Clamp01(7.5f - edge.magnitude) * 0.97f);
            }
            fallback.SetPixels(cloud);
            // Passing true discards the CPU copy, so this texture cannot be written again.
            fallback.Apply(false, true);
            Label = new GUIStyle(Skin.label) { font = Font, fontSize = 16, wordWrap = true, padding = new RectOffset(2, 2, 2, 2) };
            foreach (GUIStyleState state in AllStates(Label)) state.background = null;
            // White text is used when the panel art is missing, because the dark fallback is drawn
            // instead.
            Label.normal.textColor = Texture("Kit/panel") == null ? Color.white : Ink;
            // Center and Title copy Label, so they must come after it. Round likewise copies
            // Button below.
            Center = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter };
            Title = new GUIStyle(Label) { fontSize = 19, fontStyle = FontStyle.Bold };
            Panel = Piece("panel", Skin.box);
            Tag = Piece("tag", Skin.box);
            Tip = new GUIStyle(Tag) { alignment = TextAnchor.MiddleCenter, wordWrap = true, padding = new RectOffset(18, 18, 8, 8) };
            chipTexture = MakeCompactTexture(false);
            tokenTexture = MakeCompactTexture(true);
            Chip = new GUIStyle(Center) { border = new RectOffset(10, 10, 10, 10), padding = new RectOffset(2, 2, 1, 1) };
            FullStates(Chip, chipTexture, chipTexture, chipTexture, Ink);
            CompactLabel = new GUIStyle(Center);
            CompactLabel.normal.textColor = Ink;
            Button = Piece("button_normal", Skin.button);
            States(Button, "button");
            Button.alignment = TextAnchor.MiddleCenter;
            Round = new GUIStyle(Button) { border = new RectOffset(), padding = new RectOffset() };
            States(Round, "round");
            // Generated round tokens replace the fallback only when there is no round art.
            if (Texture("Kit/round_normal") == null) FullStates(Round, tokenTexture, tokenTexture, tokenTexture, Ink);
            NormalTab = Piece("tab_normal", Skin.button);
            SelectedTab = Piece("tab_selected", Skin.button);
            progressEmpty = Piece("progress_empty", Skin.box);
            // Only warms the cache. Bar looks this texture up on every draw.
            Texture("Kit/progress_full");
            // The skin's own styles are swapped in before ApplyFont, so they pick up the chosen
            // font too.
            Skin.label = Label; Skin.button = Button; Skin.box = Panel; ApplyFont();
            Skin.toggle.font = Font; Skin.toggle.fontSize = 16; Skin.toggle.normal.textColor = Label.normal.textColor;
            Texture2D off = Texture("Kit/toggle_off"), on = Texture("Kit/toggle_on");
            FullStates(Skin.toggle,
            off ?? fallback,
            off ?? fallback,
            off ?? fallback,
            Ink);
            // The "on" toggle states fall back to the off art, then to the fallback.
            foreach (GUIStyleState state in new[] { Skin.toggle.onNormal, Skin.toggle.onHover, Skin.toggle.onActive, Skin.toggle.onFocused })
                State(state, on ?? off ?? fallback, Ink);
            Skin.toggle.border = new RectOffset(20, 20, 18, 18); Skin.toggle.padding = new RectOffset(48, 4, 4, 4);
            Texture2D slider = Texture("Kit/slider");
            if (slider != null)
            {
                FullStates(Skin.horizontalSlider, slider, slider, slider, Ink);
                Skin.horizontalSlider.border = new RectOffset(18, 18, 12, 12);
            }
            foreach (string path in KitWarm) Texture(path);
            foreach (string path in IconWarm) Texture(path);
            Texture("Portraits/foreman");
        }

        private static readonly string[] KitWarm =
        {
            "Kit/logo", "Kit/clock_disc", "Kit/clock_frame", "Kit/key_q", "Kit/key_e", "Kit/close", "Kit/info",
            "Kit/ring", "Kit/arrow", "Kit/bubble", "Kit/ribbon", "Kit/divider", "Kit/corner",
            "Kit/button_disabled", "Kit/round_disabled"
        };
        private static readonly string[] IconWarm =
        {
            "Icons/tool_hand", "Icons/tool_fell", "Icons/tool_harvest", "Icons/tool_build", "Icons/tool_move", "Icons/tool_weeds",
            "Icons/res_coin", "Icons/res_wood", "Icons/res_stone", "Icons/res_firewood", "Icons/seed_packet", "Icons/watering_can",
            "Icons/menu_settings", "Icons/menu_economy", "Icons/mode_relax", "Icons/mode_normal", "Icons/mode_push", "Icons/homes",
            "Icons/season_spring", "Icons/season_summer", "Icons/season_autumn", "Icons/season_winter", "Icons/night", "Icons/sign"
        };

        private GUIStyle Piece(string name, GUIStyle basis)
        {
            // Every piece starts with an 8-pixel border. The table border is used only when the
            // art is big enough for it. For example, the panel needs at least 144x144.
            GUIStyle style = new GUIStyle(basis) { font = Font, fontSize = 16, wordWrap = true, padding = new RectOffset(14, 14, 8, 8) };
            Texture2D texture = Texture("Kit/" + name);
            FullStates(style, texture ?? fallback, texture ?? fallback, texture ?? fallback,
            texture == null ? Color.white : Ink);
            style.border = new RectOffset(8, 8, 8, 8);
            if (texture != null) foreach (Slice slice in Slices) if (slice.Piece == name && slice.Fits(texture.width, texture.height))
                    style.border = new RectOffset(slice.Left, slice.Right, slice.Top, slice.Bottom);
            return style;
        }

        private void States(GUIStyle style, string prefix)
        {
            // Missing hover or pressed art falls back to the normal art, so a partial kit still
            // gives every state a surface.
            Texture2D normal = Texture("Kit/" + prefix + "_normal");
            FullStates(style, normal ?? fallback,
            Texture("Kit/" + prefix + "_hover") ?? normal ?? fallback,
            Texture("Kit/" + prefix + "_pressed") ?? normal ?? fallback,
            normal == null ? Color.white : Ink);
        }

        public static GUIStyleState[] AllStates(GUIStyle style)
        { return new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused }; }

        /// <summary>
        /// Focused states reuse the normal art, and the on* states mirror the off states.
        /// </summary>
        private static void FullStates(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active, Color ink)
        {
            State(style.normal, normal, ink); State(style.hover, hover, ink); State(style.active, active, ink); State(style.focused, normal, ink);
            State(style.onNormal, normal, ink); State(style.onHover, hover, ink); State(style.onActive, active, ink); State(style.onFocused, normal, ink);
        }

        private static void State(GUIStyleState state, Texture2D texture, Color ink)
        { state.background = texture; state.textColor = ink; }

        /// <summary>Ink text on painted surfaces, white text on the plain fallback.</summary>
        private void Surface(bool painted)
        {
            Color color = painted ? Ink : Color.white;
            Label.normal.textColor = Center.normal.textColor = Title.normal.textColor = color;
        }

        private void PickFont()
        {
            fontLanguage = FarmText.CurrentLanguage;
            Font imported = Resources.Load<Font>(FontFor(fontLanguage));
            shippedFont = imported != null;
            // A shipped font wins. The OS font is created once and reused across language changes.
            // The built-in font is the last resort.
            if (imported != null) { Font = imported; return; }
            if (ownedFont == null)
            {
                ownedFont = Font.CreateDynamicFontFromOSFont(
                    new[] { "Yu Gothic UI", "Meiryo", "Segoe UI", "Noto Sans CJK JP", "Noto Sans", "Arial Unicode MS" }, 18);
            }
            Font = ownedFont != null ? ownedFont : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>Switches fonts in place when the language has changed since the last build.</summary>
        private void RefreshFont()
        {
            if (fontLanguage == FarmText.CurrentLanguage) return;
            PickFont();
            ApplyFont();
        }

        private void ApplyFont()
        {
            Skin.font = Font;
            // Some of these styles can be null in the skin, hence the check.
            foreach (GUIStyle style in new[] { Skin.label, Skin.button, Skin.box, Skin.toggle, Skin.textField, Skin.textArea,
                Panel, Tag, Chip, CompactLabel, Round, Button, SelectedTab, NormalTab, Label, Title, Center, Tip })
                if (style != null) style.font = Font;
            if (Title != null)
            {
                // Shipped faces draw titles regular at 21. The OS fallback uses bold at 19.
                Title.fontStyle = shippedFont ? FontStyle.Normal : FontStyle.Bold;
                Title.fontSize = shippedFont ? 21 : 19;
            }
        }

        /// <summary>True when a rect can be sliced with its style's declared borders at this resolution.</summary>
        public static bool Fits(Rect rect, GUIStyle style)
        { return rect.width >= style.border.horizontal && rect.height >= style.border.vertical; }

        public void PaperPanel(Rect rect)
        {
            Texture2D pack = Texture("Kit/panel");
            bool tooSmall = !Fits(rect, Panel);
            Surface(tooSmall || pack != null);
            if (tooSmall && pack != null)
                DrawSliced(rect, pack, 0f, pack.height, Panel.border.left, Panel.border.top);
            else GUI.Box(rect, GUIContent.none, tooSmall ? Chip : Panel);
        }

        /// <summary>Rotate every draw after this call, about a screen point, for the rest of the pass.</summary>
        public static void RotateAround(float angle, Vector2 pivot)
        {
            Vector3 at = new Vector3(pivot.x, pivot.y, 0f);
            // The matrix moves the pivot to the origin, rotates, and moves it back. It is
            // multiplied onto the current matrix, so the caller must save and restore GUI.matrix.
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(at, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-at, Quaternion.identity, Vector3.one);
        }

        public void PaperTag(Rect rect)
        {
            Texture2D pack = Texture("Kit/tag");
            PaperPanel(rect);
            if (pack == null) return;
            // Draws the tag's tab 30 pixels above the panel from a fixed sub-rectangle of the tag
            // art.
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x + 20f, rect.y - 30f, 32f, 58f),
                pack,
                new Rect(0.25862068f, 0.5785124f, 0.4827586f, 0.4214876f),
                true);
        }

        /// <summary>The kit's small note slip with content inside it.</summary>
        public void PaperNote(Rect rect)
        {
            Texture2D pack = Texture("Kit/button_normal");
            Surface(pack != null);
            if (pack == null) { Surface(true); GUI.Box(rect, GUIContent.none, Chip); return; }
            DrawSliced(rect, pack, 0f, pack.height, 28f, 28f);
        }
        public void Note(Rect rect, GUIContent content)
        {
            PaperNote(rect); GUI.Label(new Rect(rect.x + 14f, rect.y + 6f, rect.width - 28f, rect.height - 12f), content, Center);
        }

        /// <summary>Offer a hovered rect's text for this frame's tooltip.</summary>
        public void Hover(Rect rect, string text)
        {
            // Only Repaint records hover text, so layout and input passes cannot overwrite it. The
            // last caller in a frame wins. The frame stamp lets stale text expire without an
            // explicit clear.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text) || !rect.Contains(Event.current.mousePosition)) return;
            hoverText = text; hoverFrame = Time.frameCount;
        }

        public void ClearHover() { hoverFrame = -1; pinnedFrame = -1; }

        /// <summary>Pin a tooltip note below a point for this frame, mouse or not.</summary>
        public void PinnedTip(Vector2 bottomCentre, string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            // The point is stored in screen space through the current matrix, so it can be placed
            // correctly later under the tooltip's own scale.
            pinnedText = text; pinnedPoint = GUI.matrix.MultiplyPoint3x4(bottomCentre); pinnedFrame = Time.frameCount;
        }

        /// <summary>Call once at the canvas edge, after normal widgets.</summary>
        public void DrawHoverTip(float scale)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Hover text takes priority over a pinned tip in the same frame.
            bool hover = hoverFrame == Time.frameCount && !string.IsNullOrEmpty(hoverText);
            if (!hover && !(pinnedFrame == Time.frameCount && !string.IsNullOrEmpty(pinnedText))) return;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            try
            {
                GUIContent content = Content(hover ? hoverText : pinnedText);
                Vector2 screen = new Vector2(Screen.width / scale, Screen.height / scale);
                // Just the text's own size with a thin margin.
                float width = Mathf.Min(screen.x, Mathf.Clamp(Center.CalcSize(content).x + 44f, 96f, 380f));
                // Subtracting 28 matches Note's 14-pixel side insets, so the wrapped height is
                // measured at the width the label actually gets. The 1 floor keeps the width
                // positive.
                float height = Center.CalcHeight(content, Mathf.Max(1f, width - 28f)) + 18f;
                Vector2 size = new Vector2(width, height);
                Note(hover
                    ? FarmHudGeometry.HoverNote(Event.current.mousePosition, screen, size)
                    : FarmHudGeometry.PinnedNote(pinnedPoint / scale, screen, size), content);
            }
            finally { GUI.matrix = saved; }
        }

        public void HoverTip(Rect rect, string key) { Hover(rect, FarmText.Get(key)); }


        /// <summary>The ribbon texture is already vertical; border 58/24.</summary>
        public void Ribbon(Rect rect)
        {
            Texture2D pack = Texture("Kit/ribbon");
            if (pack == null) { PaperPanel(rect); return; }
            Surface(true);
            DrawSliced(rect, pack, 0f, pack.height, 58f, 24f);
        }

        public void Icon(Rect rect, Texture texture)
        {
            if (texture != null) GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
        }

        public void LabelText(Rect rect, string text, bool centered = false)
        { GUI.Label(rect, Content(text), centered ? Center : Label); }

        /// <summary>Draws a label shrunk to fit its rect, no smaller than <paramref name="minimumSize"/>.</summary>
        public void FittedText(
            Rect rect, string text, int size, Color color, TextAnchor alignment = TextAnchor.MiddleCenter,
            bool wrap = false, int minimumSize = 1)
        {
            // The single shared style is mutated during measurement. The final size is raised to
            // minimumSize afterwards, so text at that floor can overflow and is clipped.
            if (fittedText == null) fittedText = new GUIStyle(GUIStyle.none);
            fittedText.font = Font;
            fittedText.wordWrap = wrap;
            fittedText.richText = false;
            fittedText.alignment = alignment;
            fittedText.clipping = TextClipping.Clip;
            fittedText.normal.textColor = color;
            // Content caches by text, so text must not be null.
            GUIContent content = Content(text);
            fittedText.fontSize = FarmHudGeometry.FitTextSize(
                size, rect.size,
                s =>
                {
                    fittedText.fontSize = s;
                    return wrap ? new Vector2(rect.width, fittedText.CalcHeight(content, rect.width))
                        : fittedText.CalcSize(content);
                });
            fittedText.fontSize = Math.Max(minimumSize, fittedText.fontSize);
            GUI.Label(rect, content, fittedText);
        }

        public void LabelKey(Rect rect, string key, bool centered = false)
        { GUI.Label(rect, Text(key), centered ? Center : Label); }

        /// <summary>Paint-tinted action button. <paramref name="content"/>: <see cref="Content"/>
        /// text for the caller to cache, or <see cref="Number"/> for amounts.</summary>
        public bool Action(Rect rect, GUIContent content, bool primary = false, bool cancel = false)
        {
            Color previous = GUI.backgroundColor;
            if (primary || cancel)
            {
                // Tints the button art only. The previous colour is restored before returning.
                GUI.backgroundColor = primary ? Moss : Cancel;
            }
            Color tint = Center.normal.textColor;
            // White is used only when the full button style would draw the dark fallback. Rects
            // too small for it use the light Chip.
            Center.normal.textColor = Fits(rect, Button) && Texture("Kit/button_normal") == null ? Color.white : Ink;
            bool pressed;
            // With disabled art, the button is drawn without a GUI.Button, so it can never report
            // a press.
            if (!GUI.enabled && Texture("Kit/button_disabled") != null)
            {
                DrawSliced(rect, Texture("Kit/button_disabled"), 0f, Texture("Kit/button_disabled").height, 28f, 28f);
                pressed = false;
            }
            else pressed = FarmAudio.Button(GUI.Button(rect, GUIContent.none, Fits(rect, Button) ? Button : Chip));
            Rect label = rect;
            // Nudges the caption 2 pixels while a control is held and the mouse is over the
            // button, to look pressed.
            if (GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition))
                label.position += Vector2.one * 2f;
            GUI.Label(label, content, Center);
            GUI.backgroundColor = previous;
            // Center is shared, so its colour goes back to what it was before.
            Center.normal.textColor = tint;
            if (pressed && primary) FarmAudio.Confirm();
            return pressed;
        }

        public bool ActionKey(Rect rect, string key, bool primary = false, bool cancel = false)
        { return Action(rect, Text(key), primary, cancel); }

        /// <summary>Circular toolbar command with an optional caption under its token.</summary>
        public bool ToolButton(Rect rect, Texture icon, GUIContent label, bool selected, bool disabled)
        {
            bool savedEnabled = GUI.enabled;
            GUI.enabled = savedEnabled && !disabled;
            // With captions on, 36 pixels below the token are kept for the caption. Otherwise the
            // token is centred with a 4-pixel margin. For example, a 64x100 rect with captions
            // gets a 56-pixel token at the top.
            float slot = Labels ? Mathf.Min(rect.width - 8f, rect.height - 36f) : Mathf.Min(rect.width - 8f, rect.height - 8f);
            Rect token = new Rect(rect.center.x - slot * .5f, rect.y + (Labels ? 0f : (rect.height - slot) * .5f), slot, slot);
            Color saved = GUI.color;
            if (disabled) GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * .55f);
            // The invisible button covers the whole rect, caption included, and the token art is
            // painted separately only on Repaint.
            bool pressed = FarmAudio.Button(GUI.Button(rect, GUIContent.none, GUIStyle.none));
            if (!GUI.enabled && Texture("Kit/round_disabled") != null) Icon(token, Texture("Kit/round_disabled"));
            else if (Event.current.type == EventType.Repaint)
                Round.Draw(token, GUIContent.none,
                    rect.Contains(Event.current.mousePosition),
                    GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition), false, false);
            // The tooltip prefers label.tooltip and falls back to the caption text.
            Hover(rect, string.IsNullOrEmpty(label.tooltip) ? label.text : label.tooltip);
            if (selected)
            {
                // The ring is 7 pixels wider than the token on each side. Without ring art, a
                // second Round box marks the selection.
                Rect ring = token; ring.x -= 7f; ring.y -= 7f; ring.width += 14f; ring.height += 14f;
                Icon(ring, Texture("Kit/ring"));
                if (Texture("Kit/ring") == null) GUI.Box(token, GUIContent.none, Round);
            }
            Rect emblem = new Rect(token.x + 9f, token.y + 9f, token.width - 18f, token.height - 18f);
            if (GUIUtility.hotControl != 0 && token.Contains(Event.current.mousePosition))
                emblem.position += Vector2.one * 2f;
            Icon(emblem, icon);
            // Both early and late exits restore GUI.enabled and GUI.color.
            if (!Labels) { GUI.enabled = savedEnabled; GUI.color = saved; return pressed; }
            // The tool's own name under its token. Shared scratch content keeps the screen
            // renderer allocation-free; Center.wordWrap stays true outside the measurement.
            scratch.text = label.text; scratch.tooltip = label.tooltip; scratch.image = null;
            // Wrapping is off while measuring, so CalcSize gives the single-line width. The font
            // steps down from 16, never below 11.
            int size = 16; Center.fontSize = size; Center.wordWrap = false;
            while (size > 11 && Center.CalcSize(scratch).x > rect.width - 4f) Center.fontSize = size -= 1;
            Center.wordWrap = true;
            Rect caption = new Rect(rect.x, rect.y + slot, rect.width, rect.height - slot);
            if (GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition))
                caption.position += Vector2.one * 2f;
            // Center's size is reset, since the style is shared with every other centred label.
            GUI.Label(caption, scratch, Center); Center.fontSize = 16;
            GUI.enabled = savedEnabled; GUI.color = saved; return pressed;
        }

        /// <summary>A menu tab; the shipped selected-tab texture already carries its own state.</summary>
        public bool Tab(Rect rect, Texture icon, bool selected)
        {
            bool pressed = FarmAudio.Button(GUI.Button(rect, GUIContent.none, selected ? SelectedTab : NormalTab));
            // The tab-switch sound plays only when the pressed tab was not already selected.
            if (pressed && !selected) FarmAudio.SwitchTab();
            Rect emblem = new Rect(rect.x + 10f, rect.y + 10f, rect.width - 20f, rect.height - 20f);
            if (GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition))
                emblem.position += Vector2.one * 2f;
            Icon(emblem, icon);
            return pressed;
        }

        /// <summary>Wooden key cap for Q or E, darker warm feedback on hover.</summary>
        public bool KeyCap(Rect rect, string key)
        {
            bool pressed = FarmAudio.Button(GUI.Button(rect, GUIContent.none, GUIStyle.none));
            // Any key other than "Q" uses the E art.
            Texture2D pack = Texture(key == "Q" ? "Kit/key_q" : "Kit/key_e");
            Rect face = rect;
            Color saved = GUI.color;
            if (GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition)) { face.position += Vector2.one * 2f; }
            else if (rect.Contains(Event.current.mousePosition)) GUI.color = new Color(saved.r, saved.g * .97f, saved.b * .88f, saved.a);
            if (pack != null) Icon(face, pack);
            else GUI.Box(face, Content(key), Chip);
            GUI.color = saved;
            return pressed;
        }

        public void Bar(Rect rect, float value)
        {
            value = Mathf.Clamp01(value);
            // The hollow run is the shipped progress_empty art; the green fill below is the
            // progress_full art.
            if (Fits(rect, progressEmpty)) GUI.Box(rect, GUIContent.none, progressEmpty);
            else if (Texture("Kit/progress_empty") != null)
                DrawSliced(rect, Texture("Kit/progress_empty"), 0f, Texture("Kit/progress_empty").height, 16f, 10f);
            else GUI.DrawTexture(rect, fallback);
            // A value of zero, or a negative value clamped to zero, draws only the empty track.
            if (value <= 0f) return;
            // The group clips the fill to the filled fraction. The art inside is laid out for the
            // full width, so a partial bar is cut off rather than squashed. Coordinates inside the
            // group start at 0,0.
            GUI.BeginGroup(new Rect(rect.x, rect.y, rect.width * value, rect.height));
            Texture2D pack = Texture("Kit/progress_full");
            if (pack != null)
            {
                // With a 100-wide bar, the end caps are 8 wide. The middle starts at x = 12 and is
                // 76 wide, and the right cap sits at 88 to 96. The fill uses the middle 56% of the
                // height.
                float end = Mathf.Min(8f, rect.width * .1f);
                float x = 4f, right = rect.width - 4f, y = rect.height * .22f, height = rect.height * .56f;
                GUI.DrawTextureWithTexCoords(new Rect(x, y, end, height),
                    pack, new Rect(0.030837005f, 0.21052632f, 0.04845815f, 0.57894737f), true);
                GUI.DrawTextureWithTexCoords(new Rect(x + end, y, Mathf.Max(0f, right - x - 2f * end), height),
                    pack, new Rect(0.07929515f, 0.21052632f, 0.49339208f, 0.57894737f), true);
                GUI.DrawTextureWithTexCoords(new Rect(right - end, y, end, height),
                    pack, new Rect(0.5726872f, 0.21052632f, 0.057268724f, 0.57894737f), true);
            }
            else
            {
                Color saved = GUI.color; GUI.color = Moss;
                GUI.DrawTexture(new Rect(0f, 0f, rect.width, rect.height), Texture2D.whiteTexture);
                GUI.color = saved;
            }
            GUI.EndGroup();
        }

        /// <summary>Speech panel; its single tail is part of the texture and the caller supplies the anchor.</summary>
        public void Bubble(Rect rect, float tailX)
        {
            Texture2D pack = Texture("Kit/bubble");
            if (pack == null) { PaperPanel(rect); return; }
            Surface(true);
            // The bottom 35 texels of the bubble art hold the tail, so the body is sliced from the
            // texture above them and drawn 35 pixels shorter than the rect.
            DrawSliced(new Rect(rect.x, rect.y, rect.width, rect.height - 35f), pack, 35f, pack.height - 35, 40f, 40f);
            GUI.DrawTextureWithTexCoords(
                new Rect(Mathf.Clamp(tailX, rect.x + 40f, rect.xMax - 40f) - 29f, rect.yMax - 35f - 3f, 58f, 35f),
                pack, new Rect(0.21399178f, 0f, 0.23868313f, 35f / pack.height), true);
        }

        /// <summary>
        /// Draws the texture as a 3x3 nine-slice. Source Y runs upward from the texture's bottom
        /// edge, as texture coordinates do, so the top screen row samples the band at sourceY +
        /// sourceHeight - borderY. Each source border is always sampled at full size; only its
        /// screen size shrinks.
        /// </summary>
        private static void DrawSliced(Rect rect, Texture2D texture, float sourceY, float sourceHeight, float borderX, float borderY)
        {
            // Shrink the corners when the rect is too small so they stay intact.
            float fitX = Mathf.Min(borderX, Mathf.Max(0f, rect.width * .5f - 1f));
            float fitY = Mathf.Min(borderY, Mathf.Max(0f, rect.height * .5f - 1f));
            // Source GUI textures are point-filtered: samples exactly on a UV boundary can
            // straddle the final border row/column and bleed a few darker wood pixels. Paint a
            // matched overlap after clipping so borders join without changing corner/center size.
            float bleed = 1.25f / Mathf.Max(.05f, Mathf.Abs(GUI.matrix.m00));
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
            {
                float x = column == 0 ? rect.x : column == 1 ? rect.x + fitX : rect.xMax - fitX;
                float y = row == 0 ? rect.y : row == 1 ? rect.y + fitY : rect.yMax - fitY;
                float width = column == 1 ? rect.width - 2f * fitX : fitX;
                float height = row == 1 ? rect.height - 2f * fitY : fitY;
                float sourceX = column == 0 ? 0f : column == 1 ? borderX : texture.width - borderX;
                float sourceV = row == 0 ? sourceY + sourceHeight - borderY : row == 1 ? sourceY + borderY : sourceY;
                float sourceWidth = column == 1 ? texture.width - 2f * borderX : borderX;
                float sourceVisibleHeight = row == 1 ? sourceHeight - 2f * borderY : borderY;
                // Cells with no screen area are skipped, for example the middle column when the
                // rect is exactly twice the corner size.
                if (width <= 0f || height <= 0f) continue;
                // If the texture is narrower or shorter than twice its border, the middle cell
                // stretches one central texel instead of sampling a negative span.
                if (sourceWidth < 1f) { sourceX = texture.width * .5f - .5f; sourceWidth = 1f; }
                if (sourceVisibleHeight < 1f) { sourceV = sourceY + sourceHeight * .5f - .5f; sourceVisibleHeight = 1f; }
                // Only the middle cells grow, and their source span grows by the same proportion,
                // so the texel-per-pixel ratio and the corner sizes stay unchanged.
                if (column == 1) { float sourcePerDraw = sourceWidth / width; x -= bleed; width += 2f * bleed; sourceX -= bleed * sourcePerDraw; sourceWidth += 2f * bleed * sourcePerDraw; }
                if (row == 1) { float sourcePerDraw = sourceVisibleHeight / height; y -= bleed; height += 2f * bleed; sourceV -= bleed * sourcePerDraw; sourceVisibleHeight += 2f * bleed * sourcePerDraw; }
                GUI.DrawTextureWithTexCoords(new Rect(x, y, width, height), texture,
                    new Rect(sourceX / texture.width, sourceV / texture.height, sourceWidth / texture.width, sourceVisibleHeight / texture.height), true);
            }
        }

        /// <summary>One text line's height for the current language: Japanese and Chinese use
        /// taller lines. The language is polled, so a change is followed without events.</summary>
        public static float LineHeight { get { return Cjk(FarmText.CurrentLanguage) ? 31 : 26; } }

        /// <summary>Runtime texture for generic chips and round tokens.</summary>
        private static Texture2D MakeCompactTexture(bool round)
        {
            Texture2D pack = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { name = round ? "UI round token" : "UI compact chip", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontSave };
            Color[] pixels = new Color[32 * 32];
            Color body = new Color32(244, 238, 226, 255), edge = new Color32(107, 74, 46, 255);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                float dx = Math.Abs(x - 15.5f), dy = Math.Abs(y - 15.5f);
                // The round token is a radius-15 circle. The chip is a square of half-size 7.5
                // with corners rounded by 8, so both reach the texture edge.
                float distance = round ? (float)Math.Sqrt(dx * dx + dy * dy) - 15f
                    : (float)Math.Sqrt(Math.Pow(Math.Max(dx - 7.5f, 0f), 2) + Math.Pow(Math.Max(dy - 7.5f, 0f), 2)) - 8f;
                // The outer 2 pixels get the edge colour. Alpha ramps over about one pixel at the
                // boundary.
                Color color = distance > -2f ? edge : body; color.a = Mathf.Clamp01(.5f - distance);
                pixels[y * 32 + x] = color;
            }
            pack.SetPixels(pixels); pack.Apply(false, true); return pack;
        }

        public void Dispose()
        {
            // Only objects this class created are passed for release. Textures and shipped fonts
            // loaded from Resources are not.
            if (Skin != null) GreyboxMaterials.Release(Skin);
            if (fallback != null) GreyboxMaterials.Release(fallback);
            if (chipTexture != null) GreyboxMaterials.Release(chipTexture);
            if (tokenTexture != null) GreyboxMaterials.Release(tokenTexture);
            if (ownedFont != null) GreyboxMaterials.Release(ownedFont);
        }

        public struct Slice
        {
            public string Piece; public int Left, Right, Top, Bottom;
            public Slice(string piece, int left, int right, int top, int bottom)
            { Piece = piece; Left = left; Right = right; Top = top; Bottom = bottom; }
            /// <summary>
            /// Border sums equal to the texture size still fit.
            /// </summary>
            public bool Fits(int width, int height) { return Left + Right <= width && Top + Bottom <= height; }
        }
    }
}
