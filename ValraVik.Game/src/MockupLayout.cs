using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValraVik.Character;
using ValraVik.Core;

namespace ValraVik.Game
{
    public sealed class MockupLayout
    {
        public MockupEnergy Energy;
        public float[][] Orders;
        public float OrderRadius;
        public MockupHudModes Modes;
        public MockupCircle[] Tools;
        public MockupHudSelection ToolRing;
        public float[] HintTail;
        public MockupHudSeed Seed;
        public MockupHudPlot Plot;
        public MockupHudDesktop Desktop;
        public MockupCircle LandButton;
        public float Width;
        public float Height;
        public float Dim;
        public string Background;
        public MockupLogo Logo;
        public MockupLanguageList LanguageList;
        public MockupRing Ring;
        public MockupCat Cat;
        public float[] NameField;
        public MockupRing TabSelected;
        public float TabLabelLeft;
        public MockupRows Rows;
        public MockupParts Parts;
        public float[] Content;
        public MockupCircle Portrait;
        public float[] JobIcon;
        public float[] ActivityIcon;
        public float[][] TraitIcons;
        public MockupBars Bars;
        public MockupChart Chart;
        public MockupStrip Strip;
        public MockupPresets Presets;
        public MockupGroup[] Groups;
        public MockupHead Head;
        public MockupIntensity[] Intensity;
        public MockupMark IntensityRing;
        public float IntensityHit;
        public float[][] Cells;
        public MockupCell Cell;
        public MockupMerchantTabs MerchantTabs;
        public float[][] StorageCells;
        public MockupCell StorageCell;
        public MockupStorageTabs StorageTabs;
        public MockupBasket Basket;
        public MockupAlbumSlot[] Slots;
        public int PerPage;
        public string Hidden;
        public MockupAlbumColors Colors;
        public float[][] PageNumbers;
        public MockupCircle StepPortrait;
        public MockupDivider Divider;
        public MockupChecklist Checklist;
        public MockupTipDisc[] TipDiscs;
        public float TipIconSize;
        public MockupRect Checkbox;
        public MockupZoneTag ZoneTag;
        public MockupCornerPin CornerPin;
        public MockupCancelBadge CancelBadge;
        public MockupTooltipArt Tooltip;
        public MockupDashSet Dash;

