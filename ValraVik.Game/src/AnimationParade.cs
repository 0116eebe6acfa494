using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using CatFacing = ValraVik.Character.CatFacing;

namespace ValraVik.Game
{
    /// <summary>Private paged renderer audit, anchored with the authored 0.896-unit
    /// Gatooki height. It is an isolated hierarchy and never saves or mutates a run.</summary>
    public sealed class AnimationParade : MonoBehaviour
    {
        private static readonly Page[] Pages = {
            new("Andar", new Act("idle", "Quieto · frente", CatFacing.Front), new Act("idle", "Quieto · perfil", CatFacing.Side), new Act("idle", "Quieto · espalda", CatFacing.Back), new Act("walk", "Caminar · frente", CatFacing.Front), new Act("walk", "Caminar · perfil", CatFacing.Side), new Act("walk", "Caminar · espalda", CatFacing.Back), new Act("run", "Correr · perfil", CatFacing.Side), new Act("run", "Correr · frente", CatFacing.Front)),
            new("En el campo", new Act("plow", "Arar", CatFacing.Side), new Act("plant", "Sembrar", CatFacing.Side), new Act("water", "Regar", CatFacing.Side), new Act("weed", "Quitar maleza", CatFacing.Side), new Act("clear", "Desbrozar", CatFacing.Side), new Act("harvest_pull", "Arrancar", CatFacing.Side, product: "carrot"), new Act("harvest_pick", "Recoger", CatFacing.Side, product: "lettuce"), new Act("harvest_lift", "Levantar", CatFacing.Side, product: "pumpkin"), new Act("harvest_reach", "Alcanzar", CatFacing.Side, product: "apple")),
            new("Cosechas", PageKind.Harvests, new Act("harvest_pull", "Zanahoria", CatFacing.Side, product: "carrot"), new Act("harvest_pick", "Lechuga", CatFacing.Side, product: "lettuce"), new Act("harvest_lift", "Calabaza", CatFacing.Side, product: "pumpkin"), new Act("harvest_reach", "Manzana", CatFacing.Side, product: "apple")),
            new("Bosque, cantera y obras", new Act("chop", "Talar", CatFacing.Side), new Act("quarry", "Picar piedra", CatFacing.Side), new Act("hammer", "Construir", CatFacing.Side), new Act("carry_log", "Cargar tronco · perfil", CatFacing.Side), new Act("carry_log", "Cargar tronco · frente", CatFacing.Front), new Act("carry_log", "Cargar tronco · espalda", CatFacing.Back)),
            new("Llevar la cosecha", new Act("carry", "Cargar · perfil", CatFacing.Side), new Act("carry", "Cargar · frente", CatFacing.Front), new Act("carry", "Cargar · espalda", CatFacing.Back), new Act("run", "Correr · espalda", CatFacing.Back)),
            new("Momentos", new Act("eat", "Comer", CatFacing.Front), new Act("sleep", "Dormir", CatFacing.Front), new Act("wave", "Saludar", CatFacing.Front), new Act("trip", "Tropezar", CatFacing.Side), new Act("lifted", "Levantado (pánico)", CatFacing.Front), new Act("dropped", "Soltado", CatFacing.Front)),
            new("Uniformes por oficio", new Act("walk", "Granjero", CatFacing.Front, CatJob.Farmer), new Act("walk", "Leñador", CatFacing.Front, CatJob.Woodcutter), new Act("walk", "Constructor", CatFacing.Front, CatJob.Builder), new Act("walk", "Cargador", CatFacing.Front, CatJob.Carrier), new Act("walk", "Cocinero", CatFacing.Front, CatJob.Cook), new Act("idle", "Capataz (sin uniforme)", CatFacing.Front)),
            new("Nuevas animaciones", new Act("eat_table", "Comer en la mesa · frente", CatFacing.Front), new Act("eat_table", "Comer en la mesa · espalda", CatFacing.Back), new Act("bristle", "Erizarse · frente", CatFacing.Front), new Act("bristle", "Erizarse · perfil", CatFacing.Side), new Act("ko", "K.O.", CatFacing.Front), new Act("ko_fall", "Caer K.O.", CatFacing.Side), new Act("merchant_walk", "Mercader camina", CatFacing.Side), new Act("merchant_sell", "Mercader vende", CatFacing.Front)),
            new("La cocina", new Act("cook", "Cocinar", CatFacing.Side, CatJob.Cook), new Act("carry_pot", "Llevar la olla · perfil", CatFacing.Side, CatJob.Cook), new Act("carry_pot", "Llevar la olla · frente", CatFacing.Front, CatJob.Cook), new Act("carry_pot", "Llevar la olla · espalda", CatFacing.Back, CatJob.Cook), new Act("eat_table", "Comer en la mesa", CatFacing.Front), new Act("eat", "Comer guiso en casa", CatFacing.Front)),
            new("Peleas", PageKind.Clouds),
            new("Emociones", PageKind.Emotes),
            new("Casa y chozas", PageKind.Homes),
            new("Almacén, hoguera y mesa", PageKind.Props)
        };
        public const float PageSeconds = 9f; // a few-second pause between animation pages
        private const float HarvestPageSeconds = 12f;
        private const float CatHeight = 0.896f;
        private static readonly string[] EmoteLabels = { "Amistad", "Risa", "Bailecito", "Enfurruñado", "Molesto", "Nervioso", "Idea", "Confundido", "Hambre", "Cansado" };
        /// <summary>
        /// BuildingKeys, BuildingStates and BuildingLabels are parallel arrays read by the same
        /// index, so they must keep equal length and order. Indices 0 to 5 form the homes page and
        /// 6 onward the props page; both Available and ShowPage hard-code that split at 6.
        /// </summary>
        private static readonly string[] BuildingKeys = { "cabin", "cabin", "hut", "hut", "hut", "hut", "storage", "campfire", "dining_table", "dining_table", "merchant_shop" };
        private static readonly string[] BuildingStates = { "done", "open", "build0", "build1", "done", "open", "done", "unlit", "served", "empty", "open" };
        private static readonly string[] BuildingLabels = { "Casa: cerrada, luces", "Casa: abierta, luces", "Choza: base", "Choza: armazón", "Choza: terminada", "Choza: abierta, luces", "Almacén: entregas", "Hoguera: encender, cocinar, apagar", "Mesa: servida", "Mesa: vacía", "Tienda del mercader" };
        private static readonly Dictionary<string, string> ProductLabels = new() { { "carrot", "Zanahoria" }, { "radish", "Rábano" }, { "potato", "Papa" }, { "onion", "Cebolla" }, { "lettuce", "Lechuga" }, { "tomato", "Tomate" }, { "strawberry", "Fresa" }, { "corn", "Maíz" }, { "sunflower", "Girasol" }, { "wheat", "Trigo" }, { "pumpkin", "Calabaza" }, { "watermelon", "Sandía" }, { "apple", "Manzana" }, { "cherry", "Cereza" }, { "orange", "Naranja" } };
        private readonly List<Page> pages = new();
        private readonly List<Item> items = new();
        private FarmGame game;
        private PaintedCatLibrary catLibrary;
        private PaintedPropLibrary props;
        private int page = -1;
        private float time, restart, pageTime;
        private GUIStyle label, title;
        private Texture2D chip;

