using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// <summary>
    /// Adds glows, paint layers, goods, plates or campfire strips to one building card, chosen by
    /// its key. Create wires them up, and the Tick and Show methods drive them each frame.
    /// </summary>
    public sealed class PaintedBuildingView : MonoBehaviour
    {
        /// <summary>
        /// How far the door point is pulled toward the camera, in world units.
        /// </summary>
        public const float DoorFront = 0.06f;
        private readonly HousePaintLayer[] paintLayers = new HousePaintLayer[4];
        private PaintedPropLibrary library;
        private PaintedBuilding definition;
        private PaintedCard card;
        private PaintedCard windows;
        private PaintedCard doorway;
        private PaintedCard backBench;
        private Vector3 tableOffset;
        private PaintedCard roofPaint;
        private PaintedCard doorPaint;
        private PaintedCard weathered;
        private PaintedCard jobPaint;
        private readonly BuildingDoorTimer door = new BuildingDoorTimer();
        private readonly CampfirePlayback fire = new CampfirePlayback();
        private readonly Dictionary<string, PaintedEffect> effects = new Dictionary<string, PaintedEffect>();
        private PaintedBuildingState image;
        private string key;
        private string state;
        /// <summary>
        /// One storage shelf spot. Target is the good wanted there and Item the good drawn; they
        /// differ while the old picture shrinks out.
        /// </summary>
        private sealed class Slot
        {
            public PaintedCard Card;
            public string Target;
            /// <summary>Which good picture the card holds; shrink swaps it.</summary>
            public string Item;
            public float Age;
            public float Scale;
            public float ShrinkStart;
            public bool Shrinking;
        }
        private const float GoodsLift = 0.08f;
        private Transform goodsFeet;
        private const float PlateLift = 0.03f;
        private Transform platesFeet;
        private Slot[] slots;
        private PaintedCard[] plates;
        private string[] assignment;
        private readonly Dictionary<string, int> previousStock = new Dictionary<string, int>();
        private readonly HashSet<string> availableGoods = new HashSet<string>(StringComparer.Ordinal);
        private float wobble = 1f;
        private float windowAlpha;
        private float doorAlpha;
        private float steamSeconds;
        private bool stockInitialized;
        private bool cooking;
        public int Residents { get; set; }
        public bool DoorOpen { get { return door.Open; } }
        public bool Lit { get { return fire.Lit; } }
        public bool HasFireMedia
        {
            get { PaintedEffect stream; return effects.TryGetValue(fire.Effect ?? "", out stream) && stream != null; }
        }
        public PaintedBuildingState Image { get { return image; } }
        public PaintedCard Card { get { return card; } }

        /// <summary>
        /// The bounds framing must use: the card, the far bench and, while
        /// the fire is unlit, every fire effect.
        /// </summary>
        public Bounds FramingBounds
        {
            get
            {
                Bounds bounds = card.Bounds;
                if (backBench != null)
                {
                    bounds.Encapsulate(backBench.Bounds);
                }

                if (state == "unlit")
                {
                    // Inactive strips count too, so the bounds stay the same whichever strip is
                    // playing.
                    foreach (PaintedEffect stream in effects.Values)
                    {
                        if (stream != null)
                        {
                            bounds.Encapsulate(stream.Card.Bounds);
                        }
                    }
                }
                return bounds;
            }
        }

        /// <summary>
        /// Returns null and adds nothing when there is no library, the key is unknown or the
        /// building has no front picture.
        /// </summary>
        public static PaintedBuildingView Create(PaintedCard card, string key, string initialState)
        {
            PaintedPropLibrary library = PaintedPropLibrary.Current;
            PaintedBuilding definition;
            if (library == null || !library.Buildings.TryGetValue(key, out definition) || !definition.Front)
            {
                return null;
            }
            PaintedBuildingView view = card.gameObject.AddComponent<PaintedBuildingView>();
            card.gameObject.AddComponent<SortingGroup>();
            view.library = library;
            view.card = card;
            view.definition = definition;
            view.key = key;
            view.windows = view.Overlay("glow_windows", 10);
            view.doorway = view.Overlay("glow_door", 11);
            if (key == "cabin" && definition.Paint != null)
            {
                view.roofPaint = view.PaintCard("Roof paint", 1);
                view.doorPaint = view.PaintCard("Door paint", 2);
                view.weathered = view.PaintCard("Roof wear", 3);
                view.jobPaint = view.PaintCard("Wet paint", 4);
            }
            if (key == "storage")
            {
                foreach (KeyValuePair<string, PaintedGood> entry in library.Goods)
                {
                    if (entry.Value.Sprite != null)
                    {
                        view.availableGoods.Add(entry.Key);
                    }
                }
                view.slots = new Slot[definition.Slots.Length];
                view.assignment = new string[definition.Slots.Length];
                for (int index = 0; index < view.slots.Length; index++)
                {
                    PaintedCard item = PaintedCard.Create(card.transform, "Storage slot " + index, library.Material);
                    if (view.goodsFeet == null)
                    {
                        view.goodsFeet = new GameObject("Goods feet").transform;
                        view.goodsFeet.SetParent(card.transform, false);
                    }
                    item.FeetRoot = view.goodsFeet;
                    // Lower slots draw in front: v 0.2 gives order 810 and v 0.7 gives order 310.
                    item.Renderer.sortingOrder = 10 + Mathf.RoundToInt((1f - definition.Slots[index][1]) * 1000f);
                    item.gameObject.SetActive(false);
                    view.slots[index] = new Slot { Card = item };
                }
            }
            if (key == "dining_table" || key == "dining_table_v")
            {
                PaintedBuildingState back = library.Building(key, "back_bench");
                if (back != null)
                {
                    view.backBench = PaintedCard.Create(card.transform, "Far bench", library.Material);
                    // The far bench gets its own group, sorted at root level rather than inside
                    // the table's group.
                    view.backBench.gameObject.AddComponent<SortingGroup>().sortAtRoot = true;
                    view.backBench.Show(back);
                }
                view.plates = new PaintedCard[definition.Plates.Length];
                view.platesFeet = new GameObject("Plates feet").transform;
                view.platesFeet.SetParent(card.transform, false);
                for (int index = 0; index < view.plates.Length; index++)
                {
                    PaintedCard plate = PaintedCard.Create(card.transform, "Table plate " + index, library.Material);
                    plate.FeetRoot = view.platesFeet;
                    plate.Renderer.sortingOrder = 10 + Mathf.RoundToInt((1f - definition.Plates[index][1]) * 1000f);
                    plate.gameObject.SetActive(false);
                    view.plates[index] = plate;
                }
            }
            if (key == "campfire")
            {
                string[] names = { "fire_ignite", "fire_loop", "fire_out", "pot_stew", "pot_steam" };
                for (int index = 0; index < names.Length; index++)
                {
                    PaintedEffect stream = PaintedEffect.CreateBuilding(card, names[index], definition.Width, names[index] != "pot_stew", names[index] == "pot_stew" ? 1 : names[index] == "pot_steam" ? 3 : 2);
                    // Null streams are stored too, so the key stays listed; every reader skips
                    // them.
                    view.effects.Add(names[index], stream);
                    if (stream != null)
                    {
                        stream.gameObject.SetActive(false);
                    }
                }
            }
            // An unknown initial state leaves image null, and the Tick and ShowPlates calls then
            // do nothing until ShowState succeeds.
            view.ShowState(initialState);
            return view;
        }

        private PaintedCard Overlay(string name, int order)
        {
            PaintedBuildingState image = library.Building(key, name);
            if (image == null)
            {
                return null;
            }

            PaintedCard layer = PaintedCard.Create(card.transform, name, library.EmissiveMaterial);
            layer.FeetRoot = card.transform;
            layer.Renderer.sortingOrder = order;
            layer.Show(image);
            // Glows start invisible; TickHome fades them in.
            layer.SetAlpha(0);
            return layer;
        }

        private PaintedCard PaintCard(string label, int order)
        {
            PaintedCard layer = PaintedCard.Create(card.transform, label, library.Material);
            layer.FeetRoot = card.transform;
            layer.Renderer.sortingOrder = order;
            layer.gameObject.SetActive(false);
            return layer;
        }

        private void PaintLayer(PaintedCard layer, string texture, float alpha)
        {
            if (layer == null) { return; }
            PaintedBuildingState image = texture == null ? null : library.Building(key, texture);
            // The layer is hidden at zero alpha or with no picture. It keeps its old sprite but
            // does not draw it.
            layer.gameObject.SetActive(image != null && alpha > 0);
            if (image != null)
            {
                layer.Show(image);
                layer.SetAlpha(alpha);
            }
        }

        public void ShowPaint(HouseState house)
        {
            PaintedHouseLayers paint = definition.Paint;
            if (key != "cabin" || paint == null || house == null)
            {
                return;
            }

            // The door counts as open only while the state is "open".
            HousePaintPresentation.Layers(paint, house, state == "open", paintLayers);
            PaintLayer(roofPaint, paintLayers[0].Texture, paintLayers[0].Alpha);
            PaintLayer(doorPaint, paintLayers[1].Texture, paintLayers[1].Alpha);
            PaintLayer(weathered, paintLayers[2].Texture, paintLayers[2].Alpha);
            PaintLayer(jobPaint, paintLayers[3].Texture, paintLayers[3].Alpha);
        }

        public bool ShowState(string selected)
        {
            // An unknown state changes nothing and returns false.
            PaintedBuildingState image = library.Building(key, selected);
            if (image == null)
            {
                return false;
            }
            state = selected;
            this.image = image;
            card.Show(image);
            return true;
        }

        public void SetTableDepths(float tableDepth, float benchDepth)
        {
            Camera camera = Camera.main;
            if ((key != "dining_table" && key != "dining_table_v") || camera == null)
            {
                return;
            }
            Vector3 depth = camera.transform.forward;
            // A camera looking straight across z would make the division below blow up, so the old
            // placement is kept.
            if (Mathf.Abs(depth.z) < 0.0001f)
            {
                return;
            }
            // Take off the last offset first so that repeated calls don't stack.
            Vector3 basePoint = card.transform.position - tableOffset;
            // Dividing by forward.z moves the card along the view ray by exactly tableDepth in z:
            // forward (0, -0.6, 0.8) with depth 0.4 gives offset (0, -0.3, 0.4).
            tableOffset = depth * (tableDepth / depth.z);
            card.transform.position = basePoint + tableOffset;
            if (backBench != null)
            {
                // The bench is placed from the same base on every call, so it needs no stored
                // offset.
                backBench.transform.position = basePoint + depth * (benchDepth / depth.z);
            }
        }

        public void SetTint(Color tint, float alpha)
        {
            card.SetTint(tint);
            card.SetAlpha(alpha);
            backBench?.SetTint(tint);
            backBench?.SetAlpha(alpha);
        }

        public void RequestPassage()
        {
            door.Request();
        }

        public Vector3 DoorPoint
        {
            get
            {
                float[] door = library.Anchor(key, "door");
                Vector3 point = image != null && door != null ? card.Anchor(image, door) : card.transform.position;
                Camera camera = Camera.main;
                if (camera != null)
                {
                    point -= camera.transform.forward * DoorFront;
                }
                return point;
            }
        }

        public void TickHome(float dt, bool night, float seconds)
        {
            door.Tick(dt);
            // Only finished homes follow the door. Other states keep their picture, and their
            // glows fade to zero.
            bool ready = state == "done" || state == "open";
            if (ready)
            {
                ShowState(door.Open ? "open" : "done");
            }
            windowAlpha = LivingBuildingRules.Fade(windowAlpha, ready && LivingBuildingRules.WindowLight(night, Residents), dt);
            doorAlpha = LivingBuildingRules.Fade(doorAlpha, ready && LivingBuildingRules.DoorLight(night, door.Open), dt);
            windows?.SetAlpha(windowAlpha * LivingBuildingRules.Flicker(seconds));
            // The door glow drops to zero at once when its light turns off. doorAlpha still fades
            // down and rises again from whatever is left.
            doorway?.SetAlpha(ready && LivingBuildingRules.DoorLight(night, door.Open) ? doorAlpha * LivingBuildingRules.Flicker(seconds) : 0);
        }

        public void TickStorage(IReadOnlyDictionary<string, int> stock, float dt, bool delivered = false)
        {
            if (slots == null || image == null) { return; }
            if (goodsFeet != null && Camera.main != null)
            {
                // All slots share one feet point, lifted toward the camera.
                goodsFeet.position = card.transform.position - Camera.main.transform.forward * GoodsLift;
            }
            // The first call, a different key count or any changed value rebuilds the assignment.
            bool changed = !stockInitialized || stock.Count != previousStock.Count;
            foreach (KeyValuePair<string, int> entry in stock)
            {
                int prior;
                previousStock.TryGetValue(entry.Key, out prior);
                if (!previousStock.ContainsKey(entry.Key) || entry.Value != prior) { changed = true; }
                // Any count going up after the first call counts as a delivery. A key that was
                // absent before reads as zero.
                if (stockInitialized && entry.Value > prior) { delivered = true; }
            }
            if (changed)
            {
                previousStock.Clear();
                foreach (KeyValuePair<string, int> entry in stock) { previousStock.Add(entry.Key, entry.Value); }
                assignment = LivingBuildingRules.AssignSlots(stock, availableGoods, slots.Length);
                stockInitialized = true;
            }
            if (delivered)
            {
                // Restart the wobble; otherwise it keeps aging.
                wobble = 0f;
            }
            else
            {
                wobble += Math.Max(0f, dt);
            }
            // Show refits the scale, so the Deform below works on a fresh size instead of
            // compounding every frame.
            card.Show(image);
            var deform = LivingBuildingRules.Wobble(wobble);
            card.Deform(deform.Item1, deform.Item2);
            for (int index = 0; index < slots.Length; index++)
            {
                Slot slot = slots[index];
                string good = assignment[index];
                if (slot.Target != good)
                {
                    slot.Target = good;
                    slot.Age = 0f;
                    // A shown picture shrinks out before the swap, while an empty slot pops the
                    // new good straight in. A change mid-shrink starts from the current scale.
                    slot.Shrinking = slot.Item != null;
                    slot.ShrinkStart = slot.Scale;
                    if (!slot.Shrinking) { slot.Item = good; }
                }
                else
                {
                    slot.Age += Math.Max(0f, dt);
                }
                if (slot.Shrinking)
                {
                    slot.Scale = slot.ShrinkStart * LivingBuildingRules.SlotShrink(slot.Age);
                    // After 0.2 s the new picture replaces the old, and its pop starts from age
                    // zero.
                    if (slot.Age >= 0.2f)
                    {
                        slot.Shrinking = false;
                        slot.Item = slot.Target;
                        slot.Age = 0f;
                    }
                }
                if (!slot.Shrinking)
                {
                    slot.Scale = LivingBuildingRules.SlotPop(slot.Age);
                }
                // Item is null once a removed good finishes shrinking, and the card is then
                // hidden.
                PaintedGood picture = slot.Item == null ? null : library.Good(slot.Item);
                slot.Card.gameObject.SetActive(picture != null);
                if (picture != null)
                {
                    float[] anchor = definition.Slots[index];
                    slot.Card.transform.position = card.Anchor(image, anchor);
                    // anchor[2] is a share of the building width: Width 4, anchor 0.25 and scale 1
                    // give a good one unit wide.
                    slot.Card.Show(picture.Sprite, definition.Width * anchor[2] * slot.Scale);
                    slot.Card.Deform(deform.Item1, deform.Item2);
                }
            }
        }

        public void SetCooking(bool value)
        {
            cooking = value;
        }

        public void ShowPlates(FarmState state, BuildingState table)
        {
            if (plates == null || image == null) { return; }
            if (platesFeet != null && Camera.main != null)
            {
                platesFeet.position = card.transform.position - Camera.main.transform.forward * PlateLift;
            }
            for (int index = 0; index < plates.Length; index++)
            {
                PaintedCard slot = plates[index];
                bool shown = table.Stage == BuildingStage.Done
                    && FarmKitchen.PlateVisible(state, table, index);
                // A plate whose good has no picture shows the stew picture instead.
                PaintedGood meal = shown ? library.Good(table.Plates[index]) ?? library.Good("stew") : null;
                slot.gameObject.SetActive(meal != null);
                if (meal != null)
                {
                    float[] anchor = definition.Plates[index];
                    Vector3 point = card.Anchor(image, anchor);
                    slot.transform.position = point;
                    // Here anchor[2] is taken as the world width as it stands, not scaled by the
                    // building width.
                    slot.Show(meal.Sprite, anchor[2]);
                    // Seat the middle of the picture's bottom edge on the anchor.
                    Bounds sprite = meal.Sprite.bounds;
                    slot.transform.position += point - slot.Renderer.transform.TransformPoint(new Vector3(sprite.center.x, sprite.min.y, 0));
                }
            }
        }

        public void TickCampfire(bool requested, float dt)
        {
            if (key != "campfire" || image == null) { return; }
            bool unlit = state == "unlit";
            if (!unlit)
            {
                // Any state but "unlit" clears the fire, so it starts from the beginning next
                // time.
                fire.Reset();
            }
            else
            {
                PaintedEffectStrip ignite;
                PaintedEffectStrip goingOut;
                // Cooking also keeps the fire going. Missing strips fall back to 0.75 s for ignite
                // and 2/3 s for going out.
                fire.Tick(requested || cooking, cooking, dt, library.Effects.TryGetValue("fire_ignite", out ignite) ? ignite.Duration : 0.75, library.Effects.TryGetValue("fire_out", out goingOut) ? goingOut.Duration : 0.6666666666666666);
            }
            // This clock runs even while the strips are hidden.
            steamSeconds += Math.Max(0, dt);
            foreach (KeyValuePair<string, PaintedEffect> entry in effects)
            {
                PaintedEffect stream = entry.Value;
                if (stream == null) { continue; }
                bool steam = entry.Key == "pot_steam";
                bool stew = entry.Key == "pot_stew";
                // Nothing shows outside "unlit". Stew and steam follow fire.Steam, and each fire
                // strip shows only while it is fire.Effect.
                bool visible = unlit && (steam || stew ? fire.Steam : fire.Effect == entry.Key);
                stream.gameObject.SetActive(visible);
                float[] anchor = library.Anchor(key, library.Effects[entry.Key].Anchor);
                stream.transform.position = anchor == null ? card.transform.position : card.Anchor(image, anchor);
                stream.Card.Face(Camera.main);
                if (visible)
                {
                    stream.Card.SetAlpha(steam ? 0.85f : 1);
                    // Stew and steam run on their own clock, the fire strips on the fire's.
                    stream.Sample(steam || stew ? steamSeconds : fire.Seconds);
                }
            }
        }
    }
}
