using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    public readonly struct LandEdge
    {
        public readonly int CellIndex;
        public readonly LandSide Side;
        public LandEdge(int cellIndex, LandSide side) { CellIndex = cellIndex; Side = side; }
    }

    public sealed class LandParcel
    {
        [JsonProperty(Required = Required.Always)] public int X;
        [JsonProperty(Required = Required.Always)] public int Y;
        [JsonProperty(Required = Required.Always)] public int W;
        [JsonProperty(Required = Required.Always)] public int H;
        public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
        public bool Same(LandParcel other) => other != null && other.X == X && other.Y == Y && other.W == W && other.H == H;
    }

    public static class FarmLand
    {
        // Owned cells, and each side that faces unowned ground. Only the four direct neighbours
        // count, so cells touching at a corner are never joined.
        public static (List<int> cells, List<LandEdge> edges) Outline(FarmState state, FarmRules rules)
        {
            // Cells off the grid count as unowned, so the grid edge also produces edges.
            bool HasLand(int x, int y) => state.InBounds(x, y) && Owned(state, rules, y * state.Width + x);
            var cells = new List<int>();
            var edges = new List<LandEdge>();
            for (int i = 0; i < state.Cells.Count; i++)
            {
                int x = i % state.Width;
                int y = i / state.Width;
                if (!Owned(state, rules, i)) continue;
                cells.Add(i);
                for (int side = 0; side < 4; side++)
                {
                    // Side 0 looks at x - 1, 1 at x + 1, 2 at y - 1 and 3 at y + 1, cast to
                    // LandSide in that order.
                    int nextX = x + (side == 0 ? -1 : side == 1 ? 1 : 0);
                    int nextY = y + (side == 2 ? -1 : side == 3 ? 1 : 0);
                    if (!HasLand(nextX, nextY)) edges.Add(new LandEdge(i, (LandSide)side));
                }
            }
            return (cells, edges);
        }

        // Clear cells that are tilled or carry a crop are kept as owned.
        public static void PreserveWorked(FarmState state)
        {
            if (state.OwnedCells == null || state.Cells == null) return;
            for (int i = 0; i < state.Cells.Count; i++)
            {
                CellState c = state.Cells[i];
                if (c == null || c.Land != Land.Clear) continue;
                // Owned already covers clear ground. Recording these cells keeps them owned if
                // their land later changes.
                if (c.Soil == Soil.Tilled || c.Crop != null) state.OwnedCells.Add(i);
            }
        }

        public static bool Owned(FarmState state, FarmRules rules, int index)
        {
            if (index < 0 || index >= state.Cells.Count) return false;
            CellState cell = state.Cells[index];
            // Built, claimed and clear ground is owned, as is any cell under a building or marked owned.
            return cell.Land == Land.Built || cell.Land == Land.Claimed || cell.Land == Land.Clear ||
                cell.BuildingId.HasValue || state.OwnedCells.Contains(index);
        }

        public static bool InParcel(FarmState s, int x, int y) => s.Parcel != null && s.Parcel.Contains(x, y);
        // The first price grown once per purchase made so far.
        public static int Price(FarmState s, FarmRules r)
        {
            LandRules l = r.Land;
            // Rounded to the nearest multiple of PriceRound, never below it.
            double rounded = Math.Floor(l.FirstPrice * Math.Pow(l.PriceGrowth, Math.Max(0, s.ParcelPurchases)) / l.PriceRound + .5) * l.PriceRound;
            // Clamped before the cast so a huge grown price stays within int.
            return (int)Math.Min(int.MaxValue, Math.Max(l.PriceRound, rounded));
        }

        // The parcel grown by RingsPerPurchase on every side, kept inside the border; null when it
        // can grow no further.
        public static LandParcel Next(FarmState s, FarmRules r)
        {
            if (s.Parcel == null) return null;
            int border = r.World?.BorderCells ?? 0;
            int ring = r.Land.RingsPerPurchase;
            int oldX = s.Parcel.X, oldY = s.Parcel.Y;
            // Example: border 2, grid width 20, parcel X 3 W 5 and ring 2 give X 2 and a right
            // edge of 10, so W 8.
            int minX = Math.Max(border, oldX - ring), minY = Math.Max(border, oldY - ring);
            int maxX = Math.Min(r.Grid.Width - border, oldX + s.Parcel.W + ring);
            int maxY = Math.Min(r.Grid.Height - border, oldY + s.Parcel.H + ring);
            // Taking the min with the old corner means a parcel already past the border never
            // shrinks.
            var next = new LandParcel { X = Math.Min(minX, oldX), Y = Math.Min(minY, oldY) };
            next.W = Math.Max(maxX, oldX + s.Parcel.W) - next.X;
            next.H = Math.Max(maxY, oldY + s.Parcel.H) - next.Y;
            // Null once no side can move, for example when every side is at the border.
            return next.Same(s.Parcel) ? null : next;
        }

        public static bool CanBuy(FarmState s, FarmRules r) => Next(s, r) != null && s.Coins >= Price(s, r);
        public static bool Buy(FarmState s, FarmRules r, out int price)
        {
            // Priced before the purchase count rises, so this buy pays the current price and the
            // next one pays more.
            price = Price(s, r);
            LandParcel next = Next(s, r);
            if (next == null || s.Coins < price) return false;
            s.Coins -= price;
            s.Parcel = next;
            s.ParcelPurchases++;
            Open(s, next);
            // Recounted after Open, which turns wild cells in the new parcel to claimed.
            s.ClaimedCount = s.CountClaimed(r);
            return true;
        }

        // The first parcel: the given cleared patch, or else the bounds of the owned ground.
        public static void Settle(FarmState s, FarmRules r, ClearedPatch start = null)
        {
            // Runs only once; an existing parcel is left alone.
            if (s.Parcel != null) return;
            s.Parcel = start == null ? Bounds(s, r) : new LandParcel { X = start.X, Y = start.Y, W = start.W, H = start.H };
            Open(s, s.Parcel);
            s.ClaimedCount = s.CountClaimed(r);
        }

        // The bounding box of all owned cells, or the house's place when there are none.
        private static LandParcel Bounds(FarmState s, FarmRules r)
        {
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int i = 0; i < s.Cells.Count; i++)
            {
                if (!Owned(s, r, i)) continue;
                int x = i % s.Width, y = i / s.Width;
                minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            }
            if (maxX < 0)
            {
                PlacePosition p = r.Places.House;
                return new LandParcel { X = p.MinX, Y = p.MinY, W = p.W, H = p.H };
            }
            return new LandParcel { X = minX, Y = minY, W = maxX - minX + 1, H = maxY - minY + 1 };
        }

        private static void Open(FarmState s, LandParcel parcel)
        {
            for (int y = parcel.Y; y < parcel.Y + parcel.H; y++)
            for (int x = parcel.X; x < parcel.X + parcel.W; x++)
                if (s.InBounds(x, y) && s.Cells[y * s.Width + x].Land == Land.Wild)
                    s.Cells[y * s.Width + x].Land = Land.Claimed;
        }

        public static void Validate(FarmState s, FarmRules r)
        {
            LandParcel p = s.Parcel;
            // Both corners must lie within the rules' grid, and the purchase count can't be
            // negative.
            FarmRules.Require(p != null && p.W > 0 && p.H > 0 && r.InBounds(p.X, p.Y) && r.InBounds(p.X + p.W - 1, p.Y + p.H - 1) && s.ParcelPurchases >= 0, "Invalid land parcel.");
        }
    }
}