        public static AnimationParade Attach(FarmGame game)
        {
            var parade = new GameObject("Animation parade").AddComponent<AnimationParade>();
            parade.game = game;
            parade.catLibrary = PaintedCatLibrary.LoadRuntime();
            parade.props = PaintedPropLibrary.LoadRuntime();
            // Only pages with at least one drawable entry are kept, so page numbers and the
            // caption count refer to this filtered list.
            foreach (var candidate in Pages) if (parade.Available(candidate)) parade.pages.Add(candidate);
            return parade;
        }

        private bool HasClip(string action, CatFacing facing)
        {
            var resolved = catLibrary?.Resolve(action, facing);
            // Harvest actions may resolve to the shared "harvest" clip. Any other fallback clip is
            // rejected so no entry shows a substitute motion.
            return resolved != null && (resolved.Clip == action || (PaintedHarvest.IsClip(action) && resolved.Clip == "harvest")) && resolved.Sprites != null;
        }

        private bool Available(Page candidate) => candidate.Kind switch
        {
            PageKind.Cats or PageKind.Harvests => System.Linq.Enumerable.Any(candidate.Acts, a => HasClip(a.Action, a.Facing)),
            PageKind.Clouds => System.Linq.Enumerable.Any(new[] { 2, 3, 5 }, count => props?.Effect(PaintedEffect.CloudFor(count)) != null),
            PageKind.Emotes => HasClip("idle", CatFacing.Front) && System.Linq.Enumerable.Any((EmoteId[])Enum.GetValues(typeof(EmoteId)), e => PaintedPropLibrary.LoadEmote(e) != null),
            _ => System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(candidate.Kind == PageKind.Homes ? 0 : 6, candidate.Kind == PageKind.Homes ? 6 : BuildingKeys.Length - 6), i => props?.Building(BuildingKeys[i], BuildingStates[i]) != null)
        };

