using System;
using System.Collections.Generic;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>A village on the local island: its painted hut and campfire buildings, its own soil
    /// plots growing its own crop, its own goods, and its animated resident cats — each one walking
    /// to the fire, the plots or a hammer by day and sleeping in its hut at night. Presentation of
    /// existing state only: it changes nothing about the farm around it.</summary>
    public sealed class FarmColonyView
    {
        private readonly Transform root;
        private readonly FarmRules rules;
        private readonly PaintedPropLibrary props;
        private readonly PaintedCropLibrary plants;
        private readonly Material soil;
        private readonly List<PaintedBuildingView> homes = new List<PaintedBuildingView>();
        private readonly List<PaintedCard> huts = new List<PaintedCard>();
        private readonly List<PaintedPlantCard> plots = new List<PaintedPlantCard>();
        private readonly List<Resident> cats = new List<Resident>();
        private readonly List<PaintedCard> goods = new List<PaintedCard>();
        private readonly List<string> goodsIds = new List<string>();
        private readonly Vector3 firePoint = new Vector3(1.3f, 0f, 0.15f);
        /// <summary>
        /// Starts at -1 so the first Refresh at a sim time of 0 or later always rebuilds the
        /// village.
        /// </summary>
        private long second = -1L;
        /// <summary>
        /// No crop stage is -1, so the next pass re-shows the stage on every plot. It is reset to
        /// -1 whenever a plot is added, so new plots get art.
        /// </summary>
        private int stage = -1;
        private PaintedBuildingView fire;
        private PaintedCard fireCard;
        /// <summary>Only the animated residents keep roots and views; a launch still carries the rest.</summary>
        public int AnimatedCount => cats.Count;
        private double previousTime;

        public FarmColonyView(Transform parent, Vector3 centre, FarmRules rules, FarmCats appearances,
            ColonyState colony, Material soil)
        {
            this.rules = rules;
            this.soil = soil;
            root = new GameObject("Village " + colony.Id).transform;
            root.SetParent(parent, false);
            root.localPosition = centre;
            props = PaintedPropLibrary.LoadRuntime();
            plants = PaintedCropLibrary.LoadRuntime();
            // The first elapsed step is measured from the founding time; Refresh clamps it to 4 s.
            previousTime = colony.Founded;
            for (var c = 0; c < FarmColonies.AnimatedCats(colony); c++)
            {
                var id = colony.Cats[c].Id;
                var holder = new GameObject("Village cat " + id).transform;
                holder.SetParent(root, false);
                // Cats start in a row 0.4 apart from x = -2, so cat 3 starts at x = -0.8.
                holder.localPosition = new Vector3(-2f + c * 0.4f, 0f, 0f);
                var view = PaintedCatView.Create(holder, 0.504f,
                    id * 0.37f % 1f, id, appearances.SeedFor(id), appearances.Appearance(id));
                cats.Add(new Resident { Root = holder, View = view });
            }
        }

        /// <summary>Where the village's huts stand, in build order; further huts share the last spot.</summary>
        private static readonly Vector3[] HutSpots =
        {
            new Vector3(-1.5f, 0f, 1.3f), new Vector3(0f, 0f, 1.4f), new Vector3(1.5f, 0f, 1.3f),
            new Vector3(-2.1f, 0f, -1.3f), new Vector3(2.1f, 0f, -1.3f)
        };
        private static Vector3 HutPoint(int i) => HutSpots[Mathf.Min(i, HutSpots.Length - 1)];

        /// <summary>Plot positions: rows of three in front of the village, one grid cell apart.</summary>
        private Vector3 PlotPoint(int i) => new Vector3(
            (i % 3 - 1) * rules.Grid.CellSize, 0f, -1.2f - (i / 3) * rules.Grid.CellSize);

        private PaintedCard Card(string key, string state, Vector3 position, string label)
        {
            var art = props?.Building(key, state);
            // Missing art returns null. Callers still store the null so list indices stay aligned.
            if (art?.Sprite == null) return null;
            var card = PaintedCard.Create(root, label, props.Material);
            card.transform.localPosition = position;
            card.Show(art);
            return card;
        }

        /// <summary>Adds huts, the campfire, plots and goods as the village grows, and shows the
        /// crop's current stage on every plot.</summary>
        private void RefreshVillage(ColonyState c)
        {
            // At least one hut card is always shown, as a build0 scaffold when none is built. At
            // most one card is shown per HutSpots entry.
            var hutCount = Mathf.Min(HutSpots.Length, Mathf.Max(1, c.Huts));
            while (huts.Count < hutCount)
            {
                var hut = Card("hut", huts.Count < c.Huts ? "done" : "build0", HutPoint(huts.Count), "Village hut");
                // A null is added too, so huts, homes and HutSpots share one index.
                huts.Add(hut);
                // huts.Count has already grown by one here, so <= tests the same hut as the < in
                // the Card call.
                homes.Add(hut == null ? null : PaintedBuildingView.Create(
                    hut, "hut", huts.Count <= c.Huts ? "done" : "build0"));
            }
            // States are re-applied every refresh, so a finished hut flips from build0 to done.
            for (var h = 0; h < huts.Count; h++)
                homes[h]?.ShowState(h < c.Huts ? "done" : "build0");
            // If the campfire art is missing, fireCard stays null and creation is retried on every
            // refresh.
            if (c.Campfire && fireCard == null)
            {
                fireCard = Card("campfire", "unlit", firePoint, "Village campfire");
                if (fireCard != null) fire = PaintedBuildingView.Create(fireCard, "campfire", "unlit");
            }
            while (plots.Count < c.Plots)
            {
                var spot = PlotPoint(plots.Count);
                if (soil != null)
                {
                    var tilled = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    tilled.name = "Village plot";
                    tilled.transform.SetParent(root, false);
                    // Raised 0.01 so the plot draws above the ground it lies on.
                    tilled.transform.localPosition = spot + Vector3.up * 0.01f;
                    // The quad stands upright; 90° about x lays it flat.
                    tilled.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    tilled.transform.localScale = Vector3.one * rules.Grid.CellSize;
                    GreyboxMaterials.Release(tilled.GetComponent<Collider>());
                    tilled.GetComponent<Renderer>().sharedMaterial = soil;
                }
                PaintedPlantCard crop = null;
                if (plants != null)
                {
                    crop = PaintedPlantCard.Create(root, "Village crop", plants.Material, null,
                        c.Id * 31 + plots.Count, tree: false);
                    crop.transform.localPosition = spot;
                }
                plots.Add(crop);
                // Forces the stage pass below to show art on the new plot.
                stage = -1;
            }
            var grown = plants?.Crop(c.Crop ?? rules.Start.Crops[0]);
            var at = grown?.Stages == null ? 0
                : Mathf.Min(grown.Stages.Length - 1, (int)(c.DayProgress / rules.Day.Seconds * grown.Stages.Length));
            if (grown?.Stages != null && at != stage)
            {
                stage = at;
                foreach (var plant in plots)
                    plant?.Show(grown.Stages[stage], PaintedPlants.CropWorldScale(c.Crop ?? rules.Start.Crops[0])
                        * PaintedPlants.StageBoost(stage), Vector4.zero);
            }
            foreach (var item in c.Stock)
            {
                var good = props?.Good(item.Key);
                // At most four goods cards, one per id. Ids without art or with zero stock are
                // skipped and checked again next refresh.
                if (good?.Sprite == null || item.Value <= 0 || goodsIds.Contains(item.Key) || goods.Count >= 4) continue;
                var card = PaintedCard.Create(root, "Village goods " + item.Key, props.Material);
                card.transform.localPosition = new Vector3(-2f + goods.Count * 0.35f, 0f, 0.3f);
                card.Show(good.Sprite, 0.45f);
                goods.Add(card);
                goodsIds.Add(item.Key);
            }
            // Goods cards are never removed, only hidden while their stock is absent or zero.
            for (var g = 0; g < goods.Count; g++)
                goods[g].gameObject.SetActive(
                    c.Stock.TryGetValue(goodsIds[g], out var n) && n > 0);
        }

        public void Refresh(FarmState state, ColonyState colony, float realDt)
        {
            var version = (long)Math.Floor(state.SimTime);
            // The village is rebuilt at most once per whole sim second.
            if (second != version) { second = version; RefreshVillage(colony); }
            var clock = FarmClock.At(state.SimTime, rules);
            // Clamped to 0–4 s, so a jump in sim time moves a cat at most 3.6 units and going
            // backwards moves nothing.
            var elapsed = (float)Math.Min(4.0, Math.Max(0.0, state.SimTime - previousTime));
            previousTime = state.SimTime;
            // Night here counts either the phase or IsNight, but beds and sleep below use IsNight
            // alone.
            var night = clock.Phase == DayPhase.Night || clock.IsNight;
            fire?.TickCampfire(colony.Campfire && night, elapsed);
            for (var c = 0; c < cats.Count; c++)
            {
                var cat = cats[c];
                // Each cat works 8 of every 16 s, offset 4 s by index. Cat 1 works while sim time
                // mod 16 is under 4 or at least 12.
                var working = !night && ((state.SimTime + c * 4.0) % 16.0) < 8.0;
                // Beds fill hut by hut: with 2 beds, cats 0–1 go to hut 0 and cats 2–3 to hut 1,
                // and the rest stay at the fire. The Plots > 0 test keeps the modulo off zero.
                var target = clock.IsNight && c < colony.Huts * rules.Migration.HutBeds
                    ? HutPoint(c / rules.Migration.HutBeds) + new Vector3(0f, 0f, -0.6f)
                    : working && colony.Plots > 0 ? PlotPoint(c % colony.Plots) + new Vector3(0.25f, 0f, -0.4f)
                    : firePoint + new Vector3(-0.6f + c * 0.23f, 0f, -0.5f);
                // With no hut built, the first two cats hammer at the first hut spot by day,
                // overriding any other target.
                if (colony.Huts == 0 && c < 2 && !night)
                    target = HutPoint(0) + new Vector3(-0.4f + c * 0.8f, 0f, -0.6f);
                var travel = target - cat.Root.localPosition;
                // A cat counts as inside only once it reaches a bed, which hides it, and Draw
                // skips it.
                cat.Inside = clock.IsNight && colony.Huts * rules.Migration.HutBeds > c
                    && travel.magnitude < 0.05f;
                cat.Root.gameObject.SetActive(!cat.Inside);
                // Same 0.05 threshold as the arrival test above, so a cat that walks has not yet
                // arrived.
                if (travel.magnitude > 0.05f)
                {
                    cat.Root.localPosition = Vector3.MoveTowards(cat.Root.localPosition, target, 0.9f * elapsed);
                    cat.Facing = Mathf.Abs(travel.x) >= Mathf.Abs(travel.z)
                        ? CatFacing.Side : travel.z > 0f ? CatFacing.Back : CatFacing.Front;
                    cat.Left = travel.x < 0f;
                    cat.Action = "walk";
                    cat.Product = null;
                }
                else
                {
                    cat.Facing = working ? CatFacing.Side : CatFacing.Front;
                    cat.Left = false;
                    cat.Action = clock.IsNight ? "sleep"
                        : working ? (stage >= 3 ? "harvest_pull" : (c % 2 == 0 ? "water" : "weed")) : "idle";
                    cat.Product = working && stage >= 3 ? colony.Crop : null;
                    if (colony.Huts == 0 && c < 2 && !night) { cat.Action = "hammer"; cat.Product = null; }
                }
            }
            for (var h = 0; h < homes.Count; h++)
                if (homes[h] != null)
                {
                    // Counts every cat in the colony, not only animated ones. With 5 cats and 2
                    // beds, huts hold 2, 2, 1, 0.
                    homes[h].Residents = clock.IsNight
                        ? Mathf.Min(rules.Migration.HutBeds,
                            Mathf.Max(0, colony.Cats.Count - h * rules.Migration.HutBeds))
                        : 0;
                    homes[h].TickHome(realDt, night, (float)state.SimTime);
                }
        }

        /// <summary>Turns every visible cat toward the camera and plays its current action.</summary>
        public void Draw(Camera camera, float dt, float speed)
        {
            foreach (var cat in cats)
            {
                if (cat.Inside || cat.View == null) continue;
                // Billboards the cat toward the camera.
                cat.Root.rotation = camera.transform.rotation;
                cat.View.Show(cat.Action, cat.Facing, cat.Left, dt, speed, CatJob.None, cat.Product);
                cat.View.SetFeet(cat.Root.position);
            }
        }

        private sealed class Resident
        {
            public Transform Root;
            public PaintedCatView View;
            public string Action = "idle";
            public string Product;
            public CatFacing Facing;
            public bool Left;
            public bool Inside;
        }
    }
}
