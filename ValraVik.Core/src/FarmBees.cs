using System;
using System.Collections.Generic;

namespace ValraVik.Core
{
    public static class FarmBees
    {
        const double FlightSpeed = 3.5;
        const double Epsilon = 1e-9;

        public static bool Is(string type) { return type == "beehive_1" || type == "beehive_2" || type == "beehive_3"; }

        public static BeehiveTierRules Tier(FarmRules rules, string type)
        {
            foreach (var tier in rules.Beehives.Tiers) if (tier.Id == type) return tier;
            return null;
        }

        public static double TripSeconds(Vec2 hive, Vec2 target)
        {
            // Covers a round trip at 3.5 cells per second plus 2 seconds. For example, a distance
            // of 7 takes 6 seconds.
            return 2.0 * Vec2.Distance(hive, target) / FlightSpeed + 2.0;
        }

        public static void Built(FarmState state, FarmRules rules, BuildingState hive)
        {
            BeehiveTierRules tier = Tier(rules, hive.Type);
            // Zeroed timers make each bee pick a target on its first active tick.
            hive.BeeTimer = new double[tier.Bees];
            hive.BeeTarget = new int[tier.Bees];
            for (int b = 0; b < tier.Bees; b++) hive.BeeTarget[b] = -1;
            // The range is a square around the origin, excluding the hive cell and clipped to the
            // grid. Radius 2 gives up to 24 cells. It is fixed when the hive is built.
            hive.HiveRangeCells = RangeCells(state, hive.Origin, tier.FlightRange);
        }

        static int[] RangeCells(FarmState state, Vec2 origin, int radius)
        {
            var cells = new List<int>();
            int cx = (int)origin.X, cy = (int)origin.Y;
            for (int y = cy - radius; y <= cy + radius; y++)
            for (int x = cx - radius; x <= cx + radius; x++)
            {
                if (x == cx && y == cy) continue;
                if (state.InBounds(x, y)) cells.Add(y * state.Width + x);
            }
            return cells.ToArray();
        }

        public static bool Active(bool raining, bool night, bool winter) { return !raining && !night && !winter; }

        /// <summary>True once per save at the first completed frame, for the first-honey note.</summary>
        public static bool Tick(FarmState state, FarmRules rules, double dt, bool active)
        {
            bool first = false;
            foreach (BuildingState building in state.Buildings)
            {
                // A null timer array means Built has not run for this hive.
                if (building.Stage != BuildingStage.Done || !Is(building.Type) || building.BeeTimer == null) continue;
                if (TickHive(state, rules, building, dt, active) && !state.FirstHoneyNoteShown)
                {
                    state.FirstHoneyNoteShown = true;
                    first = true;
                }
            }
            return first;
        }

        static bool TickHive(FarmState state, FarmRules rules, BuildingState hive, double dt, bool active)
        {
            if (!active)
            {
                // When inactive, every bee is recalled, and visits still in flight never arrive.
                for (int b = 0; b < hive.BeeTimer.Length; b++) { hive.BeeTimer[b] = 0; hive.BeeTarget[b] = -1; }
            }
            else
            {
                for (int b = 0; b < hive.BeeTimer.Length; b++)
                {
                    hive.BeeTimer[b] -= dt;
                    if (hive.BeeTimer[b] > Epsilon) continue;
                    // The bee arrives at its previous target before choosing the next. Raising
                    // BeeSeq makes the new draw differ from the last.
                    if (hive.BeeTarget[b] >= 0) Arrive(state, rules, hive, hive.BeeTarget[b]);
                    hive.BeeSeq++;
                    int next = PickTarget(state, hive, b);
                    hive.BeeTarget[b] = next;
                    // With no crop in range, the bee waits one second and tries again.
                    hive.BeeTimer[b] = next < 0 ? 1 : TripSeconds(hive.Origin, CellPos(state, next));
                }
            }
            bool honey = TickBrew(state, rules, hive, dt);
            TickBoost(state, rules, hive, dt);
            TickIdleFeed(state, rules, hive, dt, active);
            return honey;
        }

        static Vec2 CellPos(FarmState state, int index) { return new Vec2(index % state.Width, index / state.Width); }

        static int PickTarget(FarmState state, BuildingState hive, int beeIndex)
        {
            int pick = -1;
            int crops = 0;
            for (int i = 0; i < hive.HiveRangeCells.Length; i++)
            {
                int cell = hive.HiveRangeCells[i];
                if (state.Cells[cell].Crop == null) continue;
                crops++;
                // Reservoir choice: the k-th crop cell replaces the pick with odds 1/k, so each
                // crop in range is equally likely. The draw is repeatable from the seed, hive, bee
                // and BeeSeq.
                if (ForestStartLayout.CellSeed(state.AppearanceSeed, hive.Id * 7919 + beeIndex * 131 + hive.BeeSeq * 17 + i) % (uint)crops == 0) pick = cell;
            }
            return pick;
        }

        static void Arrive(FarmState state, FarmRules rules, BuildingState hive, int cellIndex)
        {
            CellState cell = state.Cells[cellIndex];
            if (cell.Crop == null) return;
            // A flight resets the feed pause.
            hive.HiveIdleTimer = 0;
            // A ready crop still counts as a visit but gains no growth or pollen.
            if (cell.Crop.Ready) return;
            CropRules crop = rules.Crop(cell.Crop.CropId);
            if (!crop.Wildflower && !cell.Crop.Watered) return;
            // Growth past the stage is dropped here, as the crop tick drops it, so a crop never
            // holds a full stage of progress between ticks.
            cell.Crop.Progress = Math.Min(cell.Crop.Progress + rules.Beehives.VisitGrowthSeconds, FarmProducers.StageSeconds(cell.Crop, crop) - 1e-6);
            AddPollen(hive, crop.Wildflower ? "wildflower" : "plain", 1);
        }