        /// <summary>
        /// A HUD layout is recognised by having Tools; any other layout skips every check here.
        /// </summary>
        void ValidateHud()
        {
            if (Tools == null)
            {
                return;
            }

            // The conditions short-circuit left to right, so Modes.Selected and the later
            // dereferences run only after the null tests before them have passed. The fixed counts
            // are exact: 6 tools, 3 orders, 3 tabs, 3 mode rows and 3 plot slots.
            Require(
                Tools.Length == 6 && Portrait != null && Energy != null &&
                Orders?.Length == 3 && Tabs.Length == 3 &&
                Modes?.Rows?.Length == 3 && Modes.Selected != null &&
                ToolRing != null && Seed != null && Plot?.Slots?.Length == 3 &&
                Desktop?.Tag != null && LandButton != null,
                "Missing HUD anchors.");
            foreach (string id in FarmHudGeometry.Pieces)
            {
                Require(Piece(id) != null, "Missing HUD piece: " + id);
            }

            foreach (string id in FarmHudGeometry.Texts)
            {
                Require(Text(id) != null, "Missing HUD text: " + id);
            }

            // build_bar must exist even when the shared piece list does not name it.
            Require(Piece("build_bar") != null, "Missing HUD piece: build_bar");
            Inside(
                LandButton.Cx - LandButton.R, LandButton.Cy - LandButton.R,
                LandButton.R * 2f, LandButton.R * 2f);
            Inside(
                Portrait.Cx - Portrait.R, Portrait.Cy - Portrait.R,
                Portrait.R * 2f, Portrait.R * 2f);
            Inside(Energy.X, Energy.Y, Energy.W, Energy.H);
            // A zero or negative cap or radius is rejected, as is NaN. CountCy only has to be
            // finite.
            Require(
                Finite(Energy.Cap) && Energy.Cap > 0f &&
                Finite(OrderRadius) && OrderRadius > 0f &&
                Finite(Plot.SlotRadius) && Plot.SlotRadius > 0f &&
                Finite(Plot.CountCy), "Invalid HUD sizes.");
            foreach (float[] order in Orders)
            {
                HudPoint(order, OrderRadius);
            }

            foreach (MockupCircle tool in Tools)
            {
                Require(tool != null, "Null HUD tool.");
                Inside(
                    tool.Cx - tool.R, tool.Cy - tool.R,
                    tool.R * 2f, tool.R * 2f);
            }

            // HUD tabs must each have a non-blank Id, but duplicate ids are not rejected here,
            // unlike the generic tab block in Validate.
            foreach (MockupTab tab in Tabs)
            {
                Require(
                    tab != null &&
                    !string.IsNullOrWhiteSpace(tab.Id), "Invalid HUD tab.");
                Inside(
                    tab.Cx - tab.R, tab.Cy - tab.R,
                    tab.R * 2f, tab.R * 2f);
            }

            // The ring radius must stay under half the screen height.
            Require(
                Finite(ToolRing.R) && ToolRing.R > 0f &&
                ToolRing.R < Height / 2f &&
                !string.IsNullOrWhiteSpace(ToolRing.Texture) &&
                !string.IsNullOrWhiteSpace(Modes.Selected.Texture),
                "Invalid HUD selection.");
            Require(
                Finite(Modes.LabelLeft) &&
                Modes.LabelLeft >= 0f && Modes.LabelLeft < Width &&
                Finite(Modes.Selected.X) && Finite(Modes.Selected.Dy),
                "Invalid HUD modes.");
            foreach (float row in Modes.Rows)
            {
                Require(
                    Finite(row) && row > 0f && row < Height,
                    "Invalid HUD mode row.");
            }

            HudPoint(HintTail, 0f);
            HudPoint(Plot.Anchor, 0f);
            foreach (float[] slot in Plot.Slots)
            {
                HudPoint(slot, Plot.SlotRadius);
            }

            Inside(Seed.Packet);
            Inside(Seed.KeyQ);
            Inside(Seed.KeyE);
            Inside(Plot.Sow);
            // Only the outer edges are bounded: QCx from the left and ECx from the right.
            Require(
                Finite(Seed.QCx) && Finite(Seed.ECx) && Finite(Seed.KeyCy) &&
                Seed.QCx >= 0f && Seed.ECx <= Width &&
                Seed.KeyCy >= 0f && Seed.KeyCy <= Height, "Invalid HUD keys.");
            Inside(Desktop.Tag.X, Desktop.Tag.Y, Desktop.Tag.W, Desktop.Tag.H);
        }

        /// <summary>
        /// Accepts [x, y] only. The circle of the given radius around the point must fit on screen,
        /// and radius 0 checks just the point. For example, radius 10 at (5, 50) fails because 5 -
        /// 10 &lt; 0.
        /// </summary>
        void HudPoint(float[] p, float radius)
        {
            Require(
                p?.Length == 2, "HUD point needs two coordinates.");
            Require(
                Finite(p[0]) && Finite(p[1]) &&
                p[0] - radius >= 0f && p[1] - radius >= 0f &&
                p[0] + radius <= Width && p[1] + radius <= Height,
                "HUD point outside screen.");
        }

        /// <summary>
        /// Rewrites the raw JSON before binding, then validates. A malformed document or a value
        /// that cannot bind comes out as a FormatException that wraps the JsonException. Validation
        /// failures are already FormatException and are not caught here, so callers only need to
        /// handle FormatException.
        /// </summary>
        public static MockupLayout Parse(string json)
        {
            try
            {
                JObject o = JObject.Parse(json);
                // "tabs" binds to the Tabs array. A merchant layout writes it as an object, so the
                // key is moved to merchantTabs before ToObject, which could not bind an object to
                // MockupTab[].
                if (o["tabs"] is JObject)
                {
                    o["merchantTabs"] = o["tabs"];
                    o.Remove("tabs");
                }

                // In a tutorial layout (one with a checklist), "portrait" means the step portrait.
                // Moving it to stepPortrait leaves Portrait null, so the cat-panel and HUD
                // portrait checks do not run for it.
                if (o["checklist"] is JObject && o["portrait"] is JObject)
                {
                    o["stepPortrait"] = o["portrait"];
                    o.Remove("portrait");
                }
                // Newtonsoft matches JSON keys to these field names without regard to case, so
                // "merchantTabs" lands in MerchantTabs.
                MockupLayout layout = o.ToObject<MockupLayout>();
                if (layout == null)
                {
                    throw new FormatException("Empty mockup layout.");
                }

                layout.Validate();
                return layout;
            }
            catch (JsonException exc)
            {
                throw new FormatException("Invalid mockup layout JSON.", exc);
            }
        }