        private Item Add(string text)
        {
            var root = new GameObject(text).transform;
            root.SetParent(transform, false);
            var item = new Item { Root = root, Label = text };
            items.Add(item);
            return item;
        }

        private void AddCat(Act act, EmoteId? emote = null)
        {
            if (!HasClip(act.Action, act.Facing)) return;
            var item = Add(act.Label);
            item.Act = act;
            int n = items.Count;
            // n is the item's 1-based slot on the page, and n * 0.37 % 1 staggers neighbours (n =
            // 1, 2, 3 gives 0.37, 0.74, 0.11). Harvest motions take 0 instead, so they start
            // together with their HarvestTime clock, which begins at zero.
            item.Cat = PaintedCatView.Create(item.Root, CatHeight, PaintedHarvest.IsClip(act.Action) ? 0f : n * 0.37f % 1f, act.Job == CatJob.None ? 0 : n, 11 + n * 7, ValraVik.Character.CatAppearance.Default());
            // Extra height leaves room for the emote bubble above the cat.
            item.Width = CatHeight; item.Height = CatHeight * (emote != null ? 1.65f : 1.2f);
            if (emote != null) { item.Bubble = CatEmoteBubble.Create(item.Root, CatHeight); item.Bubble.Show(emote, true); }
        }

        private void ShowPage(int index)
        {
            // Destroy only takes effect at the end of the frame, so the old items are deactivated
            // first and never render beside the new page.
            foreach (var item in items) { item.Root.gameObject.SetActive(false); Destroy(item.Root.gameObject); }
            // Resetting restart makes the first replay of each page wait the full interval.
            items.Clear(); page = index; restart = 0f; var current = pages[index];
            switch (current.Kind)
            {
                case PageKind.Cats: case PageKind.Harvests:
                    foreach (var act in current.Acts) AddCat(act);
                    break;
                case PageKind.Clouds:
                    for (int i = 0; i < 3; ++i)
                    {
                        // The fighter counts 2, 3 and 5 must match the ones Available probes and
                        // the three captions.
                        int count = i == 0 ? 2 : i == 1 ? 3 : 5;
                        string cloud = PaintedEffect.CloudFor(count);
                        var strip = props.Effect(cloud);
                        if (strip == null) continue;
                        var item = Add(i == 0 ? "Pelea de 2" : i == 1 ? "Pelea de 3 a 4" : "Pelea campal (5+)");
                        PaintedEffect.Create(item.Root, cloud, 0.56f);
                        // The cloud is sized from its cell pixels: a 380-pixel cell gives 0.56 ×
                        // 380 / 190 = 1.12.
                        item.Width = 0.56f * strip.CellWidth / 190f; item.Height = 0.56f * strip.CellHeight / 190f;
                    }
                    break;
                case PageKind.Emotes:
                    // EmoteLabels is indexed by the enum's integer value, so its order must follow
                    // EmoteId. An emote value past the last label throws here.
                    foreach (EmoteId emote in Enum.GetValues(typeof(EmoteId))) if (PaintedPropLibrary.LoadEmote(emote) != null) AddCat(new Act("idle", EmoteLabels[(int)emote], CatFacing.Front), emote);
                    break;
                default:
                    int first = current.Kind == PageKind.Homes ? 0 : 6, end = current.Kind == PageKind.Homes ? 6 : BuildingKeys.Length;
                    for (int i = first; i < end; ++i)
                    {
                        var building = props.Building(BuildingKeys[i], BuildingStates[i]); if (building == null) continue;
                        var item = Add(BuildingLabels[i]); item.Card = PaintedCard.Create(item.Root, BuildingKeys[i], props.Material); item.Card.Show(building);
                        item.Key = BuildingKeys[i]; item.State = BuildingStates[i]; item.Living = PaintedBuildingView.Create(item.Card, item.Key, item.State);
                        PaintedContactShadow.Create(item.Card.transform, item.Root.position + Vector3.up * 0.008f + Vector3.forward * building.WorldWidth * 0.25f, building.WorldWidth * 0.9f, building.WorldWidth * 0.5f);
                        if (item.Key == "storage") { foreach (var good in props.Goods) if (good.Value.Sprite != null) { item.Goods.Add(good.Key); item.Stock.Add(good.Key, 0); } }
                        // Ordinal sorting fixes the fill order regardless of how props.Goods
                        // enumerates.
                        item.Goods.Sort(StringComparer.Ordinal);
                        item.Width = building.WorldWidth; item.Height = building.WorldHeight;
                        if (item.Key == "campfire" && item.State == "unlit") item.Height *= 1.65f;
                    }
                    break;
            }
        }

