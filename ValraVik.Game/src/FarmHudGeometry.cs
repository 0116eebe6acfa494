using System;
using Newtonsoft.Json;

namespace ValraVik.Game
{
    /// Where the farm desktop draws its boxes and chrome in design space. Elements the
    /// layout crops cannot cover stay anchored by formula here. Kept free of Unity I/O
    /// so it stays unit-testable.
    public static class FarmHudGeometry
    {
        public const float PlatePin = 404f;

        /// <summary>
        /// Gap kept between a message slot and the build palette's right edge, and between the
        /// stepper panel and the free area's floor.
        /// </summary>
        public const float StepBubbleMargin = 24f;

        /// <summary>
        /// Every id here and in Parts must exist before CanUsePack returns true.
        /// </summary>
        public readonly static string[] Pieces =
        {
            "avatar", "tabs", "mode_popover", "ribbon", "plot_popup", "hint", "toolbar", "seed_card",
        };

        private readonly static string[] Parts =
        {
            "desktop_tag", "tool_ring", "energy_fill", "count_chip", "mode_selected", "slot_selected",
            "tab_settings", "tab_economy", "tab_mode", "tool0", "tool1", "tool2", "tool3", "tool4", "tool5", "key_q", "key_e",
            "sow", "land_tool", "toolbar_plank", "toolbar_header", "toolbar_tag",
        };

        public readonly static string[] Texts =
        {
            "name", "order", "res0", "res1", "res2", "res3", "mode",
            "plot_title", "count", "sow", "hint", "seed_name", "seed_count", "key",
        };

        /// False until every piece and part is present, so the old desktop remains the
        /// fallback while an asset pack is incomplete.
        public static bool CanUsePack(MockupLayout layout, Func<string, bool> exists)
        {
            // A missing layout, a layout without tools (which Ring reads) or no lookup counts as
            // an unusable pack.
            if (layout?.Tools == null || exists == null)
            {
                return false;
            }

            foreach (string piece in Pieces)
            {
                if (!exists(piece))
                {
                    return false;
                }
            }
            foreach (string part in Parts)
            {
                if (!exists(part))
                {
                    return false;
                }
            }

            return true;
        }

        /// The square rect around a disc.
        public static UnityEngine.Rect Circle(float x, float y, float r)
        {
            return new UnityEngine.Rect(x - r, y - r, 2 * r, 2 * r);
        }

        /// Shared UI scale of the fallback desktop.
        public static float FallbackScale(float width, float height, float uiScale)
        {
            // Takes the smaller of the height and width ratios times uiScale, capped by width/1160
            // and floored at 0.1 so tiny windows keep a positive scale. Example: 1920x1080 at
            // uiScale 1 gives min(1.2, 1.6) = 1.2, under the 1.655 cap.
            return Math.Max(0.1f, Math.Min(Math.Min(height / 900f, width / 1200f) * uiScale, width / 1160f));
        }

        // ------------------------------------------------------------------
        // The fallback desktop while a pack is incomplete.
        // ------------------------------------------------------------------
        public static UnityEngine.Rect FallbackAvatar => new UnityEngine.Rect(12, 12, 310, 222);

        public static UnityEngine.Rect FallbackHeader(float width)
        {
            return new UnityEngine.Rect(width - 590, 12, 578, 124);
        }

        public static UnityEngine.Rect FallbackToolbar(float width, float height)
        {
            // Centred as if 880 wide, which is the 640 toolbar plus the 8 gap and 232 seed box, so
            // both together sit centred.
            return new UnityEngine.Rect((width - 880) / 2f, height - 102, 640, 90);
        }

        public static UnityEngine.Rect FallbackSeeds(UnityEngine.Rect toolbar)
        {
            return new UnityEngine.Rect(toolbar.xMax + 8, toolbar.y, 232, toolbar.height);
        }

        public static UnityEngine.Rect FallbackTab(int index)
        {
            // Tabs start 20 below the fallback avatar's bottom (12 + 222 = 234) and are 64 apart,
            // leaving a 2 px gap between 62-tall tabs.
            return new UnityEngine.Rect(12, 254 + index * 64, 64, 62);
        }

        public static UnityEngine.Rect Settings(float height, bool painted)
        {
            return new UnityEngine.Rect(12, height - (painted ? 104 : 74), painted ? 92 : 64, painted ? 92 : 62);
        }