        /// <summary>
        /// Expects [x, y, w, h] and does not check the length; a shorter array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Rect RectOf(float[] values)
        {
            return new Rect(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// Rejects NaN and both infinities. Comparisons against NaN are false anyway, but the error
        /// they would give would be misleading.
        /// </summary>
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new FormatException(message);
            }
        }

        /// <summary>
        /// Zero-sized rects fail as well as ones that cross the right or bottom edge. For example,
        /// with Width 800, x 700 and w 100 pass, but w 101 fails.
        /// </summary>
        void Inside(float x, float y, float w, float h)
        {
            Require(
                Finite(x) && Finite(y) && Finite(w) && Finite(h) &&
                x >= 0f && y >= 0f && w > 0f && h > 0f &&
                x + w <= Width && y + h <= Height,
                "Mockup rect outside screen.");
        }

        void Inside(float[] rect)
        {
            Require(
                rect?.Length == 4, "Mockup hit rect must have four coordinates.");
            Inside(rect[0], rect[1], rect[2], rect[3]);
        }

        /// <summary>
        /// HashSet.Add returns false for a repeat, so a duplicate fails the same way as a blank id.
        /// Comparison is ordinal, so "Shop" and "shop" count as distinct.
        /// </summary>
        static void Id(HashSet<string> ids, string id)
        {
            Require(
                !string.IsNullOrWhiteSpace(id) && ids.Add(id),
                "Missing/duplicate mockup id: " + id);
        }

