using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game;

/// <summary>
/// Renders the migration islets, their bridges and the colony villages on them.
/// </summary>
public sealed class FarmMigrationView
{
    public Bounds Bounds { get; private set; }
    public bool HasIslets => initialized;

    private readonly FarmRules rules;
    private readonly IslandView islands;
    private readonly Transform root;
    private readonly List<IslandView.IsletInfo> slots = new();
    private readonly Dictionary<int, FarmColonyView> villages = new();
    private readonly Dictionary<int, List<PaintedCard>> bridges = new();
    private readonly List<Vector3> frame = new();
    private readonly Dictionary<int, int> built = new();
    private readonly PaintedPropLibrary props;
    private readonly FarmCats cats;
    private readonly Material soil;
    private Vector3[] fullSource, desktopSource, fullMerged, desktopMerged;
    private int revision, fullRevision = -1, desktopRevision = -1;
    private bool initialized;

    public FarmMigrationView(FarmRules rules, IslandView islands, Transform parent,
        FarmCats cats, Material soil)
    {
        this.rules = rules; this.islands = islands; this.cats = cats; this.soil = soil;
        var go = new GameObject("Migration bridges"); go.transform.SetParent(parent, false);
        root = go.transform; props = PaintedPropLibrary.LoadRuntime();
    }

    public void Refresh(FarmState state, float dt)
    {
        // Nothing is built or refreshed while migration is inactive, so islets, bridges and
        // villages appear only once it starts.
        if (!state.MigrationActive) return;
        // Slots grow to match the islet index and each islet is built once. A NotFound islet is
        // skipped unless a bridge already targets it.
        for (var i = 0; i < state.Islets.Count; i++)
        {
            while (slots.Count <= i) slots.Add(null);
            if (slots[i] != null ||
                (state.Islets[i].State == IsletStatus.Free &&
                 !state.Bridges.Exists(b => b.Islet == i))) continue;
            var islet = state.Islets[i];
            // Far islets are mirrored the same way as West ones.
            var west = islet.Side is IsletSide.West or IsletSide.NorthWest;
            var info = islands.BuildIslet(rules.Migration.IsletWidth, rules.Migration.IsletHeight,
                GridPresentation.AtHeight(rules.Grid.ToWorld(islet.Rim), 0), (float)rules.Migration.Gap,
                islet.Seed, west);
            slots[i] = info; frame.AddRange(info.FramePoints);
            // A raised point over the islet centre is added to the framing set, so framing also
            // covers the trees above the ground outline.
            frame.Add(new Vector3(info.Bounds.center.x, 3.4f, info.Bounds.center.z));
            // Bounds starts at the first islet and only ever grows. HasIslets turns true at the
            // same moment.
            if (!initialized) { Bounds = info.Bounds; initialized = true; }
            else { var b = Bounds; b.Encapsulate(info.Bounds); Bounds = b; }
            Trees(info, west, state, islet.Seed);
            // Bumping the revision makes Merge rebuild both cached arrays on its next call.
            revision++;
        }
        foreach (var bridge in state.Bridges)
        {
            if (!bridges.TryGetValue(bridge.Islet, out var cards))
            {
                cards = new List<PaintedCard>(); bridges.Add(bridge.Islet, cards);
                // The left anchor is created once, when the bridge is first seen, and is not kept
                // in the card list.
                Card("anchor_left", GridPresentation.AtHeight(rules.Grid.ToWorld(state.Islets[bridge.Islet].Rim), -0.08f),
                    "Bridge start");
            }
            var islet = state.Islets[bridge.Islet];
            var start = GridPresentation.AtHeight(rules.Grid.ToWorld(islet.Rim), -0.22f);
            var end = GridPresentation.AtHeight(rules.Grid.ToWorld(islet.Landing), -0.22f);
            // The spacing between segments shrinks by the overlap. For example, width 2 with
            // overlap 0.25 gives 1.5, so segment i is centred at 1.5 × (i + 0.5) along the bridge.
            var step = (float)(rules.Migration.SegmentWidth * (1.0 - rules.Migration.SegmentOverlap));
            var normal = (end - start).normalized;
            // Built segments plus one frame for a segment in progress (any wood or progress),
            // capped at Segments. For example, 5 segments with 2 built and wood delivered shows 3.
            var visible = Mathf.Min(bridge.Segments,
                bridge.Built + (bridge.Wood > 0 || bridge.Progress > 0.0 ? 1 : 0));
            while (cards.Count < visible)
            {
                var i = cards.Count;
                var point = start + normal * (step * (i + 0.5f));
                cards.Add(Card(i < bridge.Built ? "segment" : "segment_frame", point,
                    "Bridge segment " + i));
            }
            // Every card is re-skinned only when the built count changes. Entries can be null when
            // a sprite is missing.
            if (!built.TryGetValue(bridge.Islet, out var seen) || seen != bridge.Built)
            {
                for (var i = 0; i < cards.Count; i++)
                    if (cards[i] != null) cards[i].Show(props.Building("bridge", i < bridge.Built ? "segment" : "segment_frame"));
                built[bridge.Islet] = bridge.Built;
            }
            // The null appended after the right anchor pushes Count past Segments, so the anchor
            // is placed only once.
            if (bridge.Built == bridge.Segments && cards.Count == bridge.Segments)
            { Card("anchor_right", end + Vector3.up * 0.14f, "Bridge end"); cards.Add(null); }
        }
        foreach (var colony in state.Colonies)
        {
            if (!villages.TryGetValue(colony.Id, out var view))
            {
                // The colony's islet slot must already exist from the loop above.
                var center = slots[colony.Islet].Bounds.center; center.y = 0;
                view = new FarmColonyView(this.root, center, rules, cats, colony, soil);
                villages.Add(colony.Id, view);
            }
            view.Refresh(state, colony, dt);
        }
    }

