using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    // Converts the authored mockup rectangles into device coordinates. The page
    // and every element stay aspect-adaptive in one pass, so nothing ever
    // stretches differently and every piece keeps its artwork's proportions.
    public sealed class MockupCanvas
    {
        private readonly FarmUiSkin ui;
        private Matrix4x4 previous;
        public readonly string Root;
        public MockupLayout Layout { get; private set; }
        public bool InputEnabled = true;

        public const float DynaPuffCenterNudge = 0f;
        public const float MochiyPopOneCenterNudge = 0f;
        public const float NunitoCenterNudge = 0f;
        public const float ZcoolKuaiLeCenterNudge = 0f;

        private readonly System.Collections.Generic.Dictionary<string, MockupLayout> layouts =
            new System.Collections.Generic.Dictionary<string, MockupLayout>(StringComparer.Ordinal);
        private string screen;
        /// <summary>
        /// Styles are created once and shared by measuring and painting, so each call sets font and
        /// size before use.
        /// </summary>
        private GUIStyle textStyle;
        private GUIStyle wrapStyle;
        public MockupCanvas(FarmUiSkin skin, String root = "V02") { ui = skin; Root = root; }

        // Screens are independent pages: leaving Main Menu must keep its
        // startup artwork loaded when the village screen becomes active.
        public MockupLayout Load(string name)
        {
            MockupLayout loaded;
            if (!layouts.TryGetValue(name, out loaded))
            {
                TextAsset asset = Resources.Load<TextAsset>("UI/" + Root + "/" + name + "/layout");
                try { loaded = asset == null ? null : MockupLayout.Parse(asset.text); }
                catch (FormatException exception) { Debug.LogWarning(name + ": " + exception.Message); }
                // A missing or malformed layout is cached as an empty 1920×1080 page, so the
                // warning is logged once per name and later calls skip the load. Exceptions other
                // than FormatException propagate and nothing is cached.
                layouts.Add(name, loaded ?? new MockupLayout { Width = 1920, Height = 1080 });
            }
            return layouts[name];
        }

        /// <summary>
        /// The smaller ratio wins so the whole design page fits, leaving margins on the other axis.
        /// Example: 2560×1080 gives min(1.333, 1) = 1, and OffsetFor leaves 320 on each side.
        /// </summary>
        public static float ScaleFor(float w, float h, float designW = 1920f, float designH = 1080f) { return Math.Min(w / designW, h / designH); }
        public static Vector2 OffsetFor(float w, float h, float designW = 1920f, float designH = 1080f)
        {
            float scale = ScaleFor(w, h, designW, designH);
            return new Vector2((w - designW * scale) / 2f, (h - designH * scale) / 2f);
        }

        // The shared background's own size, covering the device and centered.
        public static Rect CoverRect(float w, float h, float textureW, float textureH)
        {
            // Cover takes the larger ratio so the art reaches every edge and overflows the other
            // axis. Example: a 2048×1024 texture on 1920×1080 scales by 1.0547 to 2160 wide,
            // starting at x = -120.
            float scale = Math.Max(w / textureW, h / textureH);
            return new Rect((w - textureW * scale) / 2f, (h - textureH * scale) / 2f,
                textureW * scale, textureH * scale);
        }

        // Begins a screen: the shared page artwork is painted on the device's
        // own pixel grid, then the page's uniform scale is applied for the rest.
        // The page itself is an overlay and passes false.
        public void Begin(string name, bool drawBackground = true)
        {
            // Layout and screen are set before Texture resolves the background path. The hidden
            // set is cleared here, so Hidden calls hold only for the current pass.
            previous = GUI.matrix; screen = name; Layout = Load(name); hidden.Clear();
            GUI.matrix = Matrix4x4.identity;
            if (drawBackground && Layout.Background != null)
            {
                Texture2D page = Texture(Layout.Background);
                if (page != null)
                    Draw(CoverRect(Screen.width, Screen.height, page.width, page.height), page);
                else
                    Fill(new Rect(0, 0, Screen.width, Screen.height), new Color32(246, 239, 226, 255));
            }
            float scale = ScaleFor(Screen.width, Screen.height, Layout.Width, Layout.Height);
            Vector2 origin = OffsetFor(Screen.width, Screen.height, Layout.Width, Layout.Height);
            GUI.matrix = Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0), Quaternion.identity, new Vector3(scale, scale, 1));
        }
        /// <summary>
        /// Only one previous matrix is kept, so Begin/End pairs do not nest.
        /// </summary>
        public void End() { GUI.matrix = previous; }

        // Paths beginning with "Kit/" are shared across every screen; any other
        // id is the authored fragment of the screen being drawn.
        public Texture2D Texture(string id) { return id == null ? null : ui.Texture(id.StartsWith("Kit/", StringComparison.Ordinal) ? id : Root + "/" + screen + "/" + id); }

        // The scaled GUI matrix must not resample the atlases, so filtering stays point.
        public static void Draw(Rect rect, Texture texture)
        {
            if (texture == null) { return; }
            // This sets filtering on the texture object itself, so every other user of that
            // texture also samples it as point.
            texture.filterMode = FilterMode.Point;
            GUI.DrawTexture(rect, texture);
        }

        // A compact row whose text belongs together keeps one cap height for
        // every item even when its channels sit on different sub-pixels.
        private static Material flat;
        public static void DrawFlat(Rect rect, Texture texture, Rect uv, Color color)
        {
            // Graphics.DrawTexture is issued only during Repaint. Without the text shader the
            // method draws nothing.
            if (texture == null || Event.current.type != EventType.Repaint) { return; }
            if (flat == null)
            {
                Shader shader = Shader.Find("GUI/Text Shader");
                if (shader == null) { return; }
                flat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            Graphics.DrawTexture(rect, texture, uv, 0, 0, 0, 0, color, flat);
        }

        // Decoded artwork is sRGB; parsing already returned the color straight,
        // so only a linear-lighting project has to put it through the inverse.
        public static Color Ink(string hex)
        {
            Color color = MockupLayout.ParseColor(hex);
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? color.gamma : color;
        }
        public static void Fill(Rect rect, Color color)
        {
            Color saved = GUI.color; GUI.color = color; Draw(rect, Texture2D.whiteTexture); GUI.color = saved;
        }

        // Blankets the whole device (not just the page) behind a modal.
        public void Dim(float alpha)
        {
            // The identity matrix lets the fill span the whole device, margins included; the page
            // matrix is restored afterwards.
            Matrix4x4 saved = GUI.matrix; GUI.matrix = Matrix4x4.identity;
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, alpha));
            GUI.matrix = saved;
        }

        public void Logo()
        {
            MockupLogo logo = Layout.Logo;
            if (logo != null) { Draw(logo.Rect, Texture(logo.Texture)); }
        }

        private readonly System.Collections.Generic.HashSet<string> hidden = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Pieces of the page scroll they sit inside are drawn by that scroll, so
        // the base layer must not repeat the ones listed here.
        public void Hidden(string id) { hidden.Add(id); }
        public void Piece(string id)
        {
            if (hidden.Contains(id)) { return; }
            MockupPiece piece = Layout.Piece(id); if (piece != null) { Draw(piece.Rect, Texture(id)); }
        }

        // Fades a button's own closed paper by id, without inflating its hit area.
        public void Faded(string id, float alpha)
        {
            Color saved = GUI.color;
            // Multiplying the current alpha keeps a fade correct inside an already translucent GUI
            // color.
            GUI.color = new Color(saved.r, saved.g, saved.b, saved.a * alpha);
            MockupButton authored = Layout.Button(id);
            Piece(authored != null ? authored.Piece : id);
            GUI.color = saved;
        }

        public bool Button(string id)
        {
            MockupButton button = Layout.Button(id);
            // A button is suppressed when either its id or its paper piece is hidden.
            if (button == null || hidden.Contains(id) || hidden.Contains(button.Piece)) { return false; }
            // The paper sprite carries the hover/pressed art even when the hit area is exact.
            MockupPiece piece = Layout.Piece(button.Piece);
            // Hit testing uses the button's rect while the art fills its piece's rect; without a
            // piece both are the button rect.
            return Button(button.Rect, piece != null ? piece.Rect : button.Rect, piece != null ? piece.Id : null);
        }

        // Hit area is exact and adaptive; the sprite fills it, swapping to its
        // own litrim-and-bloom art when hovered or pressed.
        public bool Button(Rect hit, Rect rect, string texture, bool selected = false, bool circular = false,
            string fallbackTexture = null)
        {
            // The control id is requested on every event, usable or not, so ids keep the same
            // order between layout and repaint passes.
            int control = GUIUtility.GetControlID(FocusType.Passive, hit);
            bool usable = InputEnabled && GUI.enabled;
            // A round tab's rect is its circle's square bounds, so hover, press
            // and sound follow the round form rather than the bounding corners.
            bool over = usable && hit.Contains(Event.current.mousePosition) &&
                (!circular || (Event.current.mousePosition - hit.center).sqrMagnitude <= hit.width * hit.width / 4f);
            bool tapped = false;
            switch (Event.current.GetTypeForControl(control))
            {
                case EventType.MouseDown: case EventType.TouchDown:
                    // Only a left press over this button captures it. The release clears capture
                    // wherever it happens but counts as a tap only while the pointer is still
                    // over, so dragging off cancels.
                    if (usable && Event.current.button == 0 && over) { GUIUtility.hotControl = control; Event.current.Use(); }
                    break;
                case EventType.MouseUp: case EventType.TouchUp:
                    if (GUIUtility.hotControl == control && Event.current.button == 0)
                    {
                        GUIUtility.hotControl = 0; tapped = usable && over; Event.current.Use();
                    }
                    break;
            }
            // A selected button shows hover art without a pointer; pressed art appears only while
            // this control holds capture.
            string suffix = usable && (over || selected) ? (GUIUtility.hotControl == control ? "_pressed" : "_hover") : "";
            Rect sprite = rect;
            // Art is tried in order: texture with suffix, fallback with suffix, plain texture,
            // plain fallback.
            Texture2D art = (texture == null || suffix.Length == 0) ? null : Texture(texture + suffix);
            if (art == null)
            {
                // Missing lit art falls back to the closed art, never destroying the whole prototype.
                art = (fallbackTexture == null || suffix.Length == 0) ? null : Texture(fallbackTexture + suffix);
                if (art == null) { art = Texture(texture) ?? Texture(fallbackTexture); }
            }
            Draw(sprite, art);
            // The tap result goes through FarmAudio.Button, and its return value is what callers
            // receive.
            return FarmAudio.Button(tapped);
        }

        // Draws an elastic item's face by fitting its own whole picture:
        // the caps keep natural size, the middle stretches. A full-width
        // draw of a picture authored for another width would only show a
        // stretched middle of it. Positions and cap size stay absolute
        // (authored pixels × window ratio) so only the elastic middle
        // changes when the width does.
        public void ThreeSlice(string id, Rect rect, float cap)
        {
            Texture2D texture = Texture(id);
            if (texture == null || rect.width <= 0 || rect.height <= 0) { return; }
            // The cap is clamped twice: against half the texture for sampling and half the rect
            // for placement. Example: a 64-wide texture, cap 24 and a 200-wide rect give u =
            // 0.375, two 24-wide ends and a 152-wide middle sampling 0.375 to 0.625.
            float px = Math.Min(cap, texture.width / 2f);
            float screenCap = Math.Min(cap, rect.width / 2f);
            float u = px / texture.width;
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, screenCap, rect.height),
                texture, new Rect(0, 0, u, 1));
            // When the rect is no wider than two caps, the middle is skipped and each end takes
            // half the rect.
            if (rect.width > screenCap * 2f)
            {
                GUI.DrawTextureWithTexCoords(new Rect(rect.x + screenCap, rect.y, rect.width - screenCap * 2f, rect.height),
                    texture, new Rect(u, 0, 1 - u * 2, 1));
            }
            GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - screenCap, rect.y, screenCap, rect.height),
                texture, new Rect(1 - u, 0, u, 1));
        }

        // Drawn at the given point with the slot's own size, width limit and
        // colors, so the label still fits the artwork.
        public void TextAt(string id, string value, float x, float y, string color = null, string shadow = null, bool overrideShadow = false)
        {
            MockupText slot = Layout.Text(id); if (slot == null) { return; }
            // Left is set to the point so a left-aligned slot starts there rather than at its
            // authored left.
            Text(new MockupText { Cx = x, Cy = y, Left = x, Size = slot.Size, MaxWidth = slot.MaxWidth,
                Align = slot.Align, MinimumSize = slot.MinimumSize, Color = color ?? slot.Color,
                Shadow = overrideShadow ? shadow : slot.Shadow }, value);
        }

        // Fits a dynamic string inside a tray/card.
        public void TextInRect(string id, string value, Rect rect)
        {
            MockupText slot = Layout.Text(id);
            if (slot == null) { return; }
            // Only the slot's size and color apply here; the rect replaces its width limit and
            // alignment.
            ui.FittedText(rect, value, slot.Size, Ink(slot.Color), TextAnchor.MiddleCenter, false, 1);
        }

        // Footer actions must fit their painted paper at release scale without
        // turning a valid long name into microscopic text.
        public bool FitsOneLine(string id, string value)
        {
            MockupText slot = Layout.Text(id);
            if (slot == null || string.IsNullOrEmpty(value)) { return false; }
            if (textStyle == null) { textStyle = new GUIStyle(GUIStyle.none) { wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft }; }
            textStyle.font = ui.Font; textStyle.fontSize = slot.Size;
            // Line breaks become spaces so the measure matches the single-line painter.
            content.text = value.Replace('\n', ' ').Replace('\r', ' ');
            return textStyle.CalcSize(content).x <= slot.MaxWidth;
        }

        // Long values step down only until the authored slot fits; larger
        // authored sizes therefore remain available for shorter strings.
        private readonly GUIContent content = new GUIContent();
        private readonly GUIContent wrapContent = new GUIContent();
        public static int ShrinkToFit(int size, float maxWidth, Func<int, float> measure)
        { while (size > 1 && measure(size) > maxWidth) { size--; } return size; }

        // A tall title may step its whole block down to the smallest safe size
        // before its caller spends a second row.
        public static int ShrinkToFitHeight(int size, int minSize, float maxHeight, Func<int, float> measureHeight)
        { while (size > minSize && measureHeight(size) > maxHeight) { size--; } return size; }

        // Height is measured with the same font/style as the drawing pass.
        public float WrappedHeight(string value, int size, float width)
        {
            if (string.IsNullOrEmpty(value) || width <= 0) { return 0; }
            if (wrapStyle == null) { wrapStyle = new GUIStyle(GUIStyle.none) { wordWrap = true, richText = false }; }
            wrapStyle.font = ui.Font; wrapStyle.fontSize = size; wrapContent.text = value;
            return wrapStyle.CalcHeight(wrapContent, width);
        }
        public void TextWrapped(Rect rect, string value, int size, string color, string shadow, TextAnchor align = TextAnchor.UpperLeft)
        {
            if (string.IsNullOrEmpty(value)) { return; }
            if (wrapStyle == null) { wrapStyle = new GUIStyle(GUIStyle.none) { wordWrap = true, richText = false }; }
            wrapStyle.font = ui.Font; wrapStyle.fontSize = size; wrapStyle.alignment = align; wrapContent.text = value;
            if (shadow != null)
            {
                wrapStyle.normal.textColor = Ink(shadow);
                Rect shadowed = rect; shadowed.position += Vector2.one * 2f;
                GUI.Label(shadowed, wrapContent, wrapStyle);
            }
            wrapStyle.normal.textColor = Ink(color);
            GUI.Label(rect, wrapContent, wrapStyle);
        }

        public void Text(string id, string value)
        {
            MockupText slot = Layout.Text(id);
            if (slot != null && !hidden.Contains(id)) { Text(slot, value); }
        }

        // Measures with the same fitting and font as the actual painter.
        public float TextWidth(string id, string value) { return TextWidth(Layout.Text(id), value); }
        public float TextWidth(MockupText slot, string value)
        {
            if (slot == null || string.IsNullOrEmpty(value)) { return 0; }
            if (textStyle == null) { textStyle = new GUIStyle(GUIStyle.none) { wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft }; }
            textStyle.font = ui.Font; content.text = value.Replace('\n', ' ').Replace('\r', ' ');
            // The measuring lambda rewrites textStyle.fontSize on every step, so the final size
            // has to be assigned after ShrinkToFit returns. MinimumSize wins over the fit: with
            // Size 40, a fit needing 20 and MinimumSize 24, the label is measured at 24 and runs
            // past MaxWidth.
            textStyle.fontSize = Math.Max(slot.MinimumSize, ShrinkToFit(slot.Size, slot.MaxWidth, (size) => { textStyle.fontSize = size; return textStyle.CalcSize(content).x; }));
            return textStyle.CalcSize(content).x;
        }

        // Horizontally anchored to the authored point AND never allowed to run past
        // the right edge, so every label artwork fits the slot regardless of value.
        // Vertically centered on the authored middle line, with a per-language
        // nudge for the font that language is drawn in.
        public static float VisibleCenterNudge(string language)
        {
            switch (language)
            {
                case "ja": case "ru": case "zh-CN": return 0;
                default: return 0;
            }
        }
        public void Text(MockupText slot, string value)
        {
            if (string.IsNullOrEmpty(value)) { return; }
            if (textStyle == null) { textStyle = new GUIStyle(GUIStyle.none) { wordWrap = false, richText = false, alignment = TextAnchor.UpperLeft }; }
            textStyle.font = ui.Font; content.text = value.Replace('\n', ' ').Replace('\r', ' ');
            // Same sizing rule as TextWidth; keep the two identical or measured widths stop
            // matching what is painted.
            textStyle.fontSize = Math.Max(slot.MinimumSize, ShrinkToFit(slot.Size, slot.MaxWidth, (size) => { textStyle.fontSize = size; return textStyle.CalcSize(content).x; }));
            float width = textStyle.CalcSize(content).x, height = textStyle.CalcSize(content).y;
            // CalcSize reports the font's line box, whose vertical margin
            // differs from font to font (a CJK font carries a tall one). The
            // glyph bounds below answer in fractions of the line BOX, not the
            // em square the slot's middle is given in, so the box comes
            // first: spaces report no bounds and the anchored, non-breaking
            // label has nothing else to measure.
            float visibleCenter = height * 0.5f;
            Font font = ui.Font;
            if (font != null)
            {
                // Glyph metrics at this size are requested into the font texture first, so
                // GetCharacterInfo below has them to answer with.
                font.RequestCharactersInTexture(content.text, textStyle.fontSize, FontStyle.Normal);
                int top = int.MaxValue, bottom = int.MinValue;
                foreach (char character in content.text)
                {
                    if (char.IsWhiteSpace(character)) { continue; }
                    CharacterInfo glyph;
                    if (!font.GetCharacterInfo(character, out glyph, textStyle.fontSize, FontStyle.Normal))
                    { continue; }
                    top = Math.Min(top, glyph.minY);
                    bottom = Math.Max(bottom, glyph.maxY);
                }
                // When every character is whitespace or has no info, the half line box set above
                // stays in use.
                if (top != int.MaxValue)
                {
                    float deviceScale = font.fontSize > 0 ? textStyle.fontSize / (float)font.fontSize : 1f;
                    // Ascent is rescaled from the font's own size to the drawn size, then the ink
                    // middle is subtracted. Example: a font of size 32 drawn at 16 with ascent 30
                    // gives 15; glyphs spanning minY -2 to maxY 12 center at 5, so the ink middle
                    // sits 10 below the rect top.
                    visibleCenter = (font.ascent * deviceScale - (top + bottom) * 0.5f);
                }
            }
            // Left alignment prefers the slot's Left over Cx; right alignment ends at Cx; anything
            // else centers on Cx.
            float left = slot.Align == "left" ? (slot.Left ?? slot.Cx) : slot.Align == "right" ? slot.Cx - width : slot.Cx - width / 2f;
            Rect rect = new Rect(left, slot.Cy - visibleCenter + VisibleCenterNudge(FarmText.CurrentLanguage), width + 1f, Math.Max(height, textStyle.fontSize * 2));
            if (slot.Shadow != null)
            {
                textStyle.normal.textColor = Ink(slot.Shadow);
                // The shadow is drawn first, 2 page units down and right, so the page scale grows
                // the offset with the text.
                Rect shadowed = rect; shadowed.position += Vector2.one * 2f;
                GUI.Label(shadowed, content, textStyle);
            }
            textStyle.normal.textColor = Ink(slot.Color);
            GUI.Label(rect, content, textStyle);
        }
    }

    public sealed class MockupEnergy : MockupRect
    {
        public float Cap;
    }
    // Selected mark metadata: exact measured dot rect plus the HUD's
    // radial-glow sprite, which the game adds behind a wide active mark.
    public sealed class MockupHudSelection
    {
        public string Texture;
        public float X, Dy, R;
    }
    public sealed class MockupHudModes
    {
        // Five remaining core-bead rects (excluding the plant-count yellow
        // bead) plus the row's label left anchor.
        public float[] Rows;
        public float LabelLeft;
        public MockupHudSelection Selected;
    }
    public sealed class MockupHudSeed
    {
        public float[] Packet, KeyQ, KeyE;
        public float QCx, ECx, KeyCy;
    }

    // Plot painter targets: five slot rhomboids drawn exactly from the
    // authored geometry, a slot-space active border (token sized to its slot),
    // the bottom count card, and the Sow panel lifted off its plank with a
    // gold icon for water slots.
    public sealed class MockupHudPlot
    {
        public float[][] Slots;
        public float SlotRadius, CountCy;
        public float[] Sow, Anchor;
    }
    public sealed class MockupHudDesktop
    {
        public MockupPiece Tag;
        public float Scale, OffsetX;
    }
}