        /// <summary>
        /// Pieces are registered before buttons because buttons may refer to a piece by id. Tabs
        /// must be non-null before ValidateHud reads Tabs.Length.
        /// </summary>
        public void Validate()
        {
            // Dim is a 0..1 fraction. Width and Height come first because every later bound uses
            // them.
            Require(
                Finite(Width) && Finite(Height) && Width > 0f &&
                Height > 0f && Finite(Dim) && Dim >= 0f && Dim <= 1f,
                "Invalid mockup dimensions/dim.");
            Require(
                Pieces != null && Buttons != null && Texts != null &&
                Swatches != null, "Null mockup collection.");
            var pieces = new HashSet<string>(StringComparer.Ordinal);
            foreach (MockupPiece piece in Pieces)
            {
                Require(piece != null, "Null piece.");
                Id(pieces, piece.Id);
                Inside(piece.X, piece.Y, piece.W, piece.H);
            }

            var buttons = new HashSet<string>(StringComparer.Ordinal);
            foreach (MockupButton button in Buttons)
            {
                Require(button != null, "Null button.");
                Id(buttons, button.Id);
                // A null Piece means the button has no art; any other value must name a piece
                // already declared.
                Require(
                    button.Piece == null || pieces.Contains(button.Piece),
                    "Button references missing piece.");
                Inside(button.Hit);
            }

            var texts = new HashSet<string>(StringComparer.Ordinal);
            foreach (MockupText text in Texts)
            {
                Require(text != null, "Null text.");
                Id(texts, text.Id);
                Require(
                    Finite(text.Cx) && Finite(text.Cy) &&
                    text.Cx >= 0f && text.Cx <= Width &&
                    text.Cy >= 0f && text.Cy <= Height &&
                    Finite(text.MaxWidth) && text.MaxWidth > 0f &&
                    text.MaxWidth <= Width && text.Size > 0 &&
                    (text.Align == "center" ||
                        text.Align == "left" || text.Align == "right"),
                    "Invalid mockup text slot.");
                // Left is optional; when set, the whole MaxWidth span starting there must fit.
                if (text.Left.HasValue)
                {
                    Require(
                        Finite(text.Left.Value) &&
                        text.Left >= 0f &&
                        text.Left + text.MaxWidth <= Width,
                        "Invalid text left edge.");
                }

                // Computes the slot's left edge for each alignment. Left-aligned slots use Left
                // when present, otherwise Cx. Right-aligned slots treat Cx as the right edge.
                // Centred slots straddle Cx. For example, centre Cx 400 with MaxWidth 200 gives
                // left 300 and right 500.
                float left = text.Align == "left" ? text.Left ?? text.Cx :
                    text.Align == "right" ? text.Cx - text.MaxWidth :
                    text.Cx - text.MaxWidth / 2f;
                Require(
                    left >= 0f && left + text.MaxWidth <= Width,
                    "Text slot outside screen.");
                ParseColor(text.Color);
                if (text.Shadow != null)
                {
                    ParseColor(text.Shadow);
                }
            }

            if (Logo != null)
            {
                Require(
                    !string.IsNullOrWhiteSpace(Logo.Texture),
                    "Missing logo texture.");
                Inside(Logo.X, Logo.Y, Logo.W, Logo.H);
            }

            if (LanguageList != null)
            {
                MockupLanguageList rows = LanguageList;
                // Rows are laid out from the "language" piece's rect, so that piece and its button
                // must exist.
                MockupPiece p = Piece("language");
                Require(
                    p != null && Button("language") != null &&
                    !string.IsNullOrWhiteSpace(rows.Item) &&
                    Finite(rows.Gap) && rows.Gap >= 0f, "Invalid language dropdown.");
                // This checks FarmText.Languages.Length - 1 rows.
                for (int i = 0; i < FarmText.Languages.Length - 1; i++)
                {
                    Rect r = rows.Row(p.Rect, i);
                    Inside(r.x, r.y, r.width, r.height);
                }
            }

            if (NameField != null)
            {
                Inside(NameField);
            }

            var swatches = new HashSet<string>(StringComparer.Ordinal);
            foreach (MockupSwatch s in Swatches)
            {
                // Swatch indexes run 0..7 for fur and 0..3 for eyes. The uniqueness key joins
                // group and index, for example "fur3".
                Require(
                    s != null && (s.Group == "fur" || s.Group == "eyes") &&
                    s.Index >= 0 && s.Index < (s.Group == "fur" ? 8 : 4),
                    "Invalid swatch.");
                Id(swatches, s.Group + s.Index);
                Inside(s.Cx - s.R, s.Cy - s.R, s.R * 2f, s.R * 2f);
                // The selection ring is drawn at each swatch's centre plus the ring offset, so it
                // must fit at every swatch.
                if (Ring != null)
                {
                    Inside(
                        s.Cx + Ring.OffsetX, s.Cy + Ring.OffsetY,
                        Ring.W, Ring.H);
                }
            }

            if (Ring != null)
            {
                Require(
                    !string.IsNullOrWhiteSpace(Ring.Texture) &&
                    Finite(Ring.OffsetX) && Finite(Ring.OffsetY) &&
                    Finite(Ring.W) && Finite(Ring.H) &&
                    Ring.W > 0f && Ring.H > 0f &&
                    Ring.W <= Width && Ring.H <= Height, "Invalid ring.");
            }

            // Requiring FeetY >= Height keeps the sprite's top, FeetY - Height, at or below zero.
            if (Cat != null)
            {
                Require(
                    Finite(Cat.FeetX) && Finite(Cat.FeetY) &&
                    Finite(Cat.Height) && Cat.FeetX >= 0f &&
                    Cat.FeetX <= Width && Cat.FeetY <= Height &&
                    Cat.Height > 0f && Cat.FeetY >= Cat.Height,
                    "Invalid mockup cat placement.");
            }

            Require(Tabs != null, "Null tabs.");
            ValidatePanels();
            ValidateHud();
            ValidateTutorial();
            // These generic tab checks apply only to layouts that are neither album nor HUD; those
            // two validate Tabs their own way.
            if (Tabs.Length != 0 && Slots == null && Tools == null)
            {
                var tabIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (MockupTab tab in Tabs)
                {
                    Require(tab != null, "Null tab.");
                    Id(tabIds, tab.Id);
                    Inside(tab.Cx - tab.R, tab.Cy - tab.R,
                        tab.R * 2f, tab.R * 2f);
                }

                Require(
                    TabSelected != null &&
                    !string.IsNullOrWhiteSpace(TabSelected.Texture) &&
                    Finite(TabSelected.OffsetX) &&
                    Finite(TabSelected.OffsetY),
                    "Invalid tab selection.");
                Require(
                    Finite(TabLabelLeft) && TabLabelLeft >= 0f &&
                    TabLabelLeft < Width, "Invalid tab label edge.");
                Inside(Content);
                Require(
                    Rows != null && Rows.Toggle != null &&
                    Parts != null, "Missing pause rows/parts.");
                Require(
                    Finite(Rows.Pitch) && Rows.Pitch > 0f &&
                    Finite(Rows.TrackOffset) && Rows.TrackOffset >= 0f,
                    "Invalid row spacing.");
                Size(Parts.Track);
                Size(Parts.Knob);
                Size(Parts.Toggle);
                // Only the first row's track and toggle are checked. The track is centred
                // vertically at the label centre plus TrackOffset.
                Inside(Rows.TrackX, Rows.FirstLabelCy + Rows.TrackOffset - Parts.Track[1] / 2f,
                    Parts.Track[0], Parts.Track[1]);
                Inside(Rows.Toggle.X, Rows.FirstLabelCy - Rows.Toggle.H / 2f,
                    Rows.Toggle.W, Rows.Toggle.H);
                Require(
                    Finite(Rows.LabelLeft) && Rows.LabelLeft >= 0f &&
                    Rows.LabelLeft < Width && Finite(Rows.Toggle.LabelLeft) &&
                    Rows.Toggle.LabelLeft >= 0f &&
                    Rows.Toggle.LabelLeft < Width,
                    "Invalid row label edge.");
            }
        }