        private void Update()
        {
            if (game == null || game.CameraRig == null || pages.Count == 0) return;
            var camera = game.CameraRig.Camera; float dt = Time.deltaTime; time += dt; restart += dt;
            // The first frame only builds page 0 without advancing pageTime, so page 0 gets its
            // full time.
            if (page < 0) ShowPage(0); else pageTime += dt;
            float limit = pages[page].Kind == PageKind.Harvests ? HarvestPageSeconds : PageSeconds;
            // Subtracting the limit keeps the overshoot, and the limit comes from the page being
            // left, so the harvest page gets 12 s. The last page is never left.
            if (pageTime >= limit && page < pages.Count - 1) { pageTime -= limit; ShowPage(page + 1); }
            // This runs every frame so that game cats activated later are hidden again.
            foreach (var hidden in UnityEngine.Object.FindObjectsByType<CatView>(FindObjectsSortMode.None)) if (hidden.gameObject.activeSelf) hidden.gameObject.SetActive(false);
            bool props = pages[page].Kind is PageKind.Homes or PageKind.Props;
            game.CameraRig.Showcase(0f, props ? 0.45f : 0.1f); game.CameraRig.Frame(0f, true);
            // Pages with more than six items use two rows of ceil(n / 2): 8 items give 4 columns,
            // 9 give 5. Smaller pages use three columns.
            int columns = pages[page].Kind == PageKind.Harvests ? 4 : pages[page].Kind == PageKind.Emotes ? 5 : items.Count > 6 ? (items.Count + 1) / 2 : 3, rows = (items.Count + columns - 1) / columns;
            // Non-looping clips restart every 2.6 s so one-shot motions keep repeating.
            bool replay = restart > 2.6f; if (replay) restart = 0f;
            // The 0.01 floor keeps the fit divisions finite when the page is empty or sizes are
            // zero.
            float maxWidth = 0.01f, maxHeight = 0.01f;
            foreach (var item in items) { maxWidth = Mathf.Max(maxWidth, item.Width); maxHeight = Mathf.Max(maxHeight, item.Height); }
            // Casts a ray through viewport (0.34, 0.35) onto the y = 0 ground. Its camera depth is
            // reused to place and measure props.
            var lower = camera.ViewportPointToRay(new Vector3(0.34f, 0.35f, 0f)); var center = lower.origin + lower.direction * (-lower.origin.y / lower.direction.y); float depth = camera.WorldToViewportPoint(center).z;
            float areaWidth = (camera.ViewportToWorldPoint(new Vector3(0.64f, 0.35f, depth)) - camera.ViewportToWorldPoint(new Vector3(0.04f, 0.35f, depth))).magnitude, areaHeight = (camera.ViewportToWorldPoint(new Vector3(0.34f, 0.8f, depth)) - camera.ViewportToWorldPoint(new Vector3(0.34f, 0.1f, depth))).magnitude;
            // Cats use the left 60 % of the screen and may only shrink, filling 82 % of a cell's
            // width and 70 % of its height.
            float fit = Mathf.Min(1f, areaWidth / columns * 0.82f / maxWidth, areaHeight / Mathf.Max(1, rows) * 0.7f / maxHeight);
            // Props span nearly the full width and may only grow. A 9-unit area, 3 columns and a
            // 1.5-wide building give 9 / 3 × 0.9 / 1.5 = 1.8.
            if (props) { areaWidth = (camera.ViewportToWorldPoint(new Vector3(0.96f, 0.5f, depth)) - camera.ViewportToWorldPoint(new Vector3(0.04f, 0.5f, depth))).magnitude; areaHeight = (camera.ViewportToWorldPoint(new Vector3(0.5f, 0.86f, depth)) - camera.ViewportToWorldPoint(new Vector3(0.5f, 0.12f, depth))).magnitude; fit = Mathf.Max(1f, Mathf.Min(areaWidth / columns * 0.9f / maxWidth, areaHeight / Mathf.Max(1, rows) * 0.85f / maxHeight)); }
            for (int i = 0; i < items.Count; ++i)
            {
                // cells counts the items in this row, so a short last row is spread across the
                // same width. With two rows the top sits at viewport 0.62 and the bottom at 0.12;
                // a single row sits at 0.27.
                var item = items[i]; int r = i / columns, c = i % columns, cells = Mathf.Min(columns, items.Count - r * columns); float x = (c + 0.5f) / cells, yv = rows == 1 ? 0.27f : 0.12f + (rows - 1 - r) * (0.5f / (rows - 1));
                var ray = camera.ViewportPointToRay(new Vector3(0.04f + 0.6f * x, yv, 0f));
                // The item is only moved when the ray points down at the ground; otherwise it
                // keeps its previous position.
                if (ray.direction.y < -0.0001f) item.Root.position = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
                if (props) { item.Root.position = camera.ViewportToWorldPoint(new Vector3(0.04f + 0.92f * x, rows == 1 ? 0.25f : 0.12f + (rows - 1 - r) * 0.37f, depth)); }
                item.Root.localScale = Vector3.one * fit;
                if (item.Cat != null)
                {
                    item.Root.rotation = camera.transform.rotation;
                    var clip = catLibrary.Resolve(item.Act.Action, item.Act.Facing);
                    if (replay && !clip.Loop) item.Cat.Restart();
                    string product = item.Act.Product;
                    // On the harvest page the product cycles and the caption follows it, so
                    // ProductLabels needs an entry for every product ProductsFor can return.
                    // HarvestTime only advances on this page.
                    if (pages[page].Kind == PageKind.Harvests) { product = HarvestProductAt(item.Act.Product, item.HarvestTime, clip.Duration); item.Label = ProductLabels[product]; item.HarvestTime += dt; }
                    item.Cat.Show(item.Act.Action, item.Act.Facing, false, dt, 1f, item.Act.Job, product);
                    item.Cat.SetFeet(item.Root.position); item.Bubble?.Tick(dt, false);
                }
                item.Card?.Face(camera);
                if (item.Living != null)
                {
                    // The building cycle repeats every PageSeconds even on a longer page. On this
                    // clock the campfire burns from 1 s to 6.5 s and cooks from 3.5 s to 6.5 s.
                    float living = pageTime % PageSeconds;
                    // Finished and open homes show one resident; build stages show none.
                    if (item.Key == "cabin" || item.Key == "hut") { item.Living.Residents = item.State is "done" or "open" ? 1 : 0; if (item.State == "open") item.Living.RequestPassage(); item.Living.TickHome(dt, true, time); }
                    else if (item.Key == "storage")
                    {
                        // Capacity is four per storage slot, split evenly across goods and rounded
                        // up to a multiple of four. Six slots and five goods give 24 and ceil(24 /
                        // 5) = 5, which becomes 8. Max(1, …) covers a storage with no goods.
                        int capacity = this.props.Buildings["storage"].Slots.Length * 4, each = Mathf.CeilToInt((float)capacity / Mathf.Max(1, item.Goods.Count)); each = Mathf.CeilToInt(each / 4f) * 4;
                        // Stock ramps from empty at 0.5 s to full at 8 s of the cycle and fills
                        // goods in sorted order. With arrived = 12 and each = 8, the goods hold 8,
                        // 4, 0.
                        int arrived = Mathf.FloorToInt(capacity * Mathf.Clamp01((living - 0.5f) / 7.5f));
                        for (int g = 0; g < item.Goods.Count; ++g) item.Stock[item.Goods[g]] = Mathf.Clamp(arrived - g * each, 0, each);
                        item.Living.TickStorage(item.Stock, dt, false);
                    }
                    else if (item.Key == "campfire" && item.State == "unlit") { item.Living.SetCooking(living >= 3.5f && living < 6.5f); item.Living.TickCampfire(living >= 1f && living < 6.5f, dt); }
                }
            }
        }

