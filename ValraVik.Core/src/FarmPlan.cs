using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValraVik.Core
{
    /// <summary>Hearth, avenues, and square lots.</summary>
    public static class FarmPlan
    {
        // ----- arithmetic -------------------------------------------

        /// <summary>Always-nonnegative remainder (C#'s % keeps the
        /// dividend's sign).</summary>
        private static int Mod(int a, int b) => ((a % b) + b) % b;

        /// <summary>Floor division (C# rounds toward zero).</summary>
        private static int FloorDiv(int a, int b)
        {
            var q = a / b;
            var r = a % b;
            // Rounds down only when there is a remainder and its sign differs from the divisor's.
            // Example: FloorDiv(-1, 5) gives q = 0, r = -1, and returns -1.
            if (r == 0 || (r < 0) == (b < 0)) return q;
            return q - 1;
        }

        private static double Mod360(double degrees)
        {
            degrees %= 360.0;
            return degrees < 0.0 ? degrees + 360.0 : degrees;
        }

        /// <summary>
        /// Avenues repeat every LotSize cells counting from the anchor, in both directions.
        /// </summary>
        public static bool IsPathColumn(FarmRules rules, int x) =>
            Mod(x - rules.Plan.Anchor.X, rules.Plan.LotSize) == 0;

        public static bool IsPathRow(FarmRules rules, int y) =>
            Mod(y - rules.Plan.Anchor.Y, rules.Plan.LotSize) == 0;

        public static bool IsPathLine(FarmRules rules, int x, int y) =>
            !rules.Plan.Hearth.Contains(x, y)
            && (IsPathColumn(rules, x) || IsPathRow(rules, y));

        /// <summary>The lot any cell stands in, or null (hearth,
        /// avenues, border).</summary>
        public static int? Lot(FarmRules rules, int x, int y)
        {
            var plan = rules.Plan;
            if (plan.Hearth.Contains(x, y) || IsPathColumn(rules, x)
                || IsPathRow(rules, y))
                return null;
            // Example with LotSize 5 and anchor x 0: x = 7 gives FloorDiv(6, 5) = 1, so interiorX
            // = 6. The interior is x 6..9, and avenues sit at x 5 and x 10.
            var span = plan.LotSize; // interior side + one avenue width
            var interior = span - 1;
            var border = rules.World.BorderCells;
            var interiorX = plan.Anchor.X + 1
                + span * FloorDiv(x - plan.Anchor.X - 1, span);
            var interiorY = plan.Anchor.Y + 1
                + span * FloorDiv(y - plan.Anchor.Y - 1, span);
            // The lot exists only if its whole avenue ring stays inside the grid and clear of the
            // border band.
            if (interiorX - 1 < border || interiorY - 1 < border
                || interiorX + interior >= rules.Grid.Width - border
                || interiorY + interior >= rules.Grid.Height - border)
                return null;
            return interiorY * rules.Grid.Width + interiorX;
        }

        /// <summary>
        /// A valid lot key must be its own lot's top-left interior cell; any other interior cell
        /// maps elsewhere.
        /// </summary>
        public static bool Exists(FarmRules rules, int lot) =>
            lot >= 0 && lot < rules.Grid.Width * rules.Grid.Height
            && Lot(rules, lot % rules.Grid.Width, lot / rules.Grid.Width)
                   == lot;

        /// <summary>Centre of a lot's planted interior.</summary>
        public static Vec2 Centre(FarmRules rules, int lot)
        {
            var x = lot % rules.Grid.Width;
            var y = lot / rules.Grid.Width;
            // Example with LotSize 5: the interior starts at x 6 and spans 4 cells, so the centre
            // is 6 + 1.5 = 7.5.
            var half = (rules.Plan.LotSize - 2) * 0.5f;
            return new Vec2(x + half, y + half);
        }

        public static IEnumerable<(int x, int y)> LotCells(
            FarmRules rules, int lot)
        {
            var minX = lot % rules.Grid.Width;
            var minY = lot / rules.Grid.Width;
            var span = rules.Plan.LotSize - 1;
            for (var y = minY; y < minY + span; y++)
                for (var x = minX; x < minX + span; x++)
                    yield return (x, y);
        }

        /// <summary>The avenue cells bounding a lot: the ring one cell
        /// outside the lot's interior, each taken once (top and bottom
        /// rows first, then the remaining side cells).
        /// </summary>
        public static IEnumerable<(int x, int y)> LotPathRing(
            FarmRules rules, int lot)
        {
            var minX = lot % rules.Grid.Width;
            var minY = lot / rules.Grid.Width;
            var span = rules.Plan.LotSize - 1; // interior side
            var x0 = minX - 1; var x1 = minX + span;
            var y0 = minY - 1; var y1 = minY + span;
            // The corner cells come from these full-width rows. The side loop below skips y0 and
            // y1, so 4 * (span + 1) cells are yielded.
            for (var x = x0; x <= x1; x++)
            {
                yield return (x, y0);
                yield return (x, y1);
            }
            for (var y = y0 + 1; y < y1; y++)
            {
                yield return (x0, y);
                yield return (x1, y);
            }
        }

        // ----- districts --------------------------------------------

        /// <summary>Half-open sector membership, wrapping at 360
        /// degrees.</summary>
        private static bool InSector(double angle, double from, double to)
        {
            // A span of zero (from equals to) means the full circle. Example: from 300 to 60 gives
            // span 120, and angle 10 gives Mod360(-290) = 70 < 120, so it is inside.
            var span = Mod360(to - from);
            return Mod360(angle - from) < (span == 0 ? 360.0 : span);
        }

        /// <summary>The district role of a lot, by the angle of its
        /// centre from the hearth's centre. Null if no sector holds it.
        /// </summary>
        public static string Role(FarmRules rules, int lot)
        {
            var hearth = rules.Plan.Hearth;
            var c = Centre(rules, lot);
            // Centre of the hearth's middle cell, in cell coordinates.
            var hx = hearth.X + (hearth.W - 1) * 0.5;
            var hy = hearth.Y + (hearth.H - 1) * 0.5;
            // Atan2 gives 0 degrees toward +x and 90 toward +y, within (-180, 180]. InSector
            // normalises the result.
            var angle = Math.Atan2(c.Y - hy, c.X - hx) * (180.0 / Math.PI);
            // Districts are tried in list order, so the first matching sector wins where sectors
            // overlap.
            foreach (var rule in rules.Plan.Districts)
                if (InSector(angle, rule.FromDegrees, rule.ToDegrees))
                    return rule.Role;
            return null;
        }

        public static string CellRole(FarmRules rules, int x, int y)
        {
            var hearth = rules.Plan.Hearth;
            var hx = hearth.X + (hearth.W - 1) * 0.5;
            var hy = hearth.Y + (hearth.H - 1) * 0.5;
            var angle = Math.Atan2(y - hy, x - hx) * (180.0 / Math.PI);
            foreach (var rule in rules.Plan.Districts)
                if (InSector(angle, rule.FromDegrees, rule.ToDegrees))
                    return rule.Role;
            return null;
        }

        public static IEnumerable<int> AllLots(FarmRules rules)
        {
            for (var y = 0; y < rules.Grid.Height; y++)
                for (var x = 0; x < rules.Grid.Width; x++)
                {
                    var i = y * rules.Grid.Width + x;
                    if (Exists(rules, i)) yield return i;
                }
        }

        /// <summary>Lots of a district, nearest the storage
        /// first.</summary>
        public static IReadOnlyList<int> LotsByRole(
            FarmRules rules, string role)
        {
            // The cache lives on the plan and nothing here clears it. Callers share the returned
            // list, so they must not change it.
            var cache = rules.Plan.LotsByRoleCache
                ?? (rules.Plan.LotsByRoleCache =
                    new Dictionary<string, List<int>>(StringComparer.Ordinal));
            List<int> cached;
            if (cache.TryGetValue(role, out cached)) return cached;
            var door = rules.Places.Storage.ToVec2();
            var lots = AllLots(rules).Where(lot => Role(rules, lot) == role).ToList();
            lots.Sort((a, b) =>
            {
                var cmp = Vec2.Distance(Centre(rules, a), door)
                    .CompareTo(Vec2.Distance(Centre(rules, b), door));
                if (cmp != 0) return cmp;
                // Equal distances fall back to row, then column, so the order stays deterministic.
                cmp = (a / rules.Grid.Width).CompareTo(b / rules.Grid.Width);
                return cmp != 0
                    ? cmp
                    : (a % rules.Grid.Width).CompareTo(b % rules.Grid.Width);
            });
            cache[role] = lots;
            return lots;
        }

        /// <summary>ASCII map of the plan, top row first.</summary>
        public static string Preview(FarmRules rules)
        {
            var sb = new StringBuilder();
            // Rows are written from the highest y down, so +y is up in the text.
            for (var y = rules.Grid.Height - 1; y >= 0; y--)
            {
                for (var x = 0; x < rules.Grid.Width; x++)
                {
                    char c;
                    // The order of checks decides what overlapping cells show: border, then
                    // hearth, then avenue, then lot role.
                    if (rules.InBorder(x, y)) c = '#';
                    else if (rules.Plan.Hearth.Contains(x, y)) c = 'H';
                    else if (IsPathLine(rules, x, y)) c = '=';
                    else
                    {
                        var lot = Lot(rules, x, y);
                        var role = lot.HasValue ? Role(rules, lot.Value) : null;
                        c = role == "homes" ? 'h'
                          : role == "fields" ? 'f'
                          : role == "pens" ? 'p'
                          : role == "workshops" ? 'w' : '.';
                    }
                    sb.Append(c);
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // ----- validation -------------------------------------------

        internal static void Validate(FarmRules rules)
        {
            var plan = rules.Plan;
            FarmRules.Require(
                plan != null && plan.LotSize >= 3 && plan.Anchor != null
                && plan.Hearth != null && plan.Districts != null
                && plan.Districts.Count > 0,
                "Missing farm plan.");
            FarmRules.Require(
                rules.InBounds(plan.Anchor.X, plan.Anchor.Y),
                "Farm plan anchor outside the grid.");
            var hearth = plan.Hearth;
            FarmRules.Require(
                hearth.W > 0 && hearth.H > 0 && rules.InBounds(hearth.X, hearth.Y)
                && (long)hearth.X + hearth.W <= rules.Grid.Width
                && (long)hearth.Y + hearth.H <= rules.Grid.Height,
                "Farm plan hearth outside the grid.");
            // Every hearth edge must fall on an avenue line, so no lot's interior is cut by the
            // hearth.
            FarmRules.Require(
                IsPathColumn(rules, hearth.X)
                && IsPathColumn(rules, hearth.X + hearth.W - 1)
                && IsPathRow(rules, hearth.Y)
                && IsPathRow(rules, hearth.Y + hearth.H - 1),
                "Farm plan hearth is not lattice-aligned.");
            FarmRules.Require(
                plan.Districts.All(d => d != null && !string.IsNullOrWhiteSpace(d.Role)
                                        && FarmRules.Finite(d.FromDegrees)
                                        && FarmRules.Finite(d.ToDegrees)),
                "Invalid district.");
            // sectors must cover all 360 degrees with no gaps
            for (var deg = 0; deg < 360; deg++)
                FarmRules.Require(
                    plan.Districts.Any(d => InSector(deg, d.FromDegrees,
                        d.ToDegrees)),
                    "District sectors must cover 360 degrees without gaps.");
        }
    }
}