        /// A tab's circle from the layout; indices past the stack reuse the third tab,
        /// shifted down by one slot.
        public static UnityEngine.Rect Tab(MockupLayout l, int index)
        {
            // Needs at least three tabs in the layout. Every index from 3 up gets the same rect,
            // one tab pitch below the third. Example: Cy 100, 200, 300 puts index 3 at 400.
            return index >= 3
                ? Circle(l.Tabs[2].Cx, l.Tabs[2].Cy + l.Tabs[1].Cy - l.Tabs[0].Cy, l.Tabs[2].R)
                : Circle(l.Tabs[index].Cx, l.Tabs[index].Cy, l.Tabs[index].R);
        }

        /// How far the third tab moves to take the second tab's slot.
        public static UnityEngine.Vector2 ModeShift(MockupLayout l)
        {
            // Negative when the third tab sits below the second, so the shift moves it up.
            return new UnityEngine.Vector2(0, l.Tabs[1].Cy - l.Tabs[2].Cy);
        }

        /// The clock's note board, centred below the clock and kept inside the screen.
        public static UnityEngine.Rect ClockNote(float width, float screenWidth = 0f)
        {
            var rect = FarmHud.ClockRect(width);
            const float MAX_HALF = 112f;
            // The half width is the room from the clock's centre to 4 px short of the right edge,
            // clamped to 60..112. A screenWidth of 0 falls back to width. Example: centre 1850 on
            // 1920 gives 66. The 60 floor can overhang when there is less room.
            var half = Math.Max(60f, Math.Min(MAX_HALF, (screenWidth > 0f ? screenWidth : width) - 4f - rect.center.x));
            // 20 px below the clock, 42 tall.
            return new UnityEngine.Rect(rect.center.x - half, rect.yMax + 20f, half * 2f, 42f);
        }

        /// The clock and its note board together.
        public static UnityEngine.Rect ClockArea(float width, float screenWidth = 0f)
        {
            var note = ClockNote(width, screenWidth);
            var capsule = FarmHud.ClockRect(width);
            // Spans the note's horizontal extent, not the clock's, from the clock's top to the
            // note's bottom.
            return new UnityEngine.Rect(note.x, capsule.y, note.width, note.yMax - capsule.y);
        }

        /// Where the build palette's right edge sits in logical px.
        public static float BuildPaletteRight(float screenWidth, float fallbackScale, float canvasScale, float offsetX)
        {
            // The palette ends 380 fallback-scaled px right of the screen centre. This converts
            // screen px to logical px. Example: 1920 wide, fallbackScale 1.2, offset 0,
            // canvasScale 1 gives 960 + 456 = 1416.
            return (screenWidth * 0.5f + 380f * fallbackScale - offsetX) / canvasScale;
        }

        /// A message slot below the clock note, right-aligned and kept clear of the build palette.
        public static UnityEngine.Rect MessageRect(float width, UnityEngine.Rect note, int index, float paletteRight = 0f)
        {
            const float MAX_WIDTH = 350f;
            // At most 350 wide, narrower when the palette comes close. Example: width 1920,
            // paletteRight 1600 gives 1920 - 1600 - 24 = 296.
            var keep = Math.Min(MAX_WIDTH, width - paletteRight - StepBubbleMargin);
            // 12 from the right edge, starting 8 below the note. Slots are 47 apart and 44 tall,
            // leaving a 3 px gap.
            return new UnityEngine.Rect(width - 12 - keep, note.yMax + 8 + index * 47, keep, 44);
        }

        /// A message's rect at its fitted width, kept on the slot's right edge.
        public static UnityEngine.Rect FitMessage(UnityEngine.Rect slot, float textWidth)
        {
            // Text plus 44 padding, capped at the slot width. The 110 minimum is applied last, so
            // it wins even over a narrower slot. Example: text 200 gives 244.
            var keep = Math.Max(110f, Math.Min(slot.width, textWidth + 44f));
            return new UnityEngine.Rect(slot.xMax - keep, slot.y, keep, slot.height);
        }