        /// <summary>Returns the harvest product represented by the looped native-strip clock.</summary>
        public static string HarvestProductAt(string firstProduct, double seconds, double loopDuration)
        {
            var products = PaintedHarvest.ProductsFor(PaintedHarvest.MotionFor(firstProduct));
            // Each product holds for two full loops of the clip. With a 1.5 s loop and three
            // products, seconds 0–3 show the first, 3–6 the second, 6–9 the third, and 9 wraps
            // back. Negative clocks count as zero.
            int segment = (int)(Math.Floor(Math.Max(0, seconds) / (2.0 * loopDuration)) % products.Count);
            return products[segment];
        }

        private void OnGUI()
        {
            if (page < 0 || game == null) return;
            // Styles are built lazily because GUI.skin is only usable inside OnGUI. Font sizes
            // follow the screen height at that first call.
            if (label == null) { var localized = Resources.Load<Font>(FarmUiSkin.FontFor("es-419")); label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = Mathf.RoundToInt(Screen.height / 42f), font = localized }; label.normal.textColor = new Color32(74, 40, 15, 255); title = new GUIStyle(label) { fontSize = Mathf.RoundToInt(Screen.height / 18f) }; chip = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; chip.SetPixel(0, 0, new Color32(251, 245, 232, 235)); chip.Apply(); }
            var camera = game.CameraRig.Camera; // small text first, so the title stays on top in every area
            // Points behind the camera are skipped. Screen y is flipped because GUI rects start at
            // the top left.
            foreach (var item in items) { var point = camera.WorldToScreenPoint(item.Root.position); if (point.z <= 0f) continue; var size = label.CalcSize(new GUIContent(item.Label)); var rect = new Rect(point.x - size.x / 2f - 8f, Screen.height - point.y + 6f, size.x + 16f, size.y + 6f); GUI.DrawTexture(rect, chip); GUI.Label(rect, item.Label, label); }
            var extent = title.CalcSize(new GUIContent(pages[page].Title + "   " + (page + 1) + "/" + pages.Count));
            var titleRect = new Rect(Screen.width / 2f - extent.x / 2f - 24f, Screen.height * 0.03f, extent.x + 48f, extent.y + 8f);
            GUI.DrawTexture(titleRect, chip); GUI.Label(titleRect, pages[page].Title + "   " + (page + 1) + "/" + pages.Count, title);
        }

        /// <summary>
        /// A HideAndDontSave texture is not unloaded with the scene, so it is destroyed here.
        /// </summary>
        private void OnDestroy() { if (chip != null) Destroy(chip); }
        private enum PageKind { Cats, Harvests, Clouds, Emotes, Homes, Props }
        /// <summary>
        /// The default Job of Idle means no uniform; AddCat then passes 0 instead of the slot
        /// number.
        /// </summary>
        private readonly struct Act { public readonly string Action, Label, Product; public readonly CatFacing Facing; public readonly CatJob Job; public Act(string a, string l, CatFacing f, CatJob j = CatJob.None, string product = null) { Action = a; Label = l; Facing = f; Job = j; Product = product; } }
        private sealed class Item { public Transform Root; public string Label, Key, State; public Act Act; public PaintedCatView Cat; public CatEmoteBubble Bubble; public PaintedCard Card; public PaintedBuildingView Living; public float Width, Height; public double HarvestTime; public readonly Dictionary<string, int> Stock = new(); public readonly List<string> Goods = new(); }
        private readonly struct Page { public readonly string Title; public readonly Act[] Acts; public readonly PageKind Kind; public Page(string title, params Act[] acts) { Title = title; Acts = acts; Kind = PageKind.Cats; } public Page(string title, PageKind kind, params Act[] acts) { Title = title; Acts = acts; Kind = kind; } }
    }
}