        /// <summary>
        /// The size is [width, height], each positive and no larger than the screen.
        /// </summary>
        void Size(float[] size)
        {
            Require(
                size != null && size.Length == 2 &&
                Finite(size[0]) && Finite(size[1]) && size[0] > 0f &&
                size[0] <= Width && size[1] > 0f && size[1] <= Height,
                "Invalid pause part size.");
        }

        /// <summary>
        /// Accepts exactly "#RRGGBB", and alpha is always 1. TryParse with HexNumber rejects signs
        /// and spaces, so the Convert call that follows cannot fail. For example, "#FF8000" gives
        /// (1, 128/255, 0, 1).
        /// </summary>
        public static Color ParseColor(string value)
        {
            uint parsed;
            Require(
                value != null && value.Length == 7 && value[0] == '#' &&
                uint.TryParse(
                    value.Substring(1), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out parsed),
                "Invalid mockup colour.");
            uint rgb = Convert.ToUInt32(value.Substring(1), 16);
            return new Color(
                (rgb >> 16) / 255f, ((rgb >> 8) & 255u) / 255f,
                (rgb & 255u) / 255f, 1f);
        }

        /// <summary>
        /// Array.Find returns null when nothing matches. Null elements would throw here, which is
        /// why Validate rejects them before these lookups run.
        /// </summary>
        public MockupPiece Piece(string id)
        {
            return Array.Find(Pieces, p => p.Id == id);
        }

        public MockupButton Button(string id)
        {
            return Array.Find(Buttons, p => p.Id == id);
        }

        public MockupText Text(string id)
        {
            return Array.Find(Texts, p => p.Id == id);
        }