        static void AddPollen(BuildingState hive, string type, int n)
        {
            if (type == "tree") hive.PollenTree += n;
            else if (type == "wildflower") hive.PollenWildflower += n;
            else hive.PollenPlain += n;
        }

        /// <summary>One honey at a time, brewed from the largest pollen pool. Returns true on the frame a honey is finished.</summary>
        static bool TickBrew(FarmState state, FarmRules rules, BuildingState hive, double dt)
        {
            if (hive.HiveBrewType == null)
            {
                int tierFrames = Tier(rules, hive.Type).Frames;
                // No new brew starts while stored honey fills the tier's frames.
                if (hive.HoneyWildflower + hive.HoneyTree + hive.HoneyPlain >= tierFrames) return false;
                int tree = hive.PollenTree, wild = hive.PollenWildflower, plain = hive.PollenPlain;
                int best = Math.Max(tree, Math.Max(wild, plain));
                if (best < rules.Beehives.PollenPerHoney) return false;
                // Ties go to tree, then wildflower, then plain. Pollen is taken when the brew
                // starts, and timing begins on the next tick.
                string type = tree == best ? "tree" : wild == best ? "wildflower" : "plain";
                if (type == "tree") hive.PollenTree -= rules.Beehives.PollenPerHoney;
                else if (type == "wildflower") hive.PollenWildflower -= rules.Beehives.PollenPerHoney;
                else hive.PollenPlain -= rules.Beehives.PollenPerHoney;
                hive.HiveBrewType = type;
                hive.HiveBrewProgress = 0;
                return false;
            }
            hive.HiveBrewProgress += dt;
            if (hive.HiveBrewProgress + Epsilon < rules.Beehives.HoneySeconds) return false;
            if (hive.HiveBrewType == "tree") hive.HoneyTree++;
            else if (hive.HiveBrewType == "wildflower") hive.HoneyWildflower++;
            else hive.HoneyPlain++;
            hive.HiveBrewType = null;
            hive.HiveBrewProgress = 0;
            return true;
        }

        static void TickBoost(FarmState state, FarmRules rules, BuildingState hive, double dt)
        {
            hive.HiveBoostTimer += dt;
            if (hive.HiveBoostTimer + Epsilon < rules.Beehives.BoostSeconds) return;
            // Overshoot past the period is dropped. Unlike the flight range, this square includes
            // the hive cell.
            hive.HiveBoostTimer = 0;
            int radius = Tier(rules, hive.Type).BoostRadius;
            int cx = (int)hive.Origin.X, cy = (int)hive.Origin.Y;
            for (int y = cy - radius; y <= cy + radius; y++)
            for (int x = cx - radius; x <= cx + radius; x++)
            {
                if (!state.InBounds(x, y)) continue;
                CellState cell = state.Cells[y * state.Width + x];
                if (cell.Crop == null || cell.Crop.Ready) continue;
                if (rules.Crop(cell.Crop.CropId).Wildflower || cell.Crop.Watered) cell.Crop.Progress = Math.Min(cell.Crop.Progress + rules.Beehives.VisitGrowthSeconds, FarmProducers.StageSeconds(cell.Crop, rules.Crop(cell.Crop.CropId)) - 1e-6);
            }
        }

        static void TickIdleFeed(FarmState state, FarmRules rules, BuildingState hive, double dt, bool active)
        {
            if (!active) { hive.HiveIdleTimer = 0; return; }
            hive.HiveIdleTimer += dt;
            BeehiveRules feed = rules.Beehives;
            // Each hive gets a fixed period between the minimum and maximum. For example, 60 to
            // 120 seconds with a seed remainder of 250 gives 75 seconds.
            double period = feed.IdleFeedMinSeconds + (ForestStartLayout.CellSeed(state.AppearanceSeed, hive.Id * 613 + 9) % 1000) / 1000.0 * (feed.IdleFeedMaxSeconds - feed.IdleFeedMinSeconds);
            if (hive.HiveIdleTimer < period) return;
            hive.HiveIdleTimer = 0;
            hive.PollenPlain++;
        }

        public static bool HasHoney(BuildingState hive) { return hive.HoneyWildflower + hive.HoneyTree + hive.HoneyPlain > 0; }

        /// <summary>Tree, then wildflower, then plain.</summary>
        public static string BestHoneyType(BuildingState hive)
        {
            if (hive.HoneyTree > 0) return "tree";
            if (hive.HoneyWildflower > 0) return "wildflower";
            return hive.HoneyPlain > 0 ? "plain" : null;
        }

        public static string HoneyItemId(string type) { return "honey_" + type; }

        /// <summary>
        /// Any type other than tree or wildflower takes plain honey. Callers must pass a type whose
        /// count is above zero.
        /// </summary>
        public static void TakeHoney(BuildingState hive, string type)
        {
            if (type == "tree") hive.HoneyTree--;
            else if (type == "wildflower") hive.HoneyWildflower--;
            else hive.HoneyPlain--;
        }
    }
}