        /// A message's opacity at `age`: fully opaque for `seconds`, then a linear `fade` to zero.
        public static float MessageAlpha(float age, float seconds, float fade)
        {
            // The 0.01 floor stops a zero fade dividing by zero, making it drop almost at once.
            // Example: seconds 3, fade 1, age 3.5 gives 0.5.
            return age <= seconds ? 1f : Math.Max(0f, 1f - (age - seconds) / Math.Max(0.01f, fade));
        }

        /// The plate's body inside the avatar box.
        public static UnityEngine.Rect AvatarPaper(UnityEngine.Rect avatar, bool painted)
        {
            // Painted insets are 42 left, 30 right, 22 top and 20 bottom. Plain insets are 10 each
            // side, 24 top and 18 bottom.
            return painted
                ? new UnityEngine.Rect(avatar.x + 42, avatar.y + 22, avatar.width - 72, avatar.height - 42)
                : new UnityEngine.Rect(avatar.x + 10, avatar.y + 24, avatar.width - 20, avatar.height - 42);
        }

        /// The two coin buttons on the plate, centred on the name's row.
        public static (UnityEngine.Rect candy, UnityEngine.Rect gacha) PlateCoins(float nameCy)
        {
            // Both x positions are fixed design px. Only y follows the name row, centring the 30-
            // and 32-tall buttons on nameCy.
            return (new UnityEngine.Rect(302, nameCy - 15, 30, 30), new UnityEngine.Rect(336, nameCy - 16, 66, 32));
        }

        /// The beds chip on the plate.
        public static UnityEngine.Rect BedsChip(UnityEngine.Rect avatar, bool painted)
        {
            return painted
                ? new UnityEngine.Rect(avatar.x + 54, avatar.y + 162, 104, 32)
                : new UnityEngine.Rect(avatar.x + 12, avatar.y + 116, 80, 30);
        }

        /// A rect inset symmetrically.
        public static UnityEngine.Rect Inset(UnityEngine.Rect r, float x, float y)
        {
            return new UnityEngine.Rect(r.x + x, r.y + y, r.width - 2 * x, r.height - 2 * y);
        }

        /// A card's badge from the layout array [x, y, w, h], kept inside the card.
        public static UnityEngine.Rect Badge(UnityEngine.Rect card, float[] badge)
        {
            // Needs at least four badge values. The width is capped at 16 less than the card's,
            // and x is pulled left so the right edge stays 8 inside. y is not clamped. Example:
            // card x 0, width 100 and badge [70, 5, 60, 20] give x = min(70, 32) = 32.
            var keep = Math.Min(badge[2], card.width - 16);
            return new UnityEngine.Rect(
                Math.Min(card.x + badge[0], card.xMax - keep - 8),
                card.y + badge[1], keep, badge[3]);
        }

        /// Text inside a badge.
        public static UnityEngine.Rect BadgeText(UnityEngine.Rect badge)
        {
            return Inset(badge, 10, 9);
        }

        /// A `width` x `height` picture fitted into `r`, centred and resting on its bottom.
        public static UnityEngine.Rect FitBottom(UnityEngine.Rect r, float width, float height)
        {
            // The 1 floors stop a zero-sized picture dividing by zero. Scale may exceed 1, so
            // small pictures grow. Example: 200x50 into 100x50 gives scale 0.5 and a 100x25 rect
            // on the bottom.
            var scale = Math.Min(r.width / Math.Max(1f, width), r.height / Math.Max(1f, height));
            return new UnityEngine.Rect(r.center.x - width * scale * 0.5f, r.yMax - height * scale, width * scale, height * scale);
        }

        /// The largest text size, down to 1, whose measured size fits `space`.
        public static int FitTextSize(int size, UnityEngine.Vector2 space, Func<int, UnityEngine.Vector2> measure)
        {
            // Steps down one size per measure call. A size of 1 or below is returned unmeasured,
            // so the result may still overflow.
            while (size > 1)
            {
                var measured = measure(size);
                if (measured.x <= space.x && measured.y <= space.y)
                {
                    break;
                }
                size--;
            }
            return size;
        }

        /// The count label beside a basket packet.
        public static UnityEngine.Rect BasketCount(UnityEngine.Rect packet, float dx, float pitch)
        {
            // 52 tall, centred on the packet, ending 4 before the next packet's pitch.
            return new UnityEngine.Rect(packet.x + dx, packet.center.y - 26f, pitch - dx - 4f, 52f);
        }