        void ValidatePanels()
        {
            // With Tools null, Portrait belongs to the cat panel; the HUD portrait is checked in
            // ValidateHud.
            if (Portrait != null && Tools == null)
            {
                Inside(Portrait.Cx - Portrait.R, Portrait.Cy - Portrait.R,
                    Portrait.R * 2f, Portrait.R * 2f);
                Inside(JobIcon);
                Inside(ActivityIcon);
                Require(
                    TraitIcons?.Length == 3 &&
                    Bars?.Tops?.Length == 3 &&
                    Bars.Textures?.Length == 3, "Invalid cat bars/traits.");
                foreach (float[] icon in TraitIcons)
                {
                    Inside(icon);
                }

                foreach (float top in Bars.Tops)
                {
                    Inside(Bars.Left, top, Bars.Width, Bars.Height);
                }

                // X24 must exceed X0 so the chart span has positive width. Each bar is centred on
                // its row.
                Require(
                    Chart != null && Chart.Rows?.Length == 2 &&
                    Chart.Textures?.Length == 2 && Chart.X24 > Chart.X0 &&
                    Bars.Cap > 0f && Chart.Cap > 0f, "Invalid cat chart.");
                foreach (float row in Chart.Rows)
                {
                    Inside(
                        Chart.X0, row - Chart.BarHeight / 2f,
                        Chart.X24 - Chart.X0, Chart.BarHeight);
                }

                ParseColor(Chart.HourColor);
            }

            if (Strip != null)
            {
                Require(
                    Strip.X24 > Strip.X0 && Strip.Band != null &&
                    Strip.Band.Cap > 0f && Strip.Bubble != null &&
                    Strip.Peg?.Length == 2 &&
                    Presets?.Cells?.Length == 5 && Groups?.Length == 3 &&
                    Head != null && Intensity?.Length == 3 &&
                    IntensityRing != null && IntensityHit > 0f,
                    "Invalid schedule anchors.");
                Inside(
                    Strip.X0, Strip.Cy - Strip.Band.Height / 2f,
                    Strip.X24 - Strip.X0, Strip.Band.Height);
                foreach (float[] cell in Presets.Cells)
                {
                    Inside(cell);
                }

                foreach (MockupGroup group in Groups)
                {
                    // Each group needs at least one head. Each head is an [x, y] centre with a
                    // square of Head.Size around it.
                    Require(group.Heads?.Length > 0, "Missing group heads.");
                    foreach (float[] head in group.Heads)
                    {
                        Inside(
                            head[0] - Head.Size / 2f, head[1] - Head.Size / 2f,
                            Head.Size, Head.Size);
                    }
                }
            }

            if (Cells != null)
            {
                // A merchant layout has exactly 6 cells.
                Require(
                    Cells.Length == 6 && Cell != null &&
                    Basket != null && Basket.Max > 0 &&
                    MerchantTabs != null,
                    "Invalid merchant cells.");
                foreach (float[] value in Cells)
                {
                    Inside(value);
                }

                Inside(MerchantTabs.Buy);
                Inside(MerchantTabs.Sell);
                Inside(Basket.First);
            }

            if (StorageCells != null)
            {
                Require(
                    StorageCells.Length == 12 &&
                    StorageCell?.Goods?.Length == 4 &&
                    StorageCell.Badge?.Length == 4 &&
                    StorageTabs?.Card != null && StorageTabs.Pill != null &&
                    StorageTabs.Green != null && StorageTabs.Cream != null,
                    "Invalid storage cells.");
                foreach (float[] value in StorageCells)
                {
                    Inside(value);
                }
            }

            if (Slots != null)
            {
                // The slot count must match PerPage (12), and the album needs exactly 6 tabs.
                Require(
                    Slots.Length == 12 && PerPage == 12 &&
                    Tabs.Length == 6 && TabSelected != null &&
                    Colors != null && PageNumbers?.Length == 2,
                    "Invalid album anchors.");
                foreach (MockupAlbumSlot slot in Slots)
                {
                    Inside(
                        slot.Cx - slot.R, slot.Cy - slot.R, slot.R * 2f,
                        slot.R * 2f);
                }

                foreach (MockupTab tab in Tabs)
                {
                    Inside(tab.Icon);
                    Inside(tab.Hit);
                }

                ParseColor(Colors.Earned);
                ParseColor(Colors.Missing);
                ParseColor(Colors.Hidden);
            }
        }