    public void Draw(Camera camera, float dt, float speed)
    {
        foreach (var village in villages.Values) village.Draw(camera, dt, speed);
    }

    public bool TryIsletBounds(int islet, out Bounds bounds)
    {
        var ok = islet >= 0 && islet < slots.Count && slots[islet] != null;
        bounds = ok ? slots[islet].Bounds : default;
        return ok;
    }

    /// <summary>
    /// Returns the first colony whose islet outline contains the point's x/z, ignoring height, or
    /// -1 if none does.
    /// </summary>
    public int PickColony(FarmState state, Vector3 point)
    {
        foreach (var colony in state.Colonies)
            if (colony.Islet < slots.Count && slots[colony.Islet] != null &&
                IslandBuilder.Contains(slots[colony.Islet].Outline, new Vector2(point.x, point.z)))
                return colony.Id;
        return -1;
    }

    /// <summary>
    /// Five trees at fixed offsets from the islet centre, mirrored on x for west islets. The season
    /// is taken only when the islet is built.
    /// </summary>
    private void Trees(IslandView.IsletInfo info, bool west, FarmState state, int seed)
    {
        var crops = PaintedCropLibrary.LoadRuntime();
        if (crops == null) return;
        var season = FarmSeasons.At(state.SimTime, rules).Season;
        var c = info.Bounds.center; c.y = 0;
        var points = new[] { new Vector3(-2.3f,0,1.7f), new Vector3(2.5f,0,1.6f), new Vector3(2.8f,0,-1.3f), new Vector3(-2.9f,0,-0.2f), new Vector3(0.9f,0,2.1f) };
        var species = new[] { "oak","pine","wildcherry","pine","oak" };
        for (var i = 0; i < points.Length; i++)
        {
            var tree = crops.Tree(species[i]); if (tree == null) continue;
            var image = tree.For(season); if (image?.Sprite == null) continue;
            var card = PaintedPlantCard.Create(root, "Islet " + species[i], crops.Material, null, seed + 71 + i * 13, true);
            var p = points[i]; if (west) p.x = -p.x;
            card.transform.position = c + p;
            // The width floor of 0.01 avoids dividing by zero for a degenerate sprite.
            var aspect = image.Sprite.bounds.size.y / Mathf.Max(0.01f, image.Sprite.bounds.size.x);
            // Scales cycle through 0.75, 0.85, 0.95. Only non-pine trees bend in winter.
            card.Show(image, PaintedPlants.TreeWorldScale * (0.75f + 0.1f * (i % 3)),
                PaintedPlants.TreeBend(season == Season.Winter && species[i] != "pine", aspect));
        }
    }

    /// <summary>
    /// Returns null when the library or the sprite is missing, so callers must accept null cards.
    /// </summary>
    private PaintedCard Card(string state, Vector3 point, string name)
    {
        var look = props?.Building("bridge", state); if (look?.Sprite == null) return null;
        var card = PaintedCard.Create(root, name, props!.Material); card.transform.localPosition = point;
        card.Show(look); return card;
    }

    /// <summary>
    /// Appends the islet framing points to a point set and caches one result each for desktop and
    /// full. The cache is rebuilt when the array reference differs or islets were added. For
    /// example, 10 source points plus 9 frame points give 19. Before any islet exists, the source
    /// is returned as is.
    /// </summary>
    public Vector3[] Merge(Vector3[] source, bool desktop)
    {
        if (!initialized) return source;
        var oldSource = desktop ? desktopSource : fullSource;
        var seen = desktop ? desktopRevision : fullRevision;
        if (oldSource != source || seen != revision)
        {
            var merged = new Vector3[source.Length + frame.Count];
            source.CopyTo(merged, 0); frame.CopyTo(merged, source.Length);
            if (desktop) (desktopSource, desktopMerged, desktopRevision) = (source, merged, revision);
            else (fullSource, fullMerged, fullRevision) = (source, merged, revision);
        }
        return desktop ? desktopMerged : fullMerged;
    }
}
