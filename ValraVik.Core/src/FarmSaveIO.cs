using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ValraVik.Core
{
    // Versioned save migration, backup, load, and validation.
    public static class FarmSaveIO
    {
        // A save on the retired field layout becomes a fresh farm that keeps
        // its coins and appearance seed; any other save is migrated in place.
        public static FarmState LoadFile(string path, FarmRules rules)
        {
            try
            {
                var text = File.ReadAllText(path);
                var root = JObject.Parse(text, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                var versionToken = root["saveVersion"];
                FarmRules.Require(versionToken is
                    { Type: JTokenType.Integer }, "Missing save version.");
                // A version outside the int range throws OverflowException here, which the catch
                // turns into FormatException.
                var original = (int)root["saveVersion"];
                // Versions 1 through 22 whose cells array has exactly 192 entries are on the
                // retired field. FromJson rejects that shape with SaveVersionException, so it has
                // to be handled here, before FromJson runs. A version 23 save never takes this
                // branch, whatever its cell count.
                if (original is >= 1 and < 23 &&
                    root["cells"] is JArray { Count: 192 })
                {
                    // A missing coins field falls back to the starting coins. A value of the wrong
                    // JSON type fails the cast with ArgumentException and surfaces as
                    // FormatException.
                    var legacyCoins = (int?)root["coins"] ?? rules.Start.Coins;
                    FarmRules.Require(legacyCoins >= 0, "Invalid carried coins.");
                    var appearanceSeed = (int?)root["appearanceSeed"] ?? 0;
                    var fresh = FarmState.Create(rules, appearanceSeed, false);
                    fresh.Coins = legacyCoins;
                    BackupThenReplace(path, text, original, fresh);
                    // This is set only after the file has been rewritten, so the copy on disk is
                    // produced before the flag is raised on the returned state.
                    fresh.NewGrid = true;
                    return fresh;
                }
                var state = FromJson(text, rules);
                // FromJson sets WorldExpanded after migrating a legacy world. The migrated state
                // is then written back behind a backup, so the next load starts from the current
                // layout.
                if (state.WorldExpanded)
                    BackupThenReplace(path, text, original, state);
                return state;
            }
            catch (Exception exception) when (exception is JsonException or
                                               ArgumentException or OverflowException)
            {
                // Only JSON, argument and overflow failures are rewrapped. File-system errors such
                // as a missing file or denied access pass through unchanged.
                throw new FormatException("Invalid farm save.", exception);
            }
        }

        // A fresh land of the current layout lives in the same file.
        // Before it replaces the retired shape, the old save is kept
        // once beside the original, numbered only if that name is taken.
        static void BackupThenReplace(string path, string json, int version,
                                      FarmState state)
        {
            // For example, "saves/farm.json" at version 17 is backed up as
            // "saves/farm.v17.bak.json".
            var backupPath = Path.Combine(Path.GetDirectoryName(path) ?? "",
                Path.GetFileNameWithoutExtension(path) +
                ".v" + version + ".bak.json");
            // A backup whose text equals what was just read is left alone, so repeated loads of
            // the same save do not pile up copies. Only a differing backup makes a numbered one.
            if (!File.Exists(backupPath)) File.Copy(path, backupPath);
            else if (File.ReadAllText(backupPath) != json)
            {
                var counter = 1;
                string numbered;
                // The post-increment makes the first candidate ".1", then ".2", and the loop stops
                // at the first free name, e.g. "farm.v17.bak.json.1".
                do numbered = backupPath + "." + counter++;
                while (File.Exists(numbered));
                File.Copy(path, numbered);
            }
            // A new GUID in the temp name keeps two writes beside the same save from sharing a
            // temp file.
            var temp = path + ".grid-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, ToJson(state));
                // The null backup argument keeps File.Replace from making a third copy; the backup
                // was already made above.
                File.Replace(temp, path, null);
            }
            finally
            {
                // The temp file is still here only when writing or replacing failed, because a
                // successful Replace consumes it.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static string ToJson(FarmState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // Work in progress is preserved before the document is written.
            FarmLand.PreserveWorked(state);
            // Because PreserveWorked runs first, calling ToJson changes the state it is given.
            return JsonConvert.SerializeObject(
                state, Formatting.Indented, FarmRules.JsonSettings());
        }

        public static string DemoSummaryToJson(FarmState state, bool completed)
        {
            return JsonConvert.SerializeObject(new
            {
                completed,
                state.ObjectiveIndex,
                state.SimTime,
                state.Stats,
                state.Coins
            }, Formatting.Indented, FarmRules.JsonSettings());
        }

        // Migrates, repairs and validates a save document.
        public static FarmState FromJson(string json, FarmRules rules)
        {
            try
            {
                // A doubled key is rejected rather than letting the later one win, so a repeated
                // field cannot shadow the value the checks read.
                var root = JObject.Parse(json, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                var versionToken = root["saveVersion"];
                FarmRules.Require(versionToken is
                    { Type: JTokenType.Integer }, "Missing save version.");
                var version = (int)root["saveVersion"];
                // One-time migration for saves in the legacy world layout.
                var legacyWorld = FarmWorldMigration.IsLegacyWorld(root, rules);
                // Legacy world migration rewrites the document before the version steps, and those
                // steps then see its output.
                if (legacyWorld)
                    FarmWorldMigration.Migrate(root, rules);
                // an older save still on the retired 192-cell field cannot be
                // migrated here
                if (version < 23 &&
                    root["cells"] is JArray { Count: 192 })
                    throw new SaveVersionException(version);
                // Version 1 on any other layout has no migration path.
                if (version == 1) throw new SaveVersionException(version);
                // Anything above 23 is newer than this loader and is rejected.
                FarmRules.Require(version is >= 2 and <= 23,
                    "Unsupported save version: " + version + ".");
                // Only saves already at version 23 must carry marketSupply, and only under
                // stock-based market rules. Older saves pass without it.
                if (version >= 23 && FarmMarket.StockBased(rules))
                    FarmRules.Require(root["marketSupply"] is JObject, "Missing market supply.");
                if (version == 2)
                {
                    root["avatarOrders"] = new JArray();
                    root["saveVersion"] = 3;
                }
                // version 4 changed per-crop seed defaults
                if (version < 4)
                {
                    var seeds = new JObject();
                    foreach (var crop in rules.Crops)
                        if (crop.Id != rules.Start.Crops[0]) seeds[crop.Id] = 0;
                    root["seeds"] = seeds;
                    root["saveVersion"] = 4;
                }
                if (version < 5)
                {
                    root["workMode"] = (int)WorkMode.Normal;
                    root["saveVersion"] = 5;
                }
                if (version < 6)
                {
                    root["saveVersion"] = 6;
                    // A real save is an ordinary field from the start, never a
                    // forest opening carried down by this migration.
                    root["forestStart"] = false;
                    // Each cell must be a JSON object. Anything else throws InvalidCastException,
                    // which the catch below reports as FormatException.
                    if (root["cells"] is JArray oldCells)
                        foreach (JObject cell in oldCells)
                        {
                            cell["resource"] = JValue.CreateNull();
                            cell["path"] = false;
                            cell["groundLogs"] = 0;
                        }
                    foreach (var item in new[] { "wood", "firewood", "stone" })
                    {
                        if (root["inventory"] is JObject inventory &&
                            inventory[item] == null) inventory[item] = 0;
                        if (root["stats"] is JObject stats && stats[item] == null)
                            stats[item] = JObject.FromObject(new CropStats(),
                                JsonSerializer.Create(FarmRules.JsonSettings()));
                    }
                }
                if (version < 7)
                {
                    root["saveVersion"] = 7;
                    root["buildings"] = new JArray();
                    root["nextBuildingId"] = 1;
                    if (root["cells"] is JArray cells7)
                        foreach (JObject cell in cells7)
                        {
                            cell["buildingId"] = JValue.CreateNull();
                            cell["walkCount"] = 0;
                        }
                }
                // the retired harvester and weeder jobs become Farmer
                if (root["brain"]?["cats"] is JObject cats)
                    foreach (var cat in cats.Properties())
                    {
                        var job = cat.Value["job"];
                        // This is not gated on version, so it also rewrites current saves.
                        // Integers 2 and 3 and either name in any letter case all become the
                        // string Farmer.
                        if (job is { Type: JTokenType.Integer } && ((int)job is 2 or 3)
                            || job is { Type: JTokenType.String } &&
                               (string.Equals((string)job, "harvester",
                                    StringComparison.OrdinalIgnoreCase) ||
                                string.Equals((string)job, "weeder",
                                    StringComparison.OrdinalIgnoreCase)))
                            cat.Value["job"] = "Farmer";
                    }
                // The steps are not in numeric order, with v17 before v12, v11 and v16. Each tests
                // only the original version and writes its own fields, so order matters only where
                // a step reads what another created, as v12 does with the buildings array from the
                // v7 step.
                if (version < 10 && root["helpers"] is JArray oldHelpers)
                    foreach (JObject helper in oldHelpers) helper["wet"] = 0;
                if (version < 13)
                {
                    root["friendships"] = new JObject();
                    root["friendshipDay"] = -1;
                }
                if (version < 14 && root["cells"] is JArray oldFallow)
                    foreach (JObject cell in oldFallow) cell["fallow"] = false;
                // v15 adds cell damage and helper injuries
                if (version < 15)
                {
                    if (root["cells"] is JArray oldDamage)
                        foreach (JObject cell in oldDamage)
                            cell["damaged"] = false;
                    if (root["helpers"] is JArray oldPain)
                        foreach (JObject helper in oldPain)
                        {
                            helper["hurt"] = 0;
                            helper["hurtMinutes"] = 0;
                        }
                }
                // v17 adds the care clock, the village migration, islets and
                // colonies, and the time each ready crop became ready
                if (version < 17)
                {
                    // The care clock starts at the saved sim time, or 0 when simTime is missing.
                    root["lastCareTime"] = (double?)root["simTime"] ?? 0d;
                    root["migrationHour"] = -1;
                    root["migrationDay"] = -1;
                    root["migrationWoodBudget"] = 0;
                    root["migrationWoodTaken"] = 0;
                    root["islets"] = new JArray();
                    root["bridges"] = new JArray();
                    root["colonies"] = new JArray();
                    // A crop already ready counts as ready since the saved sim time, and any other
                    // gets -1. Validate requires readySince to lie between -1 and the sim time.
                    if (root["cells"] is JArray oldReady)
                        foreach (var cell in oldReady)
                            if (cell["crop"] is JObject oldCrop)
                                oldCrop["readySince"] = (bool?)oldCrop["ready"] == true
                                    ? (double?)root["simTime"] ?? 0d : -1d;
                    // unhappiness arrived with colonies
                    if (root["helpers"] is JArray oldColonists)
                        foreach (JObject helper in oldColonists)
                        {
                            helper["discontent"] = 0;
                            helper["migrationHours"] = 0;
                            helper["unhappyHours"] = 0;
                        }
                }
                // v12 adds food: a stew stock and portions on buildings
                if (version < 12)
                {
                    if (root["inventory"] is JObject inv12 && inv12["stew"] == null)
                        inv12["stew"] = 0;
                    if (root["stats"] is JObject stats12 && stats12["stew"] == null)
                        stats12["stew"] = JObject.FromObject(new CropStats(),
                            JsonSerializer.Create(FarmRules.JsonSettings()));
                    // For a save older than 7 this is the empty array the v7 step created.
                    if (root["buildings"] is JArray oldBuildings12)
                        foreach (JObject building in oldBuildings12)
                            building["portions"] = 0;
                }
                // v11 adds visitors; the retired migrant clock is replaced and
                // nobody carries over the wrong kind of arrival
                if (version < 11)
                {
                    root["hiring"] = false;
                    root["nextVisitorTime"] = -1;
                    root["visitorIndex"] = 0;
                    root["visitorsTurnedAway"] = 0;
                    root["lastTurnedAwayDay"] = -1;
                    root.Remove("nextMigrantDay");
                    if (root["helpers"] is JArray oldHelpers11)
                        foreach (JObject helper in oldHelpers11)
                        {
                            helper["visitor"] = false;
                            helper["leaving"] = false;
                        }
                }
                // v16 adds the homestead
                if (version < 16)
                    root["house"] = JObject.FromObject(HouseState.Create(rules),
                        JsonSerializer.Create(FarmRules.JsonSettings()));
                // v19 gives the tutorial an ordered opening. Farms already on
                // the book are established, so they are marked finished rather
                // than walked through fields they planted months ago.
                if (version < 19 && root["tutorial"] is JObject)
                    root["tutorial"] = JObject.FromObject(
                        new TutorialState { Finished = true },
                        JsonSerializer.Create(FarmRules.JsonSettings()));
                if (version < 20)
                    root["wildlife"] = JObject.FromObject(new WildlifeSave(),
                        JsonSerializer.Create(FarmRules.JsonSettings()));
                if (version < 21)
                {
                    root["playerRemoved"] = new JArray();
                    root["ownedCells"] = new JArray();
                }
                // v22 adds plots and gardens; earlier parcel purchases carry
                // over as plot land purchases.
                if (version < 22)
                {
                    root["plots"] = new JArray();
                    root["nextPlotId"] = 1;
                    // parcelPurchases is copied, not removed, and 0 is used when it is absent.
                    root["plotLandPurchases"] = (int?)root["parcelPurchases"] ?? 0;
                    root["gardens"] = new JArray();
                    root["plotClearing"] = new JArray();
                }
                // every earlier step has run; the document is now current
                root["saveVersion"] = 23;
                // This step runs after saveVersion is already 23 because every step tests version,
                // the number read before any migration, and never the rewritten field. The same
                // original number decides FarmHomes.Migrate after Validate.
                if (version < 9)
                {
                    root["waitingArrivals"] = 0;
                    root["lastNoBedsDay"] = 0;
                    if (root["helpers"] is JArray colonists9)
                        foreach (JObject helper in colonists9)
                        {
                            helper["home"] = 0;
                            helper["arriving"] = false;
                        }
                }
                var state = root.ToObject<FarmState>(
                    JsonSerializer.Create(FarmRules.JsonSettings()));
                // work in progress is preserved on the worked cells
                FarmLand.PreserveWorked(state);
                // A building without a positive footprint gets 3x3 as a hut, 2x2 as a campfire, or
                // its rule's footprint. A type with no rule keeps the bad footprint for later
                // checks.
                if (state?.Buildings != null)
                    foreach (var building in state.Buildings)
                        if (building != null &&
                            (building.FootprintW <= 0 || building.FootprintH <= 0))
                        {
                            if (building.Type == "hut")
                            {
                                building.FootprintW = 3;
                                building.FootprintH = 3;
                            }
                            else if (building.Type == "campfire")
                            {
                                building.FootprintW = 2;
                                building.FootprintH = 2;
                            }
                            else if (rules.Building(building.Type) is { } rule)
                            {
                                building.FootprintW = rule.Footprint.W;
                                building.FootprintH = rule.Footprint.H;
                            }
                        }
                if (state?.Buildings != null)
                    foreach (var table in state.Buildings)
                        if (table?.Type == "table" && table.Plates == null)
                        {
                            // The count is checked before conversion because ServePlates receives
                            // it directly. A table that already has Plates is left untouched.
                            FarmRules.Require(
                                table.Portions >= 0 && table.Portions <= rules.Cooking.TablePortions,
                                "Invalid table portions.");
                            // a table saved with a portion count is served as
                            // plates of its dish
                            FarmKitchen.ServePlates(rules, table, table.Dish,
                                table.Portions);
                        }
                // This runs before the rule items are added below, while the catalogue is still as
                // saved. Only an inventory with the seven original ids, stats keyed the same way
                // and no unknown id is widened to every item in AllItems, crops included.
                ExpandLookFourCatalogue(state, rules);
                foreach (var item in rules.Items)
                {
                    if (state?.Inventory != null && !state.Inventory.ContainsKey(item.Id))
                        state.Inventory.Add(item.Id, 0);
                    if (state?.Stats != null && !state.Stats.ContainsKey(item.Id))
                        state.Stats.Add(item.Id, new CropStats());
                }
                if (state != null && state.TreeSeeds == null)
                    state.TreeSeeds = new SortedDictionary<string, int>(StringComparer.Ordinal);
                // This pairs with the v4 step, so the first starting crop gets rules.Start.Seeds,
                // not 0. With no starting crops nothing is added.
                if (state?.Seeds != null && rules.Start.Crops.Count > 0 &&
                    !state.Seeds.ContainsKey(rules.Start.Crops[0]))
                    state.Seeds.Add(rules.Start.Crops[0], rules.Start.Seeds);
                // Wildflowers and perennials get zero entries everywhere so Validate's exact
                // dictionary counts hold.
                foreach (var crop in rules.Crops)
                    if (crop.Wildflower || crop.Perennial)
                    {
                        if (state?.Inventory != null && !state.Inventory.ContainsKey(crop.Id))
                            state.Inventory.Add(crop.Id, 0);
                        if (state?.Stats != null && !state.Stats.ContainsKey(crop.Id))
                            state.Stats.Add(crop.Id, new CropStats());
                        if (state?.Seeds != null && !state.Seeds.ContainsKey(crop.Id))
                            state.Seeds.Add(crop.Id, 0);
                    }
                // Grid size always comes from the rules, whatever the save holds. RepairBuiltLand
                // and the quarry checks index cells by it.
                state.Width = rules.Grid.Width;
                state.Height = rules.Grid.Height;
                // restore each orchard trunk now that fruiting types exist
                FarmProducers.PlantOrchard(state, rules);
                state.Lots ??= new SortedDictionary<int, LotState>();
                FarmPlotIndex.Validate(state, rules);
                // worlds saved before lots are marked as legacy lots and moved
                // onto the plot index
                FarmLots.MarkLegacyLots(state, rules);
                FarmPlotIndex.Migrate(state, rules);
                FarmMigration.EnsureIslets(state, rules);
                // after a legacy world is migrated, each colony's cats stand at
                // their islet's landing and the world is marked expanded
                if (legacyWorld)
                {
                    foreach (var colonyState in state.Colonies)
                        if (colonyState.Islet >= 0 && colonyState.Islet < state.Islets.Count)
                            foreach (var cat in colonyState.Cats)
                                cat.Position = state.Islets[colonyState.Islet].Landing;
                    state.WorldExpanded = true;
                }
                // before reconciliation, so stock agrees with what survives
                FarmSocial.DropOrphans(state);
                // Every repair runs before Validate. Validate rejects rather than repairs, apart
                // from filling in a missing ClearOut and empty packs.
                FarmMigration.Repair(state, rules);
                RepairWeeds(state, rules);
                ReconcileStats(state, rules);
                RepairBuiltLand(state, rules);
                FarmWear.Sanitize(state);
                FarmLand.Settle(state, rules);
                // Pond caches, quarry sharing, zone ids and brain data are built only after
                // Validate has accepted the indices they use.
                Validate(state, rules);
                // finished ponds cache what they cover
                foreach (var building in state.Buildings)
                    if (FarmPonds.Is(building.Type) && building.Stage == BuildingStage.Done)
                        FarmPonds.Cache(state, rules, building);
                // quarry cells store the anchor edge; hydrate full refs
                foreach (var cell in state.Cells)
                    if (cell.Resource?.Anchor is { } anchor)
                        cell.Resource = state.Cells[anchor].Resource;
                // A cell listed by several zones ends with the id of the last of them.
                foreach (var zone in state.Zones)
                    foreach (var index in zone.Cells)
                        state.Cells[index].ZoneId = zone.Id;
                BrainPersistence.Load(state, rules);
                // These are rebuilt with an ordinal comparer whatever the deserializer produced,
                // so key order and lookups do not depend on culture.
                state.Inventory = new SortedDictionary<string, int>(state.Inventory, StringComparer.Ordinal);
                state.SaleMarks = new SortedDictionary<string, int>(state.SaleMarks, StringComparer.Ordinal);
                state.Seeds = new SortedDictionary<string, int>(state.Seeds, StringComparer.Ordinal);
                state.Stats = new SortedDictionary<string, CropStats>(state.Stats, StringComparer.Ordinal);
                state.UnlockedCrops = new SortedSet<string>(
                    state.UnlockedCrops, StringComparer.Ordinal);
                // Helpers are kept in ascending id order.
                state.Helpers.Sort((a, b) => a.Id.CompareTo(b.Id));
                if (version < 9) FarmHomes.Migrate(state, rules);
                FarmHomes.Reconcile(state, rules);
                FarmFence.DeriveSides(state);
                // claims are transient: after a load nobody holds anything
                foreach (var cell in state.Cells) cell.ClaimedBy = -1;
                foreach (var helper in state.Helpers)
                {
                    helper.Task = null;
                    helper.Phase = HelperPhase.Free;
                    // Activity is derived from the load: wood gives CarryingWood and any other
                    // load CarryingCrop.
                    helper.Activity = helper.Carrying == null ? Activity.Idle
                        : helper.Carrying.CropId == "wood"
                            ? Activity.CarryLog : Activity.Carry;
                    helper.IdleTimer = helper.PhaseTimer = 0;
                    FarmAnimals.Restore(state, helper);
                    // A fishing helper overrides the phase and activity just reset, depending on
                    // whether it is already at its spot.
                    if (helper.Fishing != null)
                    {
                        helper.Phase = helper.Fishing.AtSpot ? HelperPhase.Fishing
                            : HelperPhase.ToFishing;
                        helper.Activity = helper.Fishing.AtSpot ? Activity.Idle
                            : Activity.Walk;
                    }
                }
                // Queued events are not carried across a load.
                state.Events.Clear();
                return state;
            }
            catch (Exception exception) when (exception is JsonException or
                                               ArgumentException or OverflowException or
                                               InvalidCastException)
            {
                throw new FormatException("Invalid farm save.", exception);
            }
        }

        static bool ValidVector(Vec2 v)
        {
            return FarmRules.Finite(v.X) && FarmRules.Finite(v.Y);
        }

        static void ExpandLookFourCatalogue(FarmState state, FarmRules rules)
        {
            var old = new[] { "carrot", "lettuce", "pumpkin", "hay", "wood", "firewood", "stone" };
            if (state?.Inventory == null || state.Stats == null ||
                state.Inventory.Count != state.Stats.Count ||
                !Enumerable.All(old, id => state.Inventory.ContainsKey(id) &&
                    state.Stats.ContainsKey(id)) ||
                !Enumerable.All(state.Inventory.Keys,
                    id => state.Stats.ContainsKey(id) &&
                        (old.Contains(id) || rules.Items.Exists(item => item.Id == id))))
                return;
            foreach (var item in rules.AllItems)
                if (!state.Inventory.ContainsKey(item.Id))
                {
                    state.Inventory.Add(item.Id, 0);
                    state.Stats.Add(item.Id, new CropStats());
                }
        }

        // "lo-hi" with lo < hi, in the same form the social pair keys use
        static bool ValidPair(string key)
        {
            // "3-7" passes, and "7-3" fails lo < hi. "+3-7" and " 3-7" fail because
            // NumberStyles.None allows no sign or whitespace. A null key, one without a dash, or
            // one starting with a dash fails dash > 0. The comparison with FarmSocial.Key rejects
            // any other spelling of the same pair.
            var dash = key?.IndexOf('-') ?? -1;
            return dash > 0 &&
                int.TryParse(key.Substring(0, dash), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var lo) &&
                int.TryParse(key.Substring(dash + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var hi) &&
                lo < hi && FarmSocial.Key(lo, hi) == key;
        }

        // a crop can be grown once unlocked, and wildflowers always
        static bool Growable(FarmState s, FarmRules r, string cropId)
        {
            return s.UnlockedCrops.Contains(cropId) || r.Crop(cropId)?.Wildflower == true;
        }

        // a save older or newer than the rules, or one hand-edited, must still
        // arrive on the current ground rather than mark tiles outside it
        static void RepairBuiltLand(FarmState s, FarmRules r)
        {
            var start = s.StartPatch(r);
            for (var index = 0; index < s.Cells.Count; index++)
            {
                var cell = s.Cells[index];
                // Cells are row-major: with width 40, index 85 is x 5, y 2.
                var x = index % r.Grid.Width;
                var y = index / r.Grid.Width;
                // Built cells the rules no longer build on become untilled clear ground with no
                // weeds, crop or plan.
                if (cell.Land != Land.Built || r.IsBuilt(x, y)) continue;
                cell.Land = Land.Clear;
                cell.Soil = Soil.Untilled;
                cell.Weeds = false;
                cell.WeedTimer = 0;
                cell.Crop = null;
                cell.Plan = null;
                // This matches Validate's tally, which counts clear cells outside the start patch
                // as claimed.
                if (!start.Contains(x, y)) s.ClaimedCount++;
                // the withdrawn cell is recorded as owned land
                s.OwnedCells.Add(index);
            }
        }

        // a clear cell under a crop or building holds no weeds, and standing
        // weeds have at least a full timer
        static void RepairWeeds(FarmState s, FarmRules r)
        {
            foreach (var cell in s.Cells)
            {
                // Only clear land is touched. Other land must already have no weeds, a zero timer
                // and no crop, or Validate rejects it.
                if (cell.Land != Land.Clear) continue;
                // Under a crop, weeds and timer are always cleared. Under a building alone they
                // are cleared only when weeds stand, so a weed-free building cell keeps its
                // running timer.
                if (cell.Crop != null || cell.BuildingId != null)
                {
                    if (cell.Crop != null || cell.Weeds)
                    {
                        cell.Weeds = false;
                        cell.WeedTimer = 0;
                    }
                }
                else if (cell.Weeds && cell.WeedTimer < r.Weeds.Seconds)
                    cell.WeedTimer = r.Weeds.Seconds;
            }
        }

        // Stored is rebuilt from what the farm holds, has used and has
        // invested; what is carried or lies on the ground counts as harvested
        // but not yet stored.
        static void ReconcileStats(FarmState s, FarmRules r)
        {
            foreach (var item in r.AllItems)
            {
                if (s.Stats == null || s.Inventory == null ||
                    !s.Stats.TryGetValue(item.Id, out var stat) || stat == null ||
                    !s.Inventory.ContainsKey(item.Id)) continue;
                // Negative stock is clamped to 0 before it is summed.
                if (s.Inventory[item.Id] < 0) s.Inventory[item.Id] = 0;
                // nothing real is negative, and a hand-edited header says what it
                // likes: clamping rather than rejecting keeps an old save loading
                stat.Eaten = Math.Max(0, stat.Eaten);
                stat.Sold = Math.Max(0, stat.Sold);
                stat.Delivered = Math.Max(0, stat.Delivered);
                // Carried loads, and for wood also logs on the ground, count as harvested but not
                // stored.
                var uncounted = FarmCarry.Carried(s, item.Id, plainOnly: true) +
                    (item.Id == "wood"
                        ? s.Cells.Sum(c => (long)c.GroundLogs) : 0);
                var items = s.Inventory[item.Id] + stat.Eaten + stat.Sold +
                    stat.Delivered + BuildingSaveValidation.Invested(s, item.Id) +
                    (item.Id == "wood" ? FarmMigration.Invested(s) : 0);
                // For example, 5 in stock, 2 eaten, 3 sold, 0 delivered and 4 invested give Stored
                // 14. With 1 carried, Harvested is 15; for wood with 2 ground logs as well, it is
                // 17.
                stat.Stored = (long)items;
                stat.Harvested = stat.Stored + uncounted;
            }
        }

        // The reusable loader path runs this before trusting an imported file.
        static void Validate(FarmState s, FarmRules r)
        {
            FarmRules.Require(s.ProducerNotes != null &&
                s.ProducerNotes.All(kind => kind == "juice" || kind == "jam" ||
                    kind == "bread" || kind == "pie"), "Invalid producer notes.");
            FarmAchievements.ValidateSave(s, r);
            FarmSimulation.ValidateMerchantSave(s, r);
            FarmRules.Require(s != null && s.SaveVersion == 23 &&
                Enum.IsDefined(typeof(WorkMode), s.WorkMode) &&
                FarmRules.Finite(s.SimTime) && s.SimTime >= 0 && s.Coins >= 0,
                "Invalid save header.");
            FarmRules.Require(s.WorkSchedule != null, "Missing work schedule.");
            s.WorkSchedule.Validate();
            FarmRules.Require(s.Friendships != null && s.FriendshipDay >= -1 &&
                s.Friendships.All(p => FarmRules.Finite(p.Value) &&
                    p.Value >= -100 && p.Value <= 100 && ValidPair(p.Key)),
                "Invalid friendships.");
            FarmRules.Require(s.WaitingArrivals >= 0 &&
                FarmRules.Finite(s.NextVisitorTime) && s.VisitorIndex >= 0 &&
                s.VisitorsTurnedAway >= 0 && s.LastNoBedsDay >= 0 &&
                s.LastNoBedsDay <= FarmClock.At(s.SimTime, r).DayIndex, "Invalid arrival state.");
            // There must be exactly one seed entry per crop, so an unknown crop key breaks the
            // count.
            FarmRules.Require(s.Seeds != null && s.Seeds.Count == r.Crops.Count &&
                r.Crops.All(c => s.Seeds.TryGetValue(c.Id, out var seeds) && seeds >= 0),
                "Invalid seed stock.");
            FarmRules.Require(s.TreeSeeds != null &&
                s.TreeSeeds.All(p => r.Tree(p.Key) != null && p.Value >= 0), "Invalid tree seed stock.");
            FarmRules.Require((s.FurrowDirection is 1 or 2) &&
                s.Cells.All(c => c.Furrows is >= 0 and <= 2), "Invalid furrows.");
            // The index may equal the objective count, one past the last objective.
            FarmRules.Require(s.ObjectiveIndex >= 0 && s.ObjectiveIndex <= r.Objectives.Count,
                "Invalid objective index.");
            FarmRules.Require(s.ClaimedCount >= 0 && s.ClaimedCount <= r.Grid.Width * r.Grid.Height,
                "Invalid claimed count.");
            FarmLand.Validate(s, r);
            FarmRules.Require(s.Inventory != null && s.Stats != null &&
                s.Inventory.Count == r.Crops.Count + r.Items.Count &&
                s.Stats.Count == r.Crops.Count + r.Items.Count &&
                r.AllItems.All(c => s.Inventory.ContainsKey(c.Id) && s.Stats.ContainsKey(c.Id)),
                "Invalid item dictionaries.");
            FarmRules.Require(s.UnlockedCrops != null && s.UnlockedCrops.Count > 0 &&
                s.UnlockedCrops.All(id => r.Crop(id) != null), "Unknown unlocked crop.");
            FarmRules.Require(s.Cells != null &&
                s.Cells.Count == r.Grid.Width * r.Grid.Height &&
                s.Cells.All(c => c != null), "Invalid cells.");
            // A missing ClearOut is accepted as empty rather than rejected.
            if (s.ClearOut == null) s.ClearOut = new SortedSet<int>();
            FarmRules.Require(
                s.ClearOut.All(i => i >= 0 && i < s.Cells.Count), "Invalid field removal.");
            FarmRules.Require(s.PlayerRemoved != null &&
                s.PlayerRemoved.All(i => i >= 0 && i < s.Cells.Count) &&
                s.OwnedCells != null &&
                s.OwnedCells.All(i => i >= 0 && i < s.Cells.Count), "Invalid saved land cells.");
            MigrationSaveValidation.Validate(s, r);
            BuildingSaveValidation.Validate(s, r);
            FarmPonds.ValidateSave(s, r);
            FarmWildlife.ValidateSave(s, r);
            FarmLots.Validate(s, r);
            FarmPlotIndex.Validate(s, r);
            FarmAnimals.Validate(s, r);
            FarmRules.Require(!s.SmallStart || r.Start.Small != null,
                "Small start without its rules.");
            FarmTutorial.Validate(s);
            var patch = s.StartPatch(r);
            var claimed = 0;
            for (var index = 0; index < s.Cells.Count; index++)
            {
                var cell = s.Cells[index];
                var x = index % r.Grid.Width;
                var y = index / r.Grid.Width;
                FarmRules.Require(Enum.IsDefined(typeof(Land), cell.Land) &&
                    Enum.IsDefined(typeof(Soil), cell.Soil), "Invalid land or soil.");
                // Built land must match the rules cell for cell, and the starting patch holds only
                // clear or built land.
                FarmRules.Require((cell.Land == Land.Built) == r.IsBuilt(x, y) &&
                    (!patch.Contains(x, y) || cell.Land is Land.Clear or Land.Built),
                    "Invalid built land or starting patch.");
                // Claimed land and clear land outside the start patch both count toward
                // ClaimedCount.
                if (cell.Land == Land.Claimed ||
                    (cell.Land == Land.Clear && !patch.Contains(x, y)))
                    claimed++;
                FarmRules.Require(FarmRules.Finite(cell.WeedTimer) && cell.WeedTimer >= 0 &&
                    (cell.Land == Land.Clear ||
                     (!cell.Weeds && cell.WeedTimer == 0 && cell.Crop == null &&
                      cell.Soil == Soil.Untilled)),
                    "Invalid land contents.");
                // a small tolerance absorbs floating-point drift in the timer
                FarmRules.Require(cell.Land != Land.Clear || cell.Weeds ==
                    (cell.WeedTimer + 0.00000001 >= r.Weeds.Seconds),
                    "Invalid weeds timer.");
                FarmRules.Require(cell.Plan == null ||
                    (Growable(s, r, cell.Plan) &&
                     cell.Land is Land.Clear or Land.Claimed),
                    "Invalid plan.");
                // A cell holds 0 to 3 ground logs. On built land they are allowed only under a
                // tree whose stage is below 0.
                FarmRules.Require(cell.GroundLogs is >= 0 and <= 3 &&
                    (cell.GroundLogs == 0 ||
                     cell.Land == Land.Claimed || cell.Land == Land.Clear ||
                     (cell.Land == Land.Built &&
                      cell.Resource?.Kind == ResourceKind.Tree &&
                      cell.Resource.Stage < 0)),
                    "Invalid ground logs.");
                FarmRules.Require(!cell.Path || (cell.Land == Land.Clear && cell.Resource == null &&
                        cell.GroundLogs == 0 && cell.Crop == null && cell.Plan == null &&
                        !cell.Weeds && cell.WeedTimer == 0 &&
                        cell.Soil == Soil.Untilled),
                    "Invalid path contents.");
                if (cell.Resource?.Anchor is { } anchor)
                {
                    FarmRules.Require(cell.Resource.Kind == ResourceKind.Quarry && anchor >= 0,
                        "Invalid quarry footprint.");
                    // With width 40, anchor 82 gives ax 2 and ay 2, so the footprint is cells 82,
                    // 83, 122 and 123. The ax + 1 and ay + 1 bounds keep the 2x2 block on the
                    // grid.
                    var ax = anchor % s.Width;
                    var ay = anchor / s.Width;
                    FarmRules.Require(ax + 1 < s.Width && ay + 1 < s.Height &&
                        x >= ax && x <= ax + 1 && y >= ay && y <= ay + 1, "Invalid quarry footprint.");
                    for (var dy = 0; dy < 2; dy++)
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var part = s.Cells[anchor + dy * s.Width + dx].Resource;
                            FarmRules.Require(part != null && part.Kind == ResourceKind.Quarry &&
                                part.Anchor == anchor && part.Stage == cell.Resource.Stage &&
                                part.Hits == cell.Resource.Hits,
                                "Incomplete quarry footprint.");
                        }
                }
                if (cell.Resource != null)
                {
                    var resource = cell.Resource;
                    // Only trees may reach stage -1, and then with no hits. Pine, oak and
                    // wildcherry are accepted even without a tree rule.
                    FarmRules.Require((cell.Land == Land.Built || cell.Land == Land.Wild ||
                             cell.Land == Land.Claimed || cell.Land == Land.Clear) &&
                            Enum.IsDefined(typeof(ResourceKind), resource.Kind) &&
                            resource.Stage <= 2 &&
                            resource.Stage >= (resource.Kind == ResourceKind.Tree ? -1 : 0) &&
                            resource.Hits >= 0 && resource.Hits < resource.HitLimit &&
                            (resource.Stage != -1 || resource.Hits == 0) &&
                            FarmRules.Finite(resource.GrowthTimer) && resource.GrowthTimer >= 0 &&
                            FarmRules.Finite(resource.FruitCooldown) && resource.FruitCooldown >= 0 &&
                            (resource.Kind == ResourceKind.Quarry
                                ? resource.Type == "quarry"
                                : resource.Type is "pine" or "oak" or "wildcherry" ||
                                  r.Tree(resource.Type) != null),
                        "Invalid resource.");
                }
                if (cell.Crop != null)
                {
                    var crop = r.Crop(cell.Crop.CropId);
                    var state = cell.Crop;
                    FarmRules.Require(crop != null && Growable(s, r, state.CropId) &&
                        cell.Soil == Soil.Tilled && cell.Land == Land.Clear &&
                        !cell.Weeds && cell.WeedTimer == 0,
                        "Invalid planted crop.");
                    // A crop is ready exactly at its last stage, and then it is unwatered with
                    // zero progress. Only perennials at or past the regrow stage may be regrowing.
                    FarmRules.Require(FarmRules.Finite(state.ReadySince) && state.ReadySince >= -1 &&
                        state.ReadySince <= s.SimTime && FarmRules.Finite(state.WaterAge) && state.WaterAge >= 0 &&
                        state.WaterAge < crop.StageSeconds * r.Weather.Growth.WaterStageDuration &&
                        FarmRules.Finite(state.Progress) && state.Progress >= 0 &&
                        state.Progress < FarmProducers.StageSeconds(state, crop) &&
                        state.Stage >= 0 && state.Stage <= crop.Stages &&
                        state.Ready == (state.Stage == crop.Stages) &&
                        (!state.Regrowing || (crop.Perennial && state.Stage >= crop.RegrowStage)) &&
                        (!state.Ready || (!state.Watered && state.Progress == 0)) &&
                        FarmRules.Finite(state.TendedUntil) && state.TendedUntil >= 0,
                        "Invalid crop growth.");
                }
            }
            FarmRules.Require(claimed == s.ClaimedCount, "Claimed count does not match land.");
            // Helper 0 must exist and ids must be unique. Colony cats are checked alongside
            // helpers below.
            FarmRules.Require(s.Helpers != null && s.Helpers.Count > 0 &&
                s.Helpers.All(h => h != null) &&
                s.Helpers.Select(h => h.Id).Distinct().Count() == s.Helpers.Count &&
                s.Helpers.Any(h => h.Id == 0), "Invalid helpers.");
            foreach (var helper in s.Helpers.Concat(s.Colonies.SelectMany(c => c.Cats)))
            {
                // Facing must be a unit vector within 0.001, and wetness lies between 0 and 1.
                FarmRules.Require(helper.Home >= 0 && helper.Id >= 0 && helper.Id < int.MaxValue &&
                    ValidVector(helper.Position) && ValidVector(helper.Facing) &&
                    Math.Abs(helper.Facing.Length() - 1) < 0.001 &&
                    Enum.IsDefined(typeof(HelperFocus), helper.Focus) &&
                    FarmRules.Finite(helper.Energy) && helper.Energy >= 0 &&
                    helper.Energy <= r.Helper.EnergyMax &&
                    FarmRules.Finite(helper.Wet) && helper.Wet is >= 0 and <= 1 &&
                    FarmRules.Finite(helper.Hurt) && helper.Hurt >= 0 &&
                    FarmRules.Finite(helper.HurtMinutes) && helper.HurtMinutes >= 0 &&
                    helper.Side is >= 0 and <= 2,
                    "Invalid helper.");
                // A wood load holds at most 2.
                FarmRules.Require(helper.Carrying == null ||
                    (r.Item(helper.Carrying.CropId) != null && helper.Carrying.Count > 0 &&
                     (helper.Carrying.CropId != "wood" || helper.Carrying.Count <= 2)),
                    "Invalid carried load.");
                helper.Pack ??= new List<CarryingState>();
                // A pack may hold entries only while something is carried, and always fewer than
                // CarrySlots.
                FarmRules.Require(helper.Pack.Count < r.Helper.CarrySlots &&
                    (helper.Pack.Count == 0 || helper.Carrying != null) &&
                    helper.Pack.All(p => p != null && r.Item(p.CropId) != null && p.Count > 0),
                    "Invalid carried pack.");
            }
            FarmFence.Validate(s);
            // A must be above 0, so helper 0 never appears in a pair. A must be below B, and each
            // pair appears once.
            FarmRules.Require(s.Resolutions != null && s.Sulks != null &&
                s.Resolutions.All(p => p != null && p.A > 0 && p.A < p.B &&
                    s.Helpers.Any(h => h.Id == p.A) && s.Helpers.Any(h => h.Id == p.B) &&
                    FarmRules.Finite(p.Since) && p.Since >= 0 && p.Since <= s.SimTime) &&
                s.Resolutions.Select(p => FarmSocial.Key(p.A, p.B)).Distinct().Count() ==
                    s.Resolutions.Count &&
                s.Sulks.All(p => p != null && p.A > 0 && p.A < p.B &&
                    s.Helpers.Any(h => h.Id == p.A) && s.Helpers.Any(h => h.Id == p.B) &&
                    FarmRules.Finite(p.Until) && p.Until >= 0) &&
                s.Sulks.Select(p => FarmSocial.Key(p.A, p.B)).Distinct().Count() ==
                    s.Sulks.Count, "Invalid resolutions or sulks.");
            // There are at most 12 orders. A VisitCat order has CellIndex -1 and names an existing
            // helper; every other kind names a cell on the grid.
            FarmRules.Require(s.AvatarOrders != null && s.AvatarOrders.Count <= FarmSimulation.AvatarQueueLimit &&
                s.AvatarOrders.All(o => o != null &&
                    Enum.IsDefined(typeof(AvatarOrderKind), o.Kind) &&
                    (o.Kind == AvatarOrderKind.VisitCat
                        ? o.CellIndex == -1 &&
                          s.Helpers.Any(h => h.Id == o.TargetHelperId)
                        : o.CellIndex >= 0 && o.CellIndex < s.Cells.Count) &&
                    (o.Kind != AvatarOrderKind.Plant ||
                     s.UnlockedCrops.Contains(o.CropId ?? ""))),
                "Invalid avatar orders.");
            // Each zone lists 1 to 256 distinct cells. As CreateZone enforces, a Sow zone names an
            // unlocked crop and the other kinds leave CropId null.
            FarmRules.Require(s.NextZoneId > 0 && s.Zones != null &&
                s.Zones.Count <= r.Zones.MaxActive &&
                s.Zones.Select(z => z.Id).Distinct().Count() == s.Zones.Count &&
                s.Zones.All(z => Enum.IsDefined(typeof(ZoneKind), z.Kind) &&
                    (z.Kind == ZoneKind.Sow ? s.UnlockedCrops.Contains(z.CropId ?? "") : z.CropId == null) &&
                    z.Cells != null && z.Cells.Count > 0 && z.Cells.Count <= 256 &&
                    z.Cells.All(i => i >= 0 && i < s.Cells.Count) &&
                    z.Cells.Distinct().Count() == z.Cells.Count),
                "Invalid zones.");
            FarmHouse.Validate(s, r);
            foreach (var item in r.AllItems)
            {
                var stat = s.Stats[item.Id];
                var uncounted = FarmCarry.Carried(s, item.Id, plainOnly: true) +
                    (item.Id == "wood"
                        ? s.Cells.Sum(c => (long)c.GroundLogs) : 0);
                // This is the same formula ReconcileStats applies. The decimal cast makes the sum
                // decimal, so large counters cannot wrap before the comparison.
                FarmRules.Require(s.Inventory[item.Id] >= 0 &&
                    stat != null && stat.Harvested >= 0 && stat.Stored >= 0 &&
                    stat.Eaten >= 0 && stat.Sold >= 0 &&
                    stat.Delivered >= 0 &&
                    stat.Harvested - stat.Stored == uncounted &&
                    stat.Stored == (decimal)s.Inventory[item.Id] + stat.Eaten +
                        stat.Sold + stat.Delivered +
                        BuildingSaveValidation.Invested(s, item.Id) +
                        (item.Id == "wood" ? FarmMigration.Invested(s) : 0), "Invalid item accounting: " + item.Id);
            }
        }
    }
}