        void ValidateTutorial()
        {
            if (StepPortrait != null)
            {
                Inside(
                    StepPortrait.Cx - StepPortrait.R,
                    StepPortrait.Cy - StepPortrait.R,
                    StepPortrait.R * 2f, StepPortrait.R * 2f);
                Require(
                    Divider != null && Checklist != null,
                    "Missing step divider/checklist.");
                // Divider.Color is checked for blank before ParseColor so that an empty value gets
                // the more specific message.
                Require(
                    !string.IsNullOrWhiteSpace(Divider.Color) &&
                    Divider.Width > 0f, "Invalid step divider.");
                ParseColor(Divider.Color);
                // The checklist needs exactly 5 rows. Its texture names are piece ids and must
                // resolve through Piece.
                Require(
                    Checklist.RowY?.Length == 5 && Checklist.BulletR > 0f &&
                    Checklist.Pitch > 0f &&
                    Piece(Checklist.EmptyTexture) != null &&
                    Piece(Checklist.DoneTexture) != null &&
                    Piece(Checklist.CurrentTexture) != null &&
                    Piece("highlight_pill") != null &&
                    Piece("pointer") != null &&
                    Piece("panel") != null &&
                    Piece("panel_info") != null,
                    "Invalid step checklist.");
                foreach (float y in Checklist.RowY)
                {
                    Inside(
                        Checklist.BulletCx - Checklist.BulletR,
                        y - Checklist.BulletR, Checklist.BulletR * 2f,
                        Checklist.BulletR * 2f);
                }
            }

            if (TipDiscs != null)
            {
                Require(
                    TipDiscs.Length == 3 && TipIconSize > 0f &&
                    Checkbox != null && Piece("checkbox_empty") != null &&
                    Piece("checkbox_checked") != null &&
                    Piece("panel") != null && Piece("button") != null,
                    "Invalid mini-tutorial anchors.");
                foreach (MockupTipDisc disc in TipDiscs)
                {
                    Require(
                        !string.IsNullOrWhiteSpace(disc.Id) &&
                        Piece(disc.Id) != null, "Missing tip disc piece.");
                    Inside(
                        disc.Cx - disc.R, disc.Cy - disc.R, disc.R * 2f,
                        disc.R * 2f);
                }

                Inside(Checkbox.X, Checkbox.Y, Checkbox.W, Checkbox.H);
            }

            if (ZoneTag != null)
            {
                Require(
                    CornerPin != null && CancelBadge != null &&
                    Tooltip != null && Dash?.Cream != null &&
                    Dash.Green != null && Piece(ZoneTag.Texture) != null &&
                    Piece(CornerPin.Texture) != null &&
                    Piece(CancelBadge.Texture) != null &&
                    Piece(Tooltip.Texture) != null,
                    "Invalid zone pieces.");
                // The two caps together must leave a positive middle width. For example, W 40 with
                // caps of 12 and 12 leaves 16.
                Require(
                    ZoneTag.W > 0f && ZoneTag.H > 0f &&
                    ZoneTag.CapLeft >= 0f && ZoneTag.CapRight >= 0f &&
                    ZoneTag.CapLeft + ZoneTag.CapRight < ZoneTag.W,
                    "Invalid zone tag.");
                // AnchorY is measured within the pin, from 0 to H.
                Require(
                    CornerPin.W > 0f && CornerPin.H > 0f &&
                    CornerPin.AnchorY >= 0f && CornerPin.AnchorY <= CornerPin.H,
                    "Invalid corner pin.");
                foreach (MockupDash dash in new[] { Dash.Cream, Dash.Green })
                {
                    ParseColor(dash.Color);
                    // Gap may be zero, giving a solid line; length and thickness must be positive.
                    Require(
                        dash.Len > 0f && dash.Gap >= 0f &&
                        dash.Thickness > 0f, "Invalid dash metrics.");
                }
            }
        }

        /// <summary>
        /// These default to empty arrays so a key missing from the JSON leaves a usable empty
        /// collection. An explicit null replaces it and is rejected by Validate.
        /// </summary>
        public MockupPiece[] Pieces = Array.Empty<MockupPiece>();
        public MockupButton[] Buttons = Array.Empty<MockupButton>();
        public MockupText[] Texts = Array.Empty<MockupText>();
        public MockupSwatch[] Swatches = Array.Empty<MockupSwatch>();
        public MockupTab[] Tabs = Array.Empty<MockupTab>();
    }
}
