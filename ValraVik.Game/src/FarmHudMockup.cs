using Newtonsoft.Json;

namespace ValraVik.Game
{
    /// Data contract for the farm HUD layout: rectangles and colours read from the layout
    /// JSON, in design pixels.
    public class MockupRect
    {
        /// <summary>
        /// Public fields are filled by Newtonsoft by name. Fields missing from the JSON keep their
        /// defaults.
        /// </summary>
        public float X, Y, W, H;

        /// <summary>
        /// Derived, so it is kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public UnityEngine.Rect Rect => new UnityEngine.Rect(X, Y, W, H);
    }

    public sealed class MockupPiece : MockupRect
    {
        public string Id;
    }

    public sealed class MockupLogo : MockupRect
    {
        public string Texture;
    }

    public sealed class MockupButton
    {
        public string Id;

        public string Piece;

        public float[] Hit;

        [JsonIgnore]
        public UnityEngine.Rect Rect => MockupLayout.RectOf(Hit);
    }

    public sealed class MockupText
    {
        public string Id;

        public string Key;

        public string Color;

        public string Shadow;

        /// <summary>
        /// Used when the JSON omits the alignment.
        /// </summary>
        public string Align = "center";

        public float Cx, Cy;

        public float MaxWidth;

        /// <summary>
        /// Nullable so an absent value can be told apart from 0.
        /// </summary>
        public float? Left;

        public int Size;

        public int MinimumSize;
    }

    public sealed class MockupSwatch
    {
        public string Group;

        public int Index;

        public float Cx, Cy, R;

        public bool Contains(UnityEngine.Vector2 point)
        {
            // Boundary points count as inside. Comparing squared distance avoids a square root.
            return (point - new UnityEngine.Vector2(Cx, Cy)).sqrMagnitude <= R * R;
        }
    }

    public sealed class MockupRing
    {
        public string Texture;

        public float OffsetX, OffsetY;

        public float W, H;

        public float X, Y;

        public float AnchorCy;
    }

    public sealed class MockupCat
    {
        public float FeetX;

        public float FeetY;

        public float Height;
    }

    public sealed class MockupTab
    {
        public string Id;

        public float Cx, Cy, R;

        public float[] Icon;

        public float[] Hit;

        public float LabelCx, LabelCy;

        public bool Contains(UnityEngine.Vector2 point)
        {
            // Same inclusive disc test as MockupSwatch.
            return (point - new UnityEngine.Vector2(Cx, Cy)).sqrMagnitude <= R * R;
        }
    }

    public sealed class MockupCircle
    {
        public float Cx, Cy, R;
    }

    public sealed class MockupBars
    {
        public float Left;

        public float Width;

        public float Height;

        public float Cap;

        public float[] Tops;

        public string[] Textures;
    }

    public sealed class MockupMark
    {
        public string Texture;

        public float Cx, Cy, Size;

        public float Dx, Dy;

        public float TextDx, TextDy;

        public float Angle;
    }

    public sealed class MockupChart
    {
        public float X0, X24;

        public float BarHeight, Cap;

        public float HourCy;

        public int HourSize;

        public string HourColor;

        public float[] Rows;

        public int[] HourLabels;

        public string[] Textures;

        public MockupMark Clash;
    }

    public sealed class MockupBand
    {
        public string Texture;

        public float Height, Cap;
    }

    public sealed class MockupBubble
    {
        public string Texture;

        public float W, H, Dy, TextDy, Dx;

        public float Size;
    }

    public sealed class MockupStrip
    {
        public float X0, X24, Cy, HourCy;

        public int[] HourLabels;

        public float[] Peg;

        public MockupBand Band;

        public MockupBubble Bubble;
    }

    public sealed class MockupPresets
    {
        public float[][] Cells;

        public float NameDy, HoursDy;

        public MockupMark Selected;
    }

    public sealed class MockupGroup
    {
        public string Clock;

        public float Left, Cy;

        public float[][] Heads;
    }

    public sealed class MockupHead
    {
        public float Size;

        public MockupBubble Bubble;
    }

    public sealed class MockupIntensity
    {
        public string Mode;

        public float Cx, Cy, LabelCy;
    }

    public sealed class MockupMerchantTabs
    {
        public float[] Buy;

        public float[] Sell;

        public string Green, Cream;
    }

    public sealed class MockupStorageTabs
    {
        public string Green, Cream;

        public string Card, Pill;
    }

    public sealed class MockupCell
    {
        public float[] Packet;

        public float[] Badge;

        public float[] Coin;

        public float[] Goods;

        public float[] SellAll;

        public float NameCy, PriceLeft, PriceCy, OwnedCy;

        public float OwnedLeft;

        public MockupMark Selected;

        public MockupMark TagNew;
    }

    public sealed class MockupBasket
    {
        public float[] First;

        public float Pitch, CountDx;

        public int Max;
    }

    public sealed class MockupAlbumSlot
    {
        public float Cx, Cy, R;

        public float NameCy, DateCy;
    }

    public sealed class MockupAlbumColors
    {
        public string Earned, Missing, Hidden;
    }

    public sealed class MockupDivider
    {
        public float X, Y0, Y1, Width;

        public string Color;
    }

    public sealed class MockupChecklist
    {
        public float BulletCx, BulletR, RowLeft, Pitch;

        public float[] RowY;

        public string EmptyTexture, DoneTexture, CurrentTexture;
    }

    public sealed class MockupTipDisc
    {
        public string Id;

        public float Cx, Cy, R;
    }

    public sealed class MockupParts
    {
        public float[] Track;

        public float[] Knob;

        public float[] Toggle;
    }

    public sealed class MockupZoneTag
    {
        public string Texture;

        public float W, H;

        public float CapLeft, CapRight, TextLeft;
    }

    public sealed class MockupCornerPin
    {
        public string Texture;

        public float W, H, AnchorY;
    }

    public sealed class MockupCancelBadge
    {
        public string Texture;

        public float W, H;
    }

    public sealed class MockupTooltipArt
    {
        public string Texture;

        public float W, H, TailDy;
    }

    public sealed class MockupDash
    {
        public string Color;

        public float Len, Gap, Thickness;
    }

    public sealed class MockupDashSet
    {
        public MockupDash Cream, Green;
    }

    public sealed class MockupToggle
    {
        public float X, W, H, LabelLeft;
    }

    public sealed class MockupRows
    {
        public float LabelLeft, FirstLabelCy, Pitch, TrackX, TrackOffset;

        public MockupToggle Toggle;
    }

    public sealed class MockupLanguageList
    {
        public string Item;

        public float X;

        public float Width;

        public float Height;

        public float Gap;

        public bool Upwards;

        public UnityEngine.Rect Row(UnityEngine.Rect anchor, int index)
        {
            // X and width never follow the anchor. Upwards stacks rows above the anchor's top;
            // otherwise they start Gap below its bottom. Example: anchor y 500, yMax 540, Height
            // 30, Gap 4 give index 0 at 466 upwards, and 544 then 578 downwards.
            return new UnityEngine.Rect(
                X,
                Upwards ? anchor.y - (index + 1) * (Height + Gap) : anchor.yMax + Gap + index * (Height + Gap),
                Width,
                Height);
        }
    }
}