        /// The mode tab's texture for a mode.
        public static string ModeTexture(int mode)
        {
            // Only modes 0 and 2 have their own texture; any other value shares the default.
            switch (mode)
            {
                case 2:
                    return "tab_mode_push";
                case 0:
                    return "tab_mode_normal";
                default:
                    return "tab_mode";
            }
        }

        /// A tool's ring circle.
        public static UnityEngine.Rect Ring(MockupLayout l, int tool)
        {
            // Every ring shares the layout's single ToolRing radius; only the centre is per tool.
            return Circle(l.Tools[tool].Cx, l.Tools[tool].Cy, l.ToolRing.R);
        }

        static float Clamp(float v, float lo, float hi)
        {
            // When hi is below lo, lo wins, so an element wider than the area is pinned to 0.
            return Math.Max(lo, Math.Min(v, Math.Max(lo, hi)));
        }

        /// The hint note with its tail over the tool at `toolX`, kept on the canvas. A positive
        /// `width` replaces the note's own width.
        public static UnityEngine.Rect Hint(MockupLayout l, float toolX, float width = 0f)
        {
            // Moves the note so the tail's design x, HintTail[0], lands on toolX.
            var r = l.Piece("hint").Rect;
            if (width > 0f)
            {
                // Set before the clamp so the clamp uses the replaced width.
                r.width = width;
            }
            r.x = Clamp(r.x + toolX - l.HintTail[0], 0, l.Width - r.width);
            return r;
        }

        /// The plot popup with its anchor at `anchor`, kept on the canvas.
        public static UnityEngine.Rect Popup(MockupLayout l, UnityEngine.Vector2 anchor)
        {
            var r = l.Piece("plot_popup").Rect;
            return new UnityEngine.Rect(
                Clamp(r.x + anchor.x - l.Plot.Anchor[0], 0, l.Width - r.width),
                Clamp(r.y + anchor.y - l.Plot.Anchor[1], 0, l.Height - r.height),
                r.width, r.height);
        }

        /// A screen point back in design space.
        public static UnityEngine.Vector2 DesignPoint(UnityEngine.Vector2 screen, float width, float height)
        {
            // Always uses the 1920x1080 design size, not the layout's own. Screen y counts up from
            // the bottom while design y counts down from the top, hence height - screen.y.
            var scale = MockupCanvas.ScaleFor(width, height, 1920, 1080);
            var offset = MockupCanvas.OffsetFor(width, height, 1920, 1080);
            return new UnityEngine.Vector2((screen.x - offset.x) / scale, (height - screen.y - offset.y) / scale);
        }

        /// The area right of the tabs, below the avatar and above the toolbar and seed card.
        /// `occluder` lowers the floor further when it sits higher.
        public static UnityEngine.Rect FreeArea(MockupLayout l, UnityEngine.Rect? occluder = null)
        {
            // The tabs piece's width serves as the left edge.
            var left = l.Piece("tabs").Rect.width;
            var top = l.Piece("avatar").Rect.yMax;
            var bottom = Math.Min(l.Piece("toolbar").Rect.y, l.Piece("seed_card").Rect.y);
            if (occluder.HasValue)
            {
                bottom = Math.Min(bottom, occluder.Value.y);
            }
            return new UnityEngine.Rect(left, top, l.Width - left, bottom - top);
        }

        /// The stepper panel's offset that keeps it above the free area's bottom.
        public static UnityEngine.Vector2 StepOffset(MockupLayout stepLayout, MockupLayout hudLayout)
        {
            // Without a panel or a HUD layout with tools, the panel stays where it is.
            var panel = stepLayout?.Piece("panel");
            if (panel == null || hudLayout?.Tools == null)
            {
                return UnityEngine.Vector2.zero;
            }

            var free = FreeArea(hudLayout);
            // Capped at 0, so the panel only ever moves up. Example: free yMax 900, panel yMax 920
            // gives 876 - 920 = -44.
            var delta = Math.Min(0f, free.yMax - StepBubbleMargin - panel.Rect.yMax);
            return new UnityEngine.Vector2(0f, delta);
        }

        /// The stepper panel's rect after its offset.
        public static UnityEngine.Rect StepBubbleRect(MockupLayout stepLayout, MockupLayout hudLayout)
        {
            var panel = stepLayout?.Piece("panel");
            return panel == null ? UnityEngine.Rect.zero : Move(panel.Rect, StepOffset(stepLayout, hudLayout));
        }

        /// The free area's centre in screen fractions.
        public static UnityEngine.Vector2 FreeAreaScreenFraction(MockupLayout l, float screenWidth, float screenHeight, UnityEngine.Rect? occluder = null)
        {
            var c = FreeArea(l, occluder).center;
            var scale = MockupCanvas.ScaleFor(screenWidth, screenHeight, l.Width, l.Height);
            var offset = MockupCanvas.OffsetFor(screenWidth, screenHeight, l.Width, l.Height);
            // Fractions count from the top-left like design space, with no y flip.
            return new UnityEngine.Vector2((offset.x + c.x * scale) / screenWidth, (offset.y + c.y * scale) / screenHeight);
        }

        /// A rect shifted by `delta`.
        public static UnityEngine.Rect Move(UnityEngine.Rect r, UnityEngine.Vector2 delta)
        {
            return new UnityEngine.Rect(r.x + delta.x, r.y + delta.y, r.width, r.height);
        }

        /// A hover note beside the pointer, flipped and clamped onto the window and shrunk to it
        /// when needed.
        public static UnityEngine.Rect HoverNote(UnityEngine.Vector2 cursor, UnityEngine.Vector2 window, UnityEngine.Vector2 size)
        {
            // A note larger than the window shrinks to it.
            var w = Math.Min(size.x, window.x);
            var h = Math.Min(size.y, window.y);
            // Starts 16 right of and 20 below the pointer, flips to the other side on overflow,
            // then clamps.
            var x = cursor.x + 16f;
            var y = cursor.y + 20f;
            if (x + w > window.x)
            {
                x = cursor.x - w - 16f;
            }
            if (y + h > window.y)
            {
                y = cursor.y - h - 20f;
            }
            return new UnityEngine.Rect(Clamp(x, 0, window.x - w), Clamp(y, 0, window.y - h), w, h);
        }

        /// A note standing centred above `bottomCentre`, clamped onto the window.
        public static UnityEngine.Rect PinnedNote(UnityEngine.Vector2 bottomCentre, UnityEngine.Vector2 window, UnityEngine.Vector2 size)
        {
            var w = Math.Min(size.x, window.x);
            var h = Math.Min(size.y, window.y);
            return new UnityEngine.Rect(
                Clamp(bottomCentre.x - w * 0.5f, 0, window.x - w),
                Clamp(bottomCentre.y - h, 0, window.y - h),
                w, h);
        }

        /// An open popover dismisses on a press outside its panel.
        public static bool DismissOutside(bool open, bool inside)
        {
            return open && !inside;
        }

        /// The build palette dismisses on a press outside it only before a building is picked.
        public static bool DismissBuildPalette(bool buildingPicked, bool inside)
        {
            // Once a building is picked, a press outside never dismisses.
            return DismissOutside(!buildingPicked, inside);
        }

        /// A seed stock number; negative counts are unlimited.
        public static string SeedStock(int count)
        {
            // Invariant culture keeps digits from changing with the player's locale.
            return "×" + (count < 0 ? "∞" : count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// Six desktop text boxes [x, y, w, h] from JSON, each inside the 1920x1080 canvas.
        public static float[][] DesktopBoxes(string json)
        {
            // Malformed JSON throws from Newtonsoft. The literal null yields null and is rejected
            // here, along with any count other than exactly six.
            var boxes = JsonConvert.DeserializeObject<float[][]>(json);
            if (boxes == null || boxes.Length != 6)
            {
                throw new FormatException("Invalid desktop text boxes.");
            }
            foreach (var box in boxes)
            {
                if (box == null || box.Length != 4 || !ValidBox(box))
                {
                    throw new FormatException("Invalid desktop text box.");
                }
            }
            return boxes;
        }

        static bool ValidBox(float[] box)
        {
            foreach (var value in box)
            {
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    return false;
                }
            }
            // Zero-size boxes are rejected. A box may touch the canvas's right and bottom edges.
            return box[0] >= 0f && box[1] >= 0f && box[2] > 0f && box[3] > 0f
                && box[0] + box[2] <= 1920f && box[1] + box[3] <= 1080f;
        }
    }
}
