using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed partial class FarmPanels : IDisposable
    {
        readonly FarmGame game;
        readonly FarmHud hud;
        readonly MockupCanvas canvas;
        readonly MerchantBasket basket = new MerchantBasket();
        readonly HashSet<string> newCrops = new HashSet<string>(StringComparer.Ordinal);
        readonly DemolishConfirm demolish = new DemolishConfirm();
        Material stickerMaterial;
        GUIStyle merchantStatusStyle;
        string screen;
        string category = "farm";
        int catId;
        int merchantPage;
        int albumPage;
        /// <summary>
        /// -1 means no peg is being dragged.
        /// </summary>
        int draggingPeg = -1;
        public const float CampfireScale = 0.88f;
        public const float AlbumScale = 0.86f;
        public const string AlbumTabIcon = "V02/Icons/Stickers/first_carrot";
        int storageTab;
        int storagePage;
        public const double LowPriceFactor = 0.9;
        const string LowPriceInk = "#A7462C";
        public const float LockIcon = 26f;
        public const float LockGap = 6f;
        public const float LockPad = 14f;
        public const float LockPillHeight = 36f;
        string stationSelected;
        const string StatusInk = "#5C2D08";
        const int InfoSize = 34;
        int buildingCardId = -1;
        /// One line of a building's info card: an icon or goods, a name and an optional status.
        struct InfoRow { public Texture2D Icon; public string Goods, Name, Sub; }
        readonly List<InfoRow> infoRows = new List<InfoRow>();
        int campfirePage;
        int campfireBuildingId = -1;
        int campfireCell = -1;
        string campfireSelected;
        GUIStyle cardMeasure;
        readonly GUIContent cardMeasureContent = new GUIContent();
        Rect gearMenuRect;
        const float GearMenuWidth = 320f, GearMenuHeight = 196f, GearRowHeight = 70f;
        /// <summary>
        /// Building id whose gear menu is open, or -1 for none.
        /// </summary>
        int gearOpenFor = -1;
        /// <summary>
        /// The unmuted input state recorded each frame by GearMenuShield.
        /// </summary>
        bool gearBaseInput = true;
        int houseHome = -1, houseCell = -1;
        readonly List<PlotAction> houseActions = new List<PlotAction>();
        int penId;
        int tableBuildingId = -1;
        /// <summary>
        /// The achievement categories, with the critter page as the last tab.
        /// </summary>
        public static readonly string[] AlbumTabs = ValraVik.Core.FarmAchievements.Categories.Concat(
            new[] { "critters" }).ToArray();

        /// Twelve ambient species, in the album's order.
        public static readonly string[] AlbumCritters =
        {
            "ladybug", "grasshopper", "cricket", "earthworm", "golden_worm", "frog",
            "robin", "warbler", "crow", "butterfly", "bee", "firefly"
        };
        static readonly Color HeadSilhouette = new Color32(212, 186, 150, 200);
        static readonly Color Silhouette = new Color32(212, 178, 136, 215);
        static readonly Color EmptyHeart = new Color32(176, 166, 158, 255);

        public bool IsOpen => screen != null;
        public bool IsAlbum => screen == "Album";

        public FarmPanels(FarmGame game, FarmHud hud)
        {
            this.game = game;
            this.hud = hud;
            canvas = new MockupCanvas(hud.Ui, "V02");
        }

        FarmSimulation Sim => game.Simulation;
        MockupLayout L => canvas.Layout;

        public void Open(string name, int id = 0)
        {
            // Any panel opening counts as care before the old panel is torn down.
            Sim.RecordCare();
            // The card covers the window, so the drag that opened it must not go on moving the terrain.
            game.Input.EndGesture();
            // Close runs before the new screen is set. It resets the basket to Buy, the drag, the
            // demolish confirmation and the gear menu, and plays the closing sound only if a panel
            // was open.
            Close();
            screen = name;
            catId = id;
            FarmAudio.Panel(true);
            if (name == "Merchant")
            {
                basket.Select(Sim, false);
                merchantPage = 0;
                // The "new" tags are worked out afresh on every opening, from crops not yet
                // recorded as seen.
                newCrops.Clear();
                foreach (var crop in Sim.State.UnlockedCrops)
                    if (!Sim.State.Achievements.MerchantSeen.Contains(crop)) newCrops.Add(crop);
                // Marked as seen only after newCrops is filled; swapping these steps would leave
                // nothing tagged new. A crop therefore wears its tag only on the first opening
                // after it unlocks.
                Sim.State.Achievements.MerchantSeen.UnionWith(Sim.State.UnlockedCrops);
            }
            if (name == "Album") albumPage = 0;
            if (name == "Merchant") hud.RequestMini("merchant");
            else if (name == "Schedule") hud.RequestMini("schedule");
            else if (name == "Album") hud.RequestMini("album");
        }

        public void OpenMerchant() => Open("Merchant");

        public void OpenStorage()
        {
            // Open does not reset the storage tab or page, so both are set after it returns.
            Open("Storage");
            storageTab = 0;
            storagePage = 0;
        }

        public bool IsStorage => screen == "Storage";

        internal void OpenStorageForCapture(int tab)
        {
            Open("Storage");
            storageTab = tab;
            storagePage = 0;
        }

        /// Opens the market's Sell tab.
        internal void OpenMerchantSelling()
        {
            // Open selects the Buy tab, so the switch to Sell has to come after it.
            Open("Merchant");
            basket.Select(Sim, true);
            merchantPage = 0;
        }

        /// Puts two of each of the farm's first crops in the basket.
        public void FillBasketForCapture()
        {
            // Adds two of each of the first two unlocked crops, fewer if fewer are unlocked.
            foreach (var id in Sim.State.UnlockedCrops.Take(2).ToArray())
            {
                basket.Add(Sim, id);
                basket.Add(Sim, id);
            }
        }

        public void OpenSchedule() => Open("Schedule");
        public void OpenAlbum() => Open("Album");
        internal void OpenAlbumForCapture(string tab)
        {
            Open("Album");
            category = tab;
            albumPage = 0;
        }
        public void OpenColony(int id)
        {
            if (Sim.State.Colonies.Exists(c => c.Id == id)) Open("Colony", id);
        }
        public bool IsColony => screen == "Colony";

        public void Close()
        {
            if (IsOpen) FarmAudio.Panel(false);
            screen = null;
            draggingPeg = -1;
            // The basket goes back to Buy whenever a panel closes.
            basket.Select(Sim, false);
            // Clearing hotControl drops any half-finished IMGUI drag.
            GUIUtility.hotControl = 0;     // A half-finished drag is discarded, not left lingering.
            demolish.Reset();
            gearOpenFor = -1;
            gearMenuRect = default;
        }

        /// Q and E page the market while it is open.
        public void KeyboardInput(UnityEngine.InputSystem.Keyboard keyboard)
        {
            if (screen != "Merchant" || keyboard == null) return;
            if (keyboard.qKey.wasPressedThisFrame) Page(-1);
            if (keyboard.eKey.wasPressedThisFrame) Page(1);
        }

        void Page(int delta)
        {
            // Six packets to a page, rounded up and never below 1, so an empty listing still pages
            // safely. 13 listings make (13 + 5) / 6 = 3 pages.
            var pages = Math.Max(1, (MerchantItems().Length + 5) / 6);
            // Wraps both ways; the "+ pages" lifts C#'s negative remainder back into range. With 3
            // pages, going back from page 0 gives ((0 - 1) % 3 + 3) % 3 = (-1 + 3) % 3 = 2, the
            // last page.
            merchantPage = ((merchantPage + delta) % pages + pages) % pages;
        }

        CropRules[] MerchantItems() => MerchantBasket.Listings(Sim, basket.Selling);

        /// Opens the market on its last page.
        internal void OpenMerchantYoung()
        {
            OpenMerchant();
            // Integer division truncates toward zero, so an empty listing gives (-1) / 6 = 0
            // rather than a negative page. 12 listings give 11 / 6 = 1, the second page.
            merchantPage = (MerchantItems().Length - 1) / 6;
        }

        // ---------------------------------------------------------------- drawing

        void Icon(string id, Rect r)
        {
            var icon = hud.Ui.Texture("V02/Icons/" + id);
            // A missing rancher icon falls back to the farmer's.
            if (icon == null && id.EndsWith("job_rancher", StringComparison.Ordinal))
                icon = hud.Ui.Texture("V02/Icons/CatCard/job_farmer");
            MockupCanvas.Draw(r, icon);
        }

        void Image(string id, Rect r) => MockupCanvas.Draw(r, canvas.Texture(id));

        // Some icons are thin figures in square frames; scale the art inside them rather than
        // squashing both axes to the frame.
        void IconFit(string id, Rect r)
        {
            var texture = hud.Ui.Texture("V02/Icons/" + id);
            // A missing texture draws nothing.
            if (texture == null) return;
            // The smaller factor keeps the aspect ratio: a 64×128 texture in a 100×100 rect scales
            // by 0.78125 to 50×100, centred.
            var factor = Math.Min(r.width / texture.width, r.height / texture.height);
            MockupCanvas.Draw(Centre(r.center.x, r.center.y,
                texture.width * factor, texture.height * factor), texture);
        }

        /// Draws an item from the painted goods library, bottom-aligned, falling back to its
        /// seed icon when the library has none.
        void Goods(string id, Rect r)
        {
            // The painted goods art is bottom-aligned; without it the seed icon is used.
            var texture = PaintedPropLibrary.LoadRuntime()?.Good(id)?.Sprite?.texture;
            if (texture == null) { Icon("Seeds/" + id, r); return; }
            MockupCanvas.Draw(FarmHudGeometry.FitBottom(r, texture.width, texture.height), texture);
        }

        public static string YoungIconPath(string id) => "Buildings/Painted/goods_" + id;

        /// A young animal's painted goods icon, or the species portrait when there is none.
        void YoungGoods(string id, string species, Rect rect)
        {
            var texture = Resources.Load<Texture2D>(YoungIconPath(id));
            if (texture == null) { PaintedAnimalLibrary.Portrait(rect, species, false); return; }
            MockupCanvas.Draw(FarmHudGeometry.FitBottom(rect, texture.width, texture.height), texture);
        }

        /// The lock note's pill, centred near the packet's bottom edge.
        public static Rect MerchantLockPill(Rect packet, float width, float height) =>
            new Rect(packet.center.x - width / 2f, packet.yMax - 6f - height, width, height);

        /// Centred card text, never smaller than 20px.
        void CardText(Rect rect, string text, int size) =>
            hud.Ui.FittedText(rect, text, Math.Max(20, size), MockupCanvas.Ink(L.Text("item_name").Color),
                TextAnchor.MiddleCenter, false, 20);

        void Native(string id, float x, float y)
        {
            var texture = canvas.Texture(id);
            // Drawn at the texture's own pixel size, top-left at (x, y); nothing if it is missing.
            if (texture != null) MockupCanvas.Draw(new Rect(x, y, texture.width, texture.height), texture);
        }

        /// An arrow pointing the way pages turn, and disabled at either end.
        void PageArrow(Rect r, bool pointRight, bool enabled, string tipKey, Action onClick)
        {
            var was = GUI.enabled;
            GUI.enabled = was && enabled;
            // Hover reads the combined enabled state, so a disabled arrow never shows its hover or
            // pressed art.
            var hovering = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (FarmAudio.Button(GUI.Button(r, GUIContent.none, GUIStyle.none))) onClick();
            // "_pressed" shows while any control is held and the pointer is over the arrow.
            var suffix = !hovering ? "" : GUIUtility.hotControl != 0 ? "_pressed" : "_hover";
            var arrow = hud.Ui.Texture("V02/Hud/toolbar_arrow" + suffix)
                ?? hud.Ui.Texture("V02/Hud/toolbar_arrow");
            var colour = GUI.color;
            if (!enabled) GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * 0.45f);
            // Drawn only on Repaint; the left-pointing arrow is the same art turned 180° about its
            // centre.
            if (arrow != null && Event.current.type == EventType.Repaint)
            {
                var previous = GUI.matrix;
                FarmUiSkin.RotateAround(pointRight ? 0 : 180, r.center);
                MockupCanvas.Draw(r, arrow);
                GUI.matrix = previous;
            }
            GUI.color = colour;
            GUI.enabled = was;
            hud.Ui.HoverTip(r, tipKey);
        }

        static Rect Centre(float x, float y, float w, float h) => new Rect(x - w / 2f, y - h / 2f, w, h);

        /// <summary>
        /// The array is x, y, width and height offsets from the given origin.
        /// </summary>
        static Rect Relative(float[] r, float x, float y) => new Rect(x + r[0], y + r[1], r[2], r[3]);

        string CatName(HelperState cat)
        {
            var name = game.Cats.Appearance(cat.Id).Name;
            // A helper without a name falls back to the model's name for its id.
            if (string.IsNullOrWhiteSpace(name)) return FarmPanelModel.Name(cat.Id);
            // The foreman's untranslated name is swapped for the localised one.
            return name == FarmText.Source("avatar.foreman") ? FarmText.Get("avatar.foreman") : name;
        }

        void FixedTexts()
        {
            foreach (var text in L.Texts)
                if (text.Key != null) canvas.Text(text.Id, FarmText.Get(text.Key));
        }

        public void ArmDemolishConfirmForCapture(int buildingId) =>
            demolish.Click(buildingId, Time.unscaledTime);

        public void Draw()
        {
            if (!IsOpen) return;
            // Colony, Pen, House and BuildingCard screens borrow the layouts named here; the rest
            // use their own screen name.
            canvas.Begin(screen == "Colony" ? "CatCard" : screen == "Pen" ? "PenCard" : screen == "House" ? "HouseCard"
                : screen == "BuildingCard" ? "CampfireCard" : screen, false);
            canvas.Dim(L.Dim);
            // The campfire card is scaled down about the top of the screen.
            if (screen == "CampfireCard" || screen == "BuildingCard")
                GUI.matrix = GUI.matrix
                    * Matrix4x4.TRS(new Vector3(960f, 60f, 0f), Quaternion.identity, new Vector3(CampfireScale, CampfireScale, 1f))
                    * Matrix4x4.Translate(new Vector3(-960f, -60f, 0f));
            if (screen == "Album")
            {
                var book = L.Piece("book");
                if (book != null)
                {
                    var centre = new Vector3(book.X + book.W * 0.5f, book.Y + book.H * 0.5f, 0f);
                    // The book's centre is moved to (960, 540) and the book is drawn at AlbumScale
                    // about it.
                    GUI.matrix = GUI.matrix
                        * Matrix4x4.TRS(new Vector3(960f, 540f, 0f), Quaternion.identity, new Vector3(AlbumScale, AlbumScale, 1f))
                        * Matrix4x4.Translate(-centre);
                }
            }
            // Every card screen shares the "card" frame; the schedule uses "board", the market and
            // storage use "panel", and anything else "book".
            var frame = screen == "CatCard" || screen == "Colony" || screen == "Pen" || screen == "House"
                || screen == "CampfireCard" || screen == "TableCard" || screen == "BuildingCard" ? "card"
                : screen == "Schedule" ? "board"
                : screen == "Merchant" || screen == "Storage" ? "panel" : "book";
            var piece = L.Piece(frame);
            var ev = Event.current;
            // A left click outside the frame closes the panel and is used up, so it does not reach
            // the farm behind.
            if (ev.type == EventType.MouseDown && ev.button == 0
                && FarmHudGeometry.DismissOutside(IsOpen, piece != null && piece.Rect.Contains(ev.mousePosition)))
            {
                ev.Use();
                Close();
                // End still runs before returning, to pair with the Begin above.
                canvas.End();
                return;
            }
            // Runs before the card's pieces and buttons are drawn. It records the canvas input
            // state and mutes the card while the pointer is over an open gear menu, so a click
            // there reaches only the menu.
            GearMenuShield();
            if (BuildingCardPlain) MockupCanvas.Draw(L.Piece(frame).Rect, canvas.Texture("card_plain"));
            else canvas.Piece(frame);

            if (screen == "CatCard") DrawCat();
            else if (screen == "Colony") DrawColony();
            else if (screen == "Pen") DrawPen();
            else if (screen == "House") DrawHouse();
            else if (screen == "Schedule") DrawSchedule();
            else if (screen == "Merchant") DrawMerchant();
            else if (screen == "Storage") DrawStorage();
            else if (screen == "CampfireCard") DrawCampfireCard();
            else if (screen == "TableCard") DrawTableCard();
            else if (screen == "BuildingCard") DrawBuildingCard();
            else DrawAlbum();

            // Restores the input state recorded by GearMenuShield, so the close button still works
            // when the pointer is over the gear menu's area.
            canvas.InputEnabled = gearBaseInput;
            if (canvas.Button("close")) Close();
            canvas.End();
        }

        // ---------------------------------------------------------------- storage

        void DrawStorage()
        {
            long total = 0;
            foreach (var item in Sim.Rules.AllItems)
                total += Sim.State.Inventory[item.Id];
            canvas.Text("title", FarmText.Get("storage.title"));
            canvas.Text("subtitle", FarmText.Format("storage.total", total) + " · "
                + FarmText.Get("storage.space"));
            for (int t = 0; t < FarmStorage.Tabs.Length; t++)
            {
                var r = L.Button("tab_" + t).Rect;
                var selected = t == storageTab;
                if (canvas.Button(r, r, selected ? L.StorageTabs.Green : L.StorageTabs.Cream)
                    && !selected)
                {
                    FarmAudio.SwitchTab();
                    storageTab = t;
                    storagePage = 0;
                }
                canvas.TextAt("tab", FarmText.Get("storage.tab_" + FarmStorage.Tabs[t]),
                    r.center.x, r.center.y,
                    selected ? "#FDFDED" : StatusInk, selected ? "#2F4A17" : null, true);
            }

            var items = FarmStorage.Items(Sim.State, Sim.Rules, storageTab);
            // Twelve cells to a page, rounded up and never below 1: 25 items make 3 pages.
            var pages = Math.Max(1, (items.Count + 11) / 12);
            var scroll = Event.current;
            if (scroll.type == EventType.ScrollWheel)
            {
                // One page per wheel event, clamped to the pages there are.
                storagePage = Mathf.Clamp(storagePage + (scroll.delta.y > 0 ? 1 : -1), 0, pages - 1);
                scroll.Use();
            }
            // Clamped again in case a tab switch or a shrinking list left the page past the end.
            storagePage = Mathf.Clamp(storagePage, 0, pages - 1);

            if (items.Count == 0)
                canvas.Text("empty", FarmText.Get(total == 0 ? "storage.empty" : "storage.tab_empty"));
            else
            {
                // Each cell draws its card, icon, name and count chip from the spec.
                var cell = L.StorageCell;
                for (int c = 0; c < 12 && storagePage * 12 + c < items.Count; c++)
                {
                    var id = items[storagePage * 12 + c];
                    var at = MockupLayout.RectOf(L.StorageCells[c]);
                    MockupCanvas.Draw(at, canvas.Texture(L.StorageTabs.Card));
                    var seed = FarmStorage.IsSeed(id);
                    // Seed entries are drawn with the seed icon and named after the seed's item
                    // id; the count still uses the stored id.
                    var itemId = seed ? FarmStorage.SeedId(id) : id;
                    if (seed) IconFit("Seeds/" + itemId, Relative(cell.Goods, at.x, at.y));
                    else Goods(id, Relative(cell.Goods, at.x, at.y));
                    canvas.TextAt("item_name", FarmText.Item(itemId),
                        at.center.x, at.y + cell.NameCy, null, null, false);
                    var badge = Relative(cell.Badge, at.x, at.y);
                    MockupCanvas.Draw(badge, canvas.Texture(L.StorageTabs.Pill));
                    canvas.TextAt("item_count", "×" + FarmStorage.Count(Sim.State, id),
                        badge.center.x, badge.center.y, null, null, false);
                }
            }

            // The arrows dim at either end of the list.
            if (pages > 1)
            {
                // The arrows are disabled at either end, so these steps stay within the pages.
                PageArrow(L.Button("page_prev").Rect, false, storagePage > 0, "merchant.page_prev", () => storagePage--);
                PageArrow(L.Button("page_next").Rect, true, storagePage + 1 < pages, "merchant.page_next", () => storagePage++);
                canvas.Text("page", (storagePage + 1) + "/" + pages);
            }
        }

        void DrawColony()
        {
            var colony = Sim.State.Colonies.Find(c => c.Id == catId);
            // A colony that no longer exists closes the card.
            if (colony == null) { Close(); return; }
            canvas.TextAt("name", FarmColonies.Name(colony), 1435f, 250f);
            canvas.TextAt("job", FarmText.Get("colony.residents"), 1435f, 320f);
            for (int i = 0; i < colony.Cats.Count; i++)
            {
                var cat = colony.Cats[i];
                // Residents are listed 78px apart from y 415 down; the loop has no upper limit.
                var y = 415 + i * 78;
                hud.DrawPortrait(Centre(1200f, y, 64f, 64f), cat.Id);
                canvas.Text(new MockupText { Cx = 1490, Cy = y, Size = 28, Color = "#2E1005", MaxWidth = 470 }, CatName(cat));
            }
        }

        void ThresholdMark(int barIndex, double fraction)
        {
            if (Event.current.type != EventType.Repaint) return;
            // A 2px darkened line marks the fraction along the bar; it is drawn only on Repaint.
            var x = L.Bars.Left + (float)FarmPanelModel.BarWidth(fraction, L.Bars.Width);
            var colour = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.45f);
            GUI.DrawTexture(new Rect(x - 1, L.Bars.Tops[barIndex], 2, L.Bars.Height), Texture2D.whiteTexture);
            GUI.color = colour;
        }

        /// Splits a clock window at midnight exactly as the simulation and mockup do; with a peg
        /// radius the bands leave room for the pegs.
        void Window(int start, int end, float x0, float x24, float cy, float height, string texture, float cap, float pegRadius = 0f)
        {
            var bands = pegRadius > 0f
                ? (IEnumerable<(double, double)>)FarmPanelModel.ScheduleBands(start, end, x0, x24, pegRadius)
                : FarmPanelModel.Segments(start, end).Select(span =>
                    (FarmPanelModel.HourX(span.Item1, x0, x24), FarmPanelModel.HourX(span.Item2, x0, x24)));
            foreach (var (left, right) in bands)
                canvas.ThreeSlice(texture, new Rect((float)left, cy - height / 2, (float)(right - left), height), cap);
        }

        void DrawCat()
        {
            var h = Sim.Helper(catId);
            // A helper that no longer exists closes the card.
            if (h == null) { Close(); return; }
            var brain = h.Brain;

            foreach (var texture in new[] { "icon_energy", "icon_hunger", "icon_mood", "hours_sprig" })
                canvas.Piece(texture);
            var job = brain.Job.ToString().ToLowerInvariant();
            var portrait = L.Portrait;
            hud.DrawPortrait(Centre(portrait.Cx, portrait.Cy, portrait.R * 2, portrait.R * 2), catId);
            Icon("CatCard/job_" + job, MockupLayout.RectOf(L.JobIcon));

            FixedTexts();
            canvas.Text("name", CatName(h));
            var tier = FarmPanelModel.Tier(Sim.Rules, h, brain.Job);
            canvas.Text("job", tier > 0 ? FarmText.Format("card.job_tier", FarmText.Get("job." + job), tier) : FarmText.Get("job." + job));
            // Only helper 0's card shows the beds line.
            if (h.Id == 0)
                canvas.Text(new MockupText { Cx = 1435, Cy = 379, Size = 25, Color = "#2E1005", MaxWidth = 620 },
                    FarmPanelModel.Beds(Sim));

            var clock = brain.BodyClock switch { CatBodyClock.EarlyBird => "early", CatBodyClock.NightOwl => "night", _ => "day" };
            var drive = brain.Drive switch { CatDrive.Lazy => "lazy", CatDrive.Proactive => "eager", _ => "normal" };
            // Clumsy wins over any other trait; otherwise the first trait, or FruitLover when
            // there are none. Every trait but Clumsy shows the heart icon.
            var trait = brain.Has(CatTrait.Clumsy) ? CatTrait.Clumsy : brain.Traits != null && brain.Traits.Length > 0 ? brain.Traits[0] : CatTrait.Glutton;
            var icons = new[] { "clock_" + clock, "drive_" + drive, trait == CatTrait.Clumsy ? "trait_clumsy" : "heart" };
            var keys = new[] { clock == "early" ? "early_bird" : clock == "night" ? "night_owl" : "day_cat", drive, trait.ToString().ToLowerInvariant() };
            for (int i = 0; i < 3; i++)
            {
                Icon("CatCard/" + icons[i], MockupLayout.RectOf(L.TraitIcons[i]));
                canvas.Text("trait" + i, FarmText.Get("trait." + keys[i]));
            }

            // Energy is scaled by the rules' maximum; hunger and mood are already out of 100.
            var values = new[] { h.Energy / Sim.Rules.Helper.EnergyMax, brain.Hunger / 100d, brain.Mood / 100d };
            for (int i = 0; i < 3; i++)
                canvas.ThreeSlice(L.Bars.Textures[i],
                    new Rect(L.Bars.Left, L.Bars.Tops[i],
                        (float)FarmPanelModel.BarWidth(values[i], L.Bars.Width), L.Bars.Height),
                    L.Bars.Cap);
            ThresholdMark(0, Sim.Rules.Helper.TiredBelow / Sim.Rules.Helper.EnergyMax);
            // Hunger is marked at 75%, 45% and 15%.
            ThresholdMark(1, 0.75);
            ThresholdMark(1, 0.45);
            ThresholdMark(1, 0.15);
            ThresholdMark(2, Sim.Rules.Brain.Needs.MoodMidpoint / 100d);

            var active = h.Activity.ToString().ToLowerInvariant();
            // Only these seven activities have their own icons; any other activity shows the job
            // icon.
            var activityIcon = new[] { "water", "plow", "plant", "harvest", "quarry", "eat", "sleep" }.Contains(active) ? "act_" + active : "job_" + job;
            Icon("CatCard/" + activityIcon, MockupLayout.RectOf(L.ActivityIcon));

            // Log carrying has its own key, unlike the lowercased activity names.
            var activityKey = h.Activity == Activity.CarryLog ? "activity.carry_log" : "activity." + active;
            var status = FarmPanelModel.StatusKey(Sim, h);
            // A status message, when there is one, replaces the "now doing" line.
            canvas.Text("activity", status != null ? FarmText.Get(status)
                : FarmText.Format("card.now", FarmText.Get(activityKey)));

            // Where this cat would rather work, against the farm's hours.
            var chart = L.Chart;
            var preferred = FarmPanelModel.Preferred(brain.BodyClock);
            foreach (int label in chart.HourLabels)
                canvas.Text(new MockupText
                {
                    Cx = (float)FarmPanelModel.HourX(label, chart.X0, chart.X24), Cy = chart.HourCy, Size = chart.HourSize,
                    Color = chart.HourColor, MaxWidth = 50
                }, label.ToString());
            canvas.Text("row_cat", CatName(h));
            Window(preferred.Item1, preferred.Item2, chart.X0, chart.X24, chart.Rows[0], chart.BarHeight, chart.Textures[0], chart.Cap);
            var schedule = Sim.State.WorkSchedule;
            Window(schedule.StartHour, schedule.EndHour, chart.X0, chart.X24, chart.Rows[1], chart.BarHeight, chart.Textures[1], chart.Cap);
            if (FarmPanelModel.Clash(brain.BodyClock, schedule))
                Image(chart.Clash.Texture, Centre(chart.Clash.Cx, chart.Clash.Cy, chart.Clash.Size, chart.Clash.Size));
            if (canvas.Button("follow")) { game.CameraRig.Follow(h); Close(); }
            // Achievements are checked straight after the job changes.
            if (canvas.Button("change_job")) { BrainJobs.Cycle(brain, Sim.Rules.AnimalsEnabled); FarmAchievements.Check(Sim.State, Sim.Rules); hud.MessageText("card.job_changed"); }
            canvas.Text("follow", FarmText.Get("card.follow"));
            canvas.Text("change_job", FarmText.Get("card.change_job"));
        }

        void DrawSchedule()
        {
            FixedTexts();
            var strip = L.Strip;
            var schedule = Sim.State.WorkSchedule;
            var ev = Event.current;
            // The drag is applied before the band and pegs are drawn, so they show the new hour in
            // the same frame.
            if (draggingPeg >= 0 && (ev.type == EventType.MouseDrag || ev.type == EventType.MouseUp))
            {
                var hour = FarmPanelModel.DragHour(ev.mousePosition.x, strip.X0, strip.X24);
                // Recorded on every drag event, whether or not the hour changes.
                FarmAchievementEvents.ScheduleChanged(Sim.State);
                // StepStart and StepEnd take a change in hours, not an absolute hour. The delta is
                // taken from the current value so the peg lands on the hour under the pointer.
                if (draggingPeg == 0) schedule.StepStart(hour - schedule.StartHour);
                else schedule.StepEnd(hour - schedule.EndHour);
                // Releasing the mouse ends the drag and frees hotControl; draggingPeg -1 means no
                // peg is held, 0 the start peg, 1 the end peg.
                if (ev.type == EventType.MouseUp) { draggingPeg = -1; GUIUtility.hotControl = 0; }
                ev.Use();
            }

            Window(schedule.StartHour, schedule.EndHour, strip.X0, strip.X24, strip.Cy, strip.Band.Height, strip.Band.Texture, strip.Band.Cap, strip.Peg[0] / 2f);
            foreach (int label in strip.HourLabels)
                canvas.TextAt("hour", label.ToString("00") + ":00", (float)FarmPanelModel.HourX(label, strip.X0, strip.X24), strip.HourCy);
            // The end peg's position comes from EndPegHour rather than EndHour directly, so a
            // window that crosses midnight places its peg where the model says.
            var pegHours = new[] { schedule.StartHour, FarmPanelModel.EndPegHour(schedule.StartHour, schedule.EndHour) };
            for (int i = 0; i < 2; i++)
            {
                var cx = (float)FarmPanelModel.HourX(pegHours[i], strip.X0, strip.X24);
                var r = Centre(cx, strip.Cy, strip.Peg[0], strip.Peg[1]);
                Image("peg", r);
                // Both pegs request a control id on every event pass, in the same order, so IMGUI
                // hands out the same ids for hotControl on each pass.
                var id = GUIUtility.GetControlID(FocusType.Passive, r);
                if (ev.type == EventType.MouseDown && ev.button == 0 && r.Contains(ev.mousePosition))
                {
                    draggingPeg = i;
                    GUIUtility.hotControl = id;
                    ev.Use();
                }
                var bubble = strip.Bubble;
                // The bubble's centre x, kept within the strip for a bubble of width W.
                var bubbleX = (float)FarmPanelModel.BubbleCenter(cx, strip.X0, strip.X24, bubble.W);
                Image(bubble.Texture, Centre(bubbleX, strip.Cy + bubble.Dy, bubble.W, bubble.H));
                canvas.TextAt("bubble", pegHours[i].ToString("00") + ":00", bubbleX, strip.Cy + bubble.Dy + bubble.TextDy);
            }

            for (int i = 0; i < L.Presets.Cells.Length; i++)
            {
                // One rules preset per layout cell, by index, so Rules.WorkSchedules needs at
                // least as many entries as there are preset cells.
                var preset = Sim.Rules.WorkSchedules[i];
                var rect = MockupLayout.RectOf(L.Presets.Cells[i]);
                // The ring marks a preset only when both hours match the current schedule exactly;
                // a dragged schedule matches none.
                if (preset.StartHour == schedule.StartHour && preset.EndHour == schedule.EndHour)
                    Native(L.Presets.Selected.Texture,
                        rect.x + L.Presets.Selected.Dx, rect.y + L.Presets.Selected.Dy);
                if (canvas.Button(rect, rect, null))
                {
                    FarmAchievementEvents.ScheduleChanged(Sim.State);
                    // A fresh schedule from the preset replaces the current one rather than
                    // changing it in place.
                    Sim.State.WorkSchedule = preset.Create();
                }
                canvas.TextAt("preset", FarmText.Get("schedule." + preset.Id), rect.center.x, rect.y + L.Presets.NameDy);
                canvas.TextAt("preset_hours", preset.StartHour.ToString("00") + "-" + preset.EndHour.ToString("00"),
                    rect.center.x, rect.y + L.Presets.HoursDy);
            }

            // Helpers grouped by body clock, each with a mark for how the current hours suit them.
            for (int g = 0; g < L.Groups.Length; g++)
            {
                var group = L.Groups[g];
                var cats = Sim.State.Helpers.Where(c =>
                    (int)(c.Brain.BodyClock ?? CatBodyClock.DayCat) == g).ToArray();
                canvas.TextAt("group", FarmText.Get("schedule.group." + group.Clock) + " " + cats.Length,
                    group.Left, group.Cy);
                for (int i = 0; i < Math.Min(cats.Length, group.Heads.Length); i++)
                {
                    var x = group.Heads[i][0];
                    var cy = group.Heads[i][1];
                    hud.DrawPortrait(Centre(x, cy, L.Head.Size, L.Head.Size), cats[i].Id);
                    var mood = FarmPanelModel.ScheduleMood(cats[i].Brain.BodyClock, schedule);
                    var bubble = L.Head.Bubble;
                    Image("mood_" + mood, Centre(x + bubble.Dx, cy + bubble.Dy, bubble.Size, bubble.Size));
                }
                // Helpers beyond the group's head slots are summed up as "+n" beside the last
                // head.
                if (cats.Length > group.Heads.Length)
                {
                    var last = group.Heads[group.Heads.Length - 1];
                    canvas.TextAt("group", "+" + (cats.Length - group.Heads.Length),
                        last[0] + L.Head.Size / 2 + 8, last[1]);
                }
            }

            foreach (var item in L.Intensity)
            {
                var mode = item.Mode == "relax" ? WorkMode.Relax : item.Mode == "push" ? WorkMode.Exploit : WorkMode.Normal;
                if (Sim.State.WorkMode == mode)
                    Native(L.IntensityRing.Texture, item.Cx + L.IntensityRing.Dx, item.Cy + L.IntensityRing.Dy);
                var hit = Centre(item.Cx, item.Cy, L.IntensityHit * 2, L.IntensityHit * 2);
                // The hit rect is a square, but a click counts only inside the circle of radius
                // IntensityHit. Corner clicks are swallowed without changing the mode.
                if (canvas.Button(hit, hit, null)
                    && ((Vector2)ev.mousePosition - new Vector2(item.Cx, item.Cy)).sqrMagnitude <= L.IntensityHit * L.IntensityHit)
                    Sim.SetWorkMode(mode);
                canvas.TextAt("mode", FarmText.Get("mode." + item.Mode), item.Cx, item.LabelCy);
            }
        }

        /// The trade button fades when it cannot be pressed.
        public static Color MerchantButtonColor(Color color, bool possible) =>
            new Color(color.r, color.g, color.b, color.a * (possible ? 1f : 0.45f));

        void DrawMerchant()
        {
            basket.Sync(Sim);
            var closed = !Sim.MarketOpen;
            foreach (var texture in new[] { "coin_top", "coin_total" })
                canvas.Piece(texture);
            foreach (var key in new[] { "title", "total_label" })
            {
                var slot = L.Text(key);
                canvas.Text(key, FarmText.Get(slot.Key));
            }
            canvas.Text("coins", Sim.State.Coins.ToString());
            var basketTitle = L.Text("basket_title");
            if (closed)
                canvas.Text(new MockupText
                {
                    Cx = basketTitle.Cx, Cy = basketTitle.Cy, Left = basketTitle.Left, MaxWidth = 700, Size = 28,
                    Color = basketTitle.Color, Align = "left"
                }, FarmText.Format(basket.Selling ? "merchant.marked_until" : "merchant.arrives", Sim.MerchantArrivalText()));
            else canvas.Text("basket_title", FarmText.Get(basketTitle.Key));

            // Buying and Selling share the panel, so the basket and wallet need no second panel.
            for (int t = 0; t < 2; t++)
            {
                var key = t == 0 ? "tab_buy" : "tab_sell";
                var sell = t == 1;
                var selected = basket.Selling == sell;
                var r = MockupLayout.RectOf(t == 0 ? L.MerchantTabs.Buy : L.MerchantTabs.Sell);
                if (canvas.Button(L.Button(key).Rect, r,
                    selected ? L.MerchantTabs.Green : L.MerchantTabs.Cream)
                    && !selected)
                {
                    FarmAudio.SwitchTab();
                    basket.Select(Sim, sell);
                    merchantPage = 0;
                }
                var slot = L.Text(key);
                canvas.TextAt(key, FarmText.Get(slot.Key), slot.Cx, slot.Cy,
                    selected ? "#FDFDED" : StatusInk, selected ? "#2F4A17" : null, true);
            }

            // The mouse wheel pages the packets, the same way Q/E does.
            var scroll = Event.current;
            if (scroll.type == EventType.ScrollWheel)
            {
                Page(scroll.delta.y > 0 ? 1 : -1);
                scroll.Use();
            }
            var items = MerchantItems();
            // Buy and Sell have different listing counts, so a page is clamped into
            // whichever one the switch lands on.
            merchantPage = Math.Min(merchantPage, Math.Max(0, (items.Length - 1) / 6));

            for (int c = 0; c < 6 && merchantPage * 6 + c < items.Length; c++)
            {
                var rule = items[merchantPage * 6 + c];
                var cell = MockupLayout.RectOf(L.Cells[c]);
                var card = L.Cell;
                var have = MerchantBasket.StoredGoods(Sim.Rules, rule.Id);
                var babyAnimal = MerchantBasket.Animal(Sim.Rules, rule.Id);
                // Animals need free pen room. Other listings count as available when selling, when
                // they are stored goods or tree seeds, or when the crop is unlocked.
                var available = babyAnimal != null
                    ? FarmAnimals.PurchaseRoom(Sim.State, Sim.Rules, babyAnimal) > 0
                    : basket.Selling || have
                        || MerchantBasket.TreeSeed(Sim.Rules, rule.Id) != null
                        || Sim.State.UnlockedCrops.Contains(rule.Id);
                // Nothing can be bought while the market is away.
                var possible = available && (basket.Selling || !closed);
                basket.Items.TryGetValue(rule.Id, out var owned);
                if (owned > 0)
                    Native(card.Selected.Texture, cell.x + card.Selected.Dx, cell.y + card.Selected.Dy);
                var package = Relative(card.Packet, cell.x, cell.y);
                var previous = GUI.color;
                if (!possible) GUI.color = new Color(0.55f, 0.55f, 0.55f, 0.55f);
                // Sell listings and stored goods show the goods art and the owned count; young
                // animals, seeds and locked items each get their own picture.
                if (basket.Selling || have)
                {
                    Goods(rule.Id, Relative(card.Goods ?? card.Packet, cell.x, cell.y));
                    canvas.TextAt("owned", FarmText.Format("merchant.owned", Sim.State.Inventory[rule.Id]),
                        cell.x + card.OwnedLeft, cell.y + card.OwnedCy);
                }
                else if (babyAnimal != null)
                    YoungGoods(rule.Id, babyAnimal.Id, package);
                else if (available)
                    Icon("Seeds/" + rule.Id, package);
                else MissingTexture(hud.Ui.Texture("V02/Icons/Seeds/" + rule.Id), package);
                GUI.color = previous;

                if (!available)
                {
                    canvas.TextAt("item_name", FarmText.Item(rule.Id), cell.center.x, cell.y + card.NameCy);
                    Image("coin_small", Relative(card.Coin, cell.x, cell.y));
                    canvas.TextAt("item_price", rule.SeedCost.ToString(), cell.x + card.PriceLeft, cell.y + card.PriceCy);
                    var lock_ = hud.Ui.Texture("Icons/padlock_badge") ?? hud.Ui.Texture("Kit/lock-badge");
                    var message = FarmText.Get("merchant.locked");
                    // Created once, but font and size are set again on every use.
                    if (merchantStatusStyle == null) merchantStatusStyle = new GUIStyle(hud.Ui.Center);
                    var textSize = L.Text("item_unlock").Size + 2;
                    merchantStatusStyle.font = hud.Ui.Font;
                    merchantStatusStyle.fontSize = textSize;
                    var textWidth = merchantStatusStyle.CalcSize(hud.Ui.Content(message)).x;
                    // The pill spans the padlock, its padding and the measured text, at the
                    // layout's unlock text size plus 2px.
                    var pill = MerchantLockPill(package, 32f + textWidth + 28f, LockPillHeight);
                    hud.Ui.PaperNote(pill);
                    MockupCanvas.Draw(new Rect(pill.x + LockPad, pill.center.y - 13f, LockIcon, LockIcon), lock_);
                    CardText(new Rect(pill.x + LockPad + LockIcon + LockGap, pill.y, textWidth, pill.height), message, textSize);
                    hud.Ui.Hover(cell, FarmUnlocks.ListingTooltip(Sim.State, Sim.Rules, rule.Id));
                }
                else
                {
                    canvas.TextAt("item_name", FarmText.Item(rule.Id), cell.center.x, cell.y + card.NameCy);
                    Image("coin_small", Relative(card.Coin, cell.x, cell.y));
                    if (basket.Selling)
                    {
                        // The nightly trend, shown where the player reads the price.
                        var trend = FarmMarket.PriceFactor(Sim.State, Sim.Rules, rule.Id);
                        canvas.TextAt("item_price", FarmMarket.UnitPrice(Sim.State, Sim.Rules, rule.Id).ToString(),
                            cell.x + card.PriceLeft, cell.y + card.PriceCy, trend < LowPriceFactor ? LowPriceInk : null);
                        if (FarmMarket.StockBased(Sim.Rules))
                            hud.Ui.Hover(cell, FarmText.Format("merchant.market_stock",
                                (object)FarmMarket.Stock(Sim.State, Sim.Rules, rule.Id)));
                        else if (trend < LowPriceFactor)
                            hud.Ui.Hover(cell, FarmText.Format("merchant.price_low", Mathf.RoundToInt((float)(trend * 100))));
                    }
                    else
                    {
                        var key = FarmMarket.PurchaseKey(Sim.Rules, rule.Id);
                        var forSale = FarmMarket.Stock(Sim.State, Sim.Rules, key);
                        canvas.TextAt("item_price",
                            forSale <= 0 ? "—" : FarmMarket.PurchaseUnitPrice(Sim.State, Sim.Rules, rule.Id).ToString(),
                            cell.x + card.PriceLeft, cell.y + card.PriceCy);
                        if (FarmMarket.StockBased(Sim.Rules))
                            hud.Ui.Hover(cell, FarmText.Format("merchant.market_stock",
                                FarmMarket.Unlimited(Sim.Rules, key) ? "∞" : forSale.ToString()));
                    }
                }

                // The badge counts what is in the basket.
                if (owned > 0)
                {
                    var badge = FarmHudGeometry.Badge(cell, card.Badge);
                    Image("badge", badge);
                    canvas.TextInRect("badge", "×" + owned, FarmHudGeometry.BadgeText(badge));
                }
                if (!basket.Selling && newCrops.Contains(rule.Id))
                {
                    var tag = card.TagNew;
                    var matrix = GUI.matrix;
                    FarmUiSkin.RotateAround(tag.Angle,
                        new Vector2(cell.x + tag.TextDx, cell.y + tag.TextDy));
                    Native(tag.Texture, cell.x + tag.Dx, cell.y + tag.Dy);
                    canvas.TextAt("tag_new", FarmText.Get("merchant.new"),
                        cell.x + tag.TextDx, cell.y + tag.TextDy);
                    GUI.matrix = matrix;
                }
                if (basket.Selling && card.SellAll != null)
                {
                    var sellAll = Relative(card.SellAll, cell.x, cell.y);
                    if (canvas.Button(sellAll, sellAll, "badge")) basket.AddAll(Sim, rule.Id);
                    canvas.TextAt("sell_all", FarmText.Get("merchant.sell_all"),
                        sellAll.center.x, sellAll.center.y);
                    hud.Ui.Hover(sellAll, FarmText.Get("merchant.sell_all_tip"));
                }
                // A click on an unavailable packet is still taken by the cell button, but adds
                // nothing.
                if (canvas.Button(cell, cell, null) && possible) basket.Add(Sim, rule.Id);
                if (closed && !basket.Selling)
                    hud.Ui.Hover(cell, FarmText.Get("merchant.away"));
            }

            var pages = Math.Max(1, (items.Length + 5) / 6);
            if (pages > 1)
            {
                // The arrows flank the cells, centred on their height.
                var left = L.Cells.Min(cell => cell[0]);
                var right = L.Cells.Max(cell => cell[0] + cell[2]);
                var top = L.Cells.Min(cell => cell[1]);
                var bottom = L.Cells.Max(cell => cell[1] + cell[3]);
                // The arrows sit 2px outside the cells' outer edges, as 38px squares centred on
                // the cells' combined height.
                var middle = (top + bottom) * 0.5f;
                PageArrow(new Rect(left - 40f, middle - 19f, 38f, 38f), false, merchantPage > 0,
                    "merchant.page_prev", () => Page(-1));
                PageArrow(new Rect(right + 2, middle - 19f, 38f, 38f), true, merchantPage + 1 < pages,
                    "merchant.page_next", () => Page(1));
                // The page count sits on the coin pill's line.
                canvas.Text(new MockupText
                {
                    Cx = right - 70f, Cy = L.Piece("coin_top").Rect.center.y, Size = 26,
                    MaxWidth = 120, Color = StatusInk, Align = "center"
                }, FarmText.Format("merchant.page", merchantPage + 1, pages));
            }

            var basketSlots = L.Basket;
            int shown = 0;
            // Only the first basketSlots.Max basket entries are drawn; any further entries stay in the
            // basket and still count toward the total.
            foreach (var entry in basket.Items)
            {
                if (shown >= basketSlots.Max) break;
                var at = Relative(basketSlots.First, shown * basketSlots.Pitch, 0f);
                if (basket.Selling || MerchantBasket.StoredGoods(Sim.Rules, entry.Key)) Goods(entry.Key, at);
                else
                {
                    var animal = MerchantBasket.Animal(Sim.Rules, entry.Key);
                    if (animal != null) YoungGoods(entry.Key, animal.Id, at);
                    else Icon("Seeds/" + entry.Key, at);
                }
                canvas.TextInRect("basket_count", "×" + entry.Value,
                    FarmHudGeometry.BasketCount(at, basketSlots.CountDx, basketSlots.Pitch));
                shown++;
            }
            canvas.Text("total", basket.Total(Sim).ToString());

            // While the market is away, Sell turns into clearing the marks.
            var marks = basket.Selling && closed;
            var was = GUI.enabled;
            var wasInput = canvas.InputEnabled;
            // When selling while the market is away, the button clears the marks and works
            // whenever the basket holds anything. Otherwise the basket itself must be legal to
            // trade.
            var canPress = was && (marks ? basket.Items.Count > 0 : basket.Legal(Sim));
            var colour = GUI.color;
            GUI.color = MerchantButtonColor(colour, canPress);
            canvas.InputEnabled = wasInput && canPress;
            // The press is gated through canvas.InputEnabled, and the fade comes from GUI.color.
            // GUI.enabled is held true while the button draws, and all three are restored right
            // after.
            GUI.enabled = true;
            if (canvas.Button("buy"))
            {
                if (marks) basket.ClearMarks(Sim);
                else if (basket.Trade(Sim)) FarmAudio.Confirm();
            }
            var b = L.Text("buy");
            canvas.TextAt("buy", FarmText.Get(marks ? "merchant.clear_marks"
                : basket.Selling ? "merchant.sell" : "merchant.buy"), b.Cx, b.Cy, "#FFFFFF");
            GUI.color = colour;
            GUI.enabled = was;
            canvas.InputEnabled = wasInput;
            if (closed && !basket.Selling)
                hud.Ui.Hover(L.Button("buy").Rect, FarmText.Get("merchant.away"));
        }

        /// A sticker drawn plainly once earned, or through the sticker shader while missing.
        void Sticker(string id, Rect r, bool missing)
        {
            var texture = hud.Ui.Texture("V02/Icons/Stickers/" + id);
            if (texture == null) return;
            // Earned stickers draw plainly; a missing texture draws nothing.
            if (!missing) { MockupCanvas.Draw(r, texture); return; }
            MissingTexture(texture, r);
        }

        void MissingTexture(Texture2D texture, Rect r)
        {
            if (texture == null) return;
            if (stickerMaterial == null)
            {
                var shader = Resources.Load<Shader>("Shaders/FarmUiSticker");
                if (shader != null)
                    stickerMaterial = new Material(shader) { hideFlags = HideFlags.DontSave };
            }

            // Drawn only on Repaint, through the sticker material.
            if (Event.current.type == EventType.Repaint && stickerMaterial != null)
                Graphics.DrawTexture(r, texture, new Rect(0f, 0f, 1f, 1f), 0, 0, 0, 0,
                    UnityEngine.Color.white, stickerMaterial);
        }

        // ---------------------------------------------------------------- album

        /// The album: a tab for each achievement category and one for the critters, then the open
        /// spread of stickers, twelve to a spread.
        void DrawAlbum()
        {
            for (int t = 0; t < AlbumTabs.Length; t++)
            {
                var tab = L.Tabs[t];
                var r = Centre(tab.Cx, tab.Cy, tab.R * 2, tab.R * 2);
                if (AlbumTabs[t] == category)
                {
                    var ring = canvas.Texture(L.TabSelected.Texture);
                    if (ring != null) MockupCanvas.Draw(new Rect(tab.Cx + L.TabSelected.OffsetX, tab.Cy + L.TabSelected.OffsetY, ring.width, ring.height), ring);
                }
                if (tab.Icon != null) MockupCanvas.Draw(MockupLayout.RectOf(tab.Icon), hud.Ui.Texture(AlbumTabIcon));
                if (canvas.Button(r, r, null) && AlbumTabs[t] != category)
                {
                    FarmAudio.SwitchTab();
                    category = AlbumTabs[t];
                    albumPage = 0;
                }
            }
            if (category == "critters") { DrawCritterPage(); return; }
            int count = Sim.Rules.Achievements.Count(a => a.Category == category);
            int spreads = Math.Max(1, (count + L.PerPage - 1) / L.PerPage);
            albumPage = Mathf.Clamp(albumPage, 0, spreads - 1);
            var was = GUI.enabled;
            GUI.enabled = was && albumPage > 0;
            if (canvas.Button("prev")) albumPage--;
            GUI.enabled = was && albumPage + 1 < spreads;
            if (canvas.Button("next")) albumPage++;
            GUI.enabled = was;
            var save = Sim.State.Achievements;
            var spread = FarmAchievements.Spread(Sim.Rules, category, albumPage, L.PerPage);
            for (int i = 0; i < spread.Length; i++)
            {
                var rule = spread[i];
                var slot = L.Slots[i];
                var r = Centre(slot.Cx, slot.Cy, slot.R * 2, slot.R * 2);
                bool earned = save.Earned.TryGetValue(rule.Id, out var date);
                // A concealed achievement shows nothing of itself, as a critter not yet seen.
                if (FarmAchievements.Concealed(rule, save))
                {
                    Image(L.Hidden, r);
                    canvas.TextAt("name", "???", slot.Cx, slot.NameCy, L.Colors.Hidden);
                    continue;
                }
                Sticker(rule.Id, r, !earned);
                canvas.TextAt("name", FarmText.Get("achievement." + rule.Id), slot.Cx, slot.NameCy,
                    earned ? L.Colors.Earned : L.Colors.Missing);
                if (earned) canvas.TextAt("date", date.ToString(), slot.Cx, slot.DateCy);
            }
            for (int i = 0; i < 2; i++)
                canvas.TextAt("page", (albumPage * 2 + i + 1).ToString(),
                    L.PageNumbers[i][0], L.PageNumbers[i][1]);
        }

        void DrawCritterPage()
        {
            var was = GUI.enabled;
            GUI.enabled = false;                 // The critter page has no second page.
            canvas.Button("prev");
            canvas.Button("next");
            GUI.enabled = was;
            // The i-th critter goes to slot slots[i]: the first three fill slots 0–2, the next
            // three 6–8, then 3–5 and 9–11.
            var slots = new[] { 0, 1, 2, 6, 7, 8, 3, 4, 5, 9, 10, 11 };
            for (int i = 0; i < AlbumCritters.Length; i++)
            {
                var id = AlbumCritters[i];
                var slot = L.Slots[slots[i]];
                var r = Centre(slot.Cx, slot.Cy, slot.R * 2, slot.R * 2);
                // A critter stays hidden as "???" until it has at least one sighting.
                var seen = Sim.State.Wildlife.Sightings.TryGetValue(id, out var sighting) && sighting.Count > 0;
                if (seen) MockupCanvas.Draw(r, hud.Ui.Texture("V02/Icons/Critters/" + id));
                else Image(L.Hidden, r);
                canvas.TextAt("name", seen ? FarmText.Get("critter." + id) : "???",
                    slot.Cx, slot.NameCy, seen ? L.Colors.Earned : L.Colors.Hidden);
                if (seen)
                    canvas.TextAt("date", sighting.Count == 1
                        ? FarmText.Get("album.seen_once") : FarmText.Format("album.seen", sighting.Count),
                        slot.Cx, slot.DateCy);
            }
            for (int i = 0; i < 2; i++)
                canvas.TextAt("page", (i + 1).ToString(),
                    L.PageNumbers[i][0], L.PageNumbers[i][1]);
        }

        public void Dispose()
        {
            // Releases the material made for stickers, if one was made.
            if (stickerMaterial != null) GreyboxMaterials.Release(stickerMaterial);
        }

        // ---------------------------------------------------------------- building card

        public bool IsBuildingCard => screen == "BuildingCard";

        bool BuildingCardPlain
        {
            get
            {
                if (screen != "BuildingCard") return false;
                var building = Sim.State.Buildings.Find(x => x.Id == buildingCardId);
                // Buildings other than stations and the quarry shed use the plain card art.
                return building != null && !FarmProducers.Station(building.Type) && building.Type != "quarry_shed";
            }
        }

        public static bool HasBuildingCard(FarmRules rules, string type) =>
            type != "campfire" && type != "table" && type != "hut" && type != "ahumadero"
            && (!rules.AnimalsEnabled || rules.Animals.ForPen(type) == null);

        public void OpenBuilding(int buildingId)
        {
            Open("BuildingCard");
            // Stored after Open, because Open's call to Close would otherwise wipe the card's
            // state.
            buildingCardId = buildingId;
            campfirePage = 0;
            stationSelected = null;
        }

        void DrawBuildingCard()
        {
            var building = Sim.State.Buildings.Find(x => x.Id == buildingCardId);
            // The card closes itself once the building is gone, unfinished or marked for
            // demolition.
            if (building == null || building.Stage != BuildingStage.Done || building.Demolish) { Close(); return; }
            canvas.Text("title", FarmText.Get(BuildingTool.NameKey(building.Type)));
            if (FarmProducers.Station(building.Type)) DrawStation(building);
            else DrawBuildingInfo(building);
            if (building.Type == "quarry_shed") DrawQuarryOrder(building);
            DrawGear(building);
        }

        void DrawQuarryOrder(BuildingState building)
        {
            var anchor = Sim.Buildings.Anchor(building);
            var ordered = Sim.PendingPlotOrder(anchor) != null;
            // Quarrying waits if this plot already has a pending order or 12 avatar orders are
            // queued.
            var possible = !ordered && Sim.State.AvatarOrders.Count < FarmSimulation.AvatarQueueLimit;
            var was = GUI.enabled;
            GUI.enabled = was && possible;
            // The button is both disabled and rechecked after the click, so a disabled press never
            // places an order.
            if (canvas.Button(L.Button("cook").Rect, L.Piece("cook_button").Rect, possible ? "cook_button" : "cook_button_disabled")
                && possible && Sim.OrderAvatar(anchor, AvatarOrderKind.Quarry, null))
                FarmAudio.Confirm();
            GUI.enabled = was;
            canvas.Text("cook", ordered ? FarmText.Get("station.ordered") : FarmText.Get("plot.quarry"));
        }

        void DrawStation(BuildingState building)
        {
            var rows = CookingCardModel.StationRows(Sim.State, Sim.Rules, building);
            var slots = CardSlots();
            // A station with nothing to make, or a layout with no row slots, shows the plain info
            // rows instead.
            if (rows.Length == 0 || slots == 0) { DrawBuildingInfo(building); return; }
            // Pages round up: 7 rows in 3 slots make 3 pages.
            var pages = (rows.Length + slots - 1) / slots;
            campfirePage = Mathf.Clamp(campfirePage, 0, pages - 1);
            // A selection that is still listed is kept. Otherwise it falls to the recipe being
            // made (if active) or the ordered one, and then to the first row. That is why First
            // below always finds a row.
            if (stationSelected == null || !rows.Any(r => r.DishId == stationSelected))
                stationSelected = rows.FirstOrDefault(r =>
                        r.DishId == (building.StationActive ? building.StationRecipe : building.StationOrder))?.DishId
                    ?? rows[0].DishId;
            for (int i = 0; i < slots; i++)
            {
                var index = campfirePage * slots + i;
                if (index < rows.Length) DrawStationRow(building, rows[index], i);
            }
            if (pages > 1)
            {
                PageArrow(L.Piece("page_prev").Rect, false, campfirePage > 0, "merchant.page_prev", () => campfirePage--);
                PageArrow(L.Piece("page_next").Rect, true, campfirePage + 1 < pages, "merchant.page_next", () => campfirePage++);
            }
            var selected = rows.First(r => r.DishId == stationSelected);
            var making = building.StationActive && building.StationRecipe == selected.DishId;
            var ordered = building.StationOrder == selected.DishId;
            var possible = selected.CanCook && !making && !ordered;
            var face = L.Piece("cook_button").Rect;
            var hit = L.Button("cook").Rect;
            var was = GUI.enabled;
            GUI.enabled = was && possible;
            if (canvas.Button(hit, face, possible ? "cook_button" : "cook_button_disabled") && possible
                && Sim.OrderStation(building.Id, selected.DishId))
                FarmAudio.Confirm();
            GUI.enabled = was;
            // "Ordered" takes precedence over "making". The oven's button reads bake; every other
            // station reads press.
            canvas.Text("cook", ordered ? FarmText.Get("station.ordered")
                : making ? FarmText.Get("station.making")
                : FarmText.Format(building.Type == "oven" ? "station.bake" : "station.press",
                    LowerFirst(FarmText.Item(selected.DishId))));
        }

        void DrawStationRow(BuildingState building, CookingRow row, int slotIndex)
        {
            var at = L.Piece("row" + slotIndex).Rect;
            var chosen = row.DishId == stationSelected;
            var making = building.StationActive && building.StationRecipe == row.DishId;
            // A row being made stays at normal brightness even when its ingredients have run
            // short.
            var look = chosen ? "selected" : row.CanCook || making ? "normal" : "faded";
            MockupCanvas.Draw(at, canvas.Texture("row_" + look));
            var hit = L.Button("row" + slotIndex).Rect;
            if (canvas.Button(hit, hit, null)) stationSelected = row.DishId;
            GoodsFit(row.DishId, TileRect("dish_icon", at));
            var dish = Sim.Rules.Cooking.Dish(row.DishId);
            if (making)
                RowTextBlock(at, "row_name", FarmText.Item(row.DishId), "row_missing",
                    FarmText.Format("station.progress",
                        Mathf.FloorToInt(100f * Mathf.Clamp01((float)(building.StationProgress / dish.WorkSeconds)))),
                    StatusInk);
            else if (row.CanCook)
                RowTextBlock(at, "row_name", FarmText.Item(row.DishId), "row_missing",
                    FarmText.Format("station.stock", FarmProducers.OnHand(Sim.State, row.DishId), dish.StockTarget),
                    StatusInk);
            else
                RowTextBlock(at, "row_name_faded", FarmText.Item(row.DishId), "row_missing",
                    FarmText.Format("campfire.missing", MissingList(row)));

            var zone = TileRect("ing_zone", at);
            var icon = L.Piece("ing_icon");
            var divider = L.Piece("divider");
            // At least two columns, so a single ingredient still gets a divider beside it and sits
            // at a quarter of the zone.
            var columns = Math.Max(2, row.Ingredients.Length);
            var step = zone.width / columns;
            var dividerTexture = canvas.Texture("divider_" + look);
            for (int i = 0; i < columns; i++)
                MockupCanvas.Draw(new Rect(Mathf.Round(zone.x + i * step - divider.W / 2f), at.y + divider.Y,
                    divider.W, divider.H), dividerTexture);
            for (int i = 0; i < row.Ingredients.Length; i++)
            {
                var ingredient = row.Ingredients[i];
                var cx = zone.x + (i + 0.5f) * step;
                GoodsFit(ingredient.Id, new Rect(cx - icon.W / 2f, at.y + icon.Y, icon.W, icon.H));
                var slot = ingredient.Short ? "row_need_short" : row.CanCook || making ? "row_need" : "row_need_faded";
                canvas.TextAt(slot, ingredient.Have + "/" + ingredient.Need, cx, at.y + L.Text(slot).Cy);
            }
        }

        void DrawBuildingInfo(BuildingState building)
        {
            infoRows.Clear();
            infoRows.Add(new InfoRow { Icon = BuildingTool.PaintedIcon(building.Type), Name = Describe(building) });
            if (building.Type == "compost_bin")
            {
                infoRows.Add(new InfoRow
                {
                    Goods = "organics", Name = FarmText.Item("organics"),
                    Sub = FarmText.Format("buildinfo.organics", building.CompostOrganics, Sim.Rules.Compost.BatchOrganics)
                });
                // The fertiliser row appears once a grade is ready or a full batch of organics is
                // in. Before a grade exists its item is grade 1, shown with grading progress.
                if (building.CompostGrade > 0 || building.CompostOrganics >= Sim.Rules.Compost.BatchOrganics)
                {
                    var fertiliser = FarmFertiliser.ItemId(Math.Max(1, building.CompostGrade));
                    infoRows.Add(new InfoRow
                    {
                        Goods = fertiliser, Name = FarmText.Item(fertiliser),
                        Sub = building.CompostGrade > 0 ? FarmText.Get("buildinfo.compost_ready")
                            : FarmText.Format("station.progress", Mathf.FloorToInt(100f * Mathf.Clamp01(
                                (float)(building.CompostProgress / Sim.Rules.Compost.GradeSeconds))))
                    });
                }
            }
            else if (building.Type.StartsWith("beehive", StringComparison.Ordinal))
            {
                var tier = Sim.Rules.Beehives.Tiers.Find(t => t.Id == building.Type);
                var honey = building.HoneyWildflower + building.HoneyTree + building.HoneyPlain;
                var pollen = building.PollenWildflower + building.PollenTree + building.PollenPlain;
                // The honey picture follows the first kind present, in the order wildflower, tree,
                // plain.
                var kind = building.HoneyWildflower > 0 ? "wildflower" : building.HoneyTree > 0 ? "tree" : "plain";
                infoRows.Add(new InfoRow
                {
                    Goods = FarmBees.HoneyItemId(kind), Name = FarmText.Get("buildinfo.honey_name"),
                    Sub = FarmText.Format("buildinfo.honey", honey, tier != null ? tier.Frames : 1)
                });
                infoRows.Add(new InfoRow
                {
                    Goods = "sunflower", Name = FarmText.Get("buildinfo.pollen_name"),
                    Sub = FarmText.Format("buildinfo.pollen", Math.Min(pollen, Sim.Rules.Beehives.PollenPerHoney),
                        Sim.Rules.Beehives.PollenPerHoney)
                });
            }
            // Rows beyond the layout's row slots are dropped.
            for (int i = 0; i < infoRows.Count && i < CardSlots(); i++)
                DrawInfoRow(infoRows[i], L.Piece("row" + i).Rect);
        }

        string Describe(BuildingState building)
        {
            var key = DescriptionKey(building.Type);
            if (key == "buildinfo.sprinkler")
                return FarmText.Format(key, Sim.Rules.Sprinklers.Find(s => s.Id == building.Type)?.Radius ?? 1);
            // Types without their own text get the default description.
            return FarmText.Has(key) ? FarmText.Get(key) : FarmText.Get("buildinfo.default");
        }

        public static string DescriptionKey(string type) =>
            "buildinfo." + (type.StartsWith("beehive", StringComparison.Ordinal) ? "beehive"
                : type.StartsWith("sprinkler", StringComparison.Ordinal) ? "sprinkler"
                : FarmPonds.Is(type) ? "pond"
                : FarmProducers.Station(type) ? "station" : type);

        void DrawInfoRow(InfoRow info, Rect row)
        {
            MockupCanvas.Draw(row, canvas.Texture("row_normal"));
            var icon = TileRect("dish_icon", row);
            if (info.Goods != null) GoodsFit(info.Goods, icon);
            else if (info.Icon != null)
            {
                var factor = Math.Min(icon.width / info.Icon.width, icon.height / info.Icon.height);
                MockupCanvas.Draw(Centre(icon.center.x, icon.center.y,
                    info.Icon.width * factor, info.Icon.height * factor), info.Icon);
            }
            var nameSlot = L.Text("row_name");
            var subSlot = L.Text("row_missing");
            var left = nameSlot.Left ?? nameSlot.Cx;
            var width = row.width - left - 36f;
            // A name with no status line uses the larger InfoSize.
            var nameSize = info.Sub == null ? InfoSize : nameSlot.Size;
            var lines = Wrap(info.Name, nameSize, width) ?? new[] { info.Name };
            // Shrink a two-line name until it fits, but not below 24px.
            while (lines.Length > 1 && lines.Max(line => TextWidth(line, nameSize)) > width && nameSize > 24)
            {
                nameSize--;
                lines = Wrap(info.Name, nameSize, width) ?? lines;
            }
            var lineHeight = nameSize * 1.05f;
            float subSize = subSlot.Size;
            // The name lines and an optional status line with an 8px gap are centred together. Two
            // 30px name lines over a 24px status give 63 + 8 + 24 = 95px.
            var height = lines.Length * lineHeight + (info.Sub == null ? 0f : 8f + subSize);
            var y = row.y + (row.height - height) / 2f;
            foreach (var line in lines)
            {
                canvas.Text(new MockupText
                {
                    Cx = row.x + left, Cy = y + lineHeight / 2f, Left = row.x + left, Size = nameSize,
                    MaxWidth = width, Align = "left", Color = nameSlot.Color
                }, line);
                y += lineHeight;
            }
            if (info.Sub != null)
                canvas.Text(new MockupText
                {
                    Cx = row.x + left, Cy = y + 8f + subSize / 2f, Left = row.x + left, Size = subSlot.Size,
                    MaxWidth = width, Align = "left", Color = StatusInk
                }, info.Sub);
        }

        // ---------------------------------------------------------------- campfire

        public bool IsCampfireCard => screen == "CampfireCard";

        public void OpenCampfire(int buildingId, int cell)
        {
            Open("CampfireCard");
            campfireBuildingId = buildingId;
            campfireCell = cell;
            campfirePage = 0;
            // The first recipe is selected when the card opens; DrawCampfireCard reselects if it
            // later drops out.
            campfireSelected = CookingCardModel.Rows(Sim.State, Sim.Rules).FirstOrDefault()?.DishId;
        }

        /// How many rows the current card's layout holds.
        int CardSlots()
        {
            var count = 0;
            while (L.Piece("row" + count) != null) count++;
            return count;
        }

        void DrawCampfireCard()
        {
            var campfire = Sim.State.Buildings.Find(x => x.Id == campfireBuildingId);
            if (campfire == null || campfire.Stage != BuildingStage.Done || campfire.Type != "campfire") { Close(); return; }
            var rows = CookingCardModel.Rows(Sim.State, Sim.Rules);
            var slots = CardSlots();
            // With no recipes or no row slots there is nothing to show, so the card closes.
            if (rows.Length == 0 || slots == 0) { Close(); return; }
            var pages = (rows.Length + slots - 1) / slots;
            var ev = Event.current;
            // The wheel pages only over the card, and only when there is more than one page.
            if (pages > 1 && ev.type == EventType.ScrollWheel && L.Piece("card").Rect.Contains(ev.mousePosition))
            {
                campfirePage += ev.delta.y > 0 ? 1 : -1;
                ev.Use();
            }
            campfirePage = Mathf.Clamp(campfirePage, 0, pages - 1);
            // A selection that no longer appears in the rows falls back to the first row.
            if (campfireSelected == null || !rows.Any(r => r.DishId == campfireSelected))
                campfireSelected = rows[0].DishId;
            var selected = rows.First(r => r.DishId == campfireSelected);
            canvas.Text("title", FarmText.Get("build." + campfire.Type));
            for (int i = 0; i < slots; i++)
            {
                var index = campfirePage * slots + i;
                if (index < rows.Length) DrawCookingRow(rows[index], i);
            }
            if (pages > 1)
            {
                PageArrow(L.Piece("page_prev").Rect, false, campfirePage > 0, "merchant.page_prev", () => campfirePage--);
                PageArrow(L.Piece("page_next").Rect, true, campfirePage + 1 < pages, "merchant.page_next", () => campfirePage++);
            }
            var face = L.Piece("cook_button").Rect;
            var hit = L.Button("cook").Rect;
            var was = GUI.enabled;
            GUI.enabled = was && selected.CanCook;
            if (canvas.Button(hit, face, selected.CanCook ? "cook_button" : "cook_button_disabled") && selected.CanCook)
            {
                // Cooking happens at the campfire's cell through an avatar order, and the card
                // closes at once.
                Sim.OrderAvatar(campfireCell, AvatarOrderKind.Cook, selected.DishId);
                FarmAudio.Confirm();
                Close();
            }
            GUI.enabled = was;
            canvas.Text("cook", FarmText.Format("campfire.cook", LowerFirst(FarmText.Item(selected.DishId))));
            DrawGear(campfire);
        }

        void DrawCookingRow(CookingRow row, int slotIndex)
        {
            var at = L.Piece("row" + slotIndex).Rect;
            var look = row.DishId == campfireSelected ? "selected" : row.CanCook ? "normal" : "faded";
            MockupCanvas.Draw(at, canvas.Texture("row_" + look));
            var hit = L.Button("row" + slotIndex).Rect;
            if (canvas.Button(hit, hit, null)) campfireSelected = row.DishId;
            GoodsFit(row.DishId, TileRect("dish_icon", at));
            if (row.CanCook)
                RowTextBlock(at, "row_name_solo", FarmText.Item(row.DishId), null, null);
            else
                RowTextBlock(at, "row_name_faded", FarmText.Item(row.DishId), "row_missing",
                    FarmText.Format("campfire.missing", MissingList(row)));

            var zone = TileRect("ing_zone", at);
            var icon = L.Piece("ing_icon");
            var divider = L.Piece("divider");
            var columns = Math.Max(2, row.Ingredients.Length);
            var step = zone.width / columns;
            var dividerTexture = canvas.Texture("divider_" + look);
            for (int i = 0; i < columns; i++)
                MockupCanvas.Draw(new Rect(Mathf.Round(zone.x + i * step - divider.W / 2f), at.y + divider.Y,
                    divider.W, divider.H), dividerTexture);
            for (int i = 0; i < row.Ingredients.Length; i++)
            {
                var ingredient = row.Ingredients[i];
                var cx = zone.x + (i + 0.5f) * step;
                GoodsFit(ingredient.Id, new Rect(cx - icon.W / 2f, at.y + icon.Y, icon.W, icon.H));
                var slot = ingredient.Short ? "row_need_short" : row.CanCook ? "row_need" : "row_need_faded";
                canvas.TextAt(slot, ingredient.Have + "/" + ingredient.Need, cx, at.y + L.Text(slot).Cy);
            }
        }

        /// A row's name, and optionally a status line under it, centred as one block in the row.
        void RowTextBlock(Rect row, string nameSlot, string name, string subSlot, string sub, string subColor = null)
        {
            var nameText = L.Text(nameSlot);
            var nameLine = nameText.Size * 0.93f;
            // The name first tries one line, shrinking to no less than CampfireScale of its slot
            // size. A 40px slot tries 40 down to 36. Failing that, it wraps to two lines at full
            // size, and failing that, one overflowing line.
            var nameSize = OneLineSize(name, nameText.Size, nameText.MaxWidth, CampfireScale);
            var names = nameSize > 0 ? new[] { name } : Wrap(name, nameText.Size, nameText.MaxWidth) ?? new[] { name };
            if (nameSize <= 0) nameSize = nameText.Size;
            if (subSlot == null)
            {
                // With no status line, the name lines are centred as a block on the slot's Cy.
                var top = nameText.Cy - names.Length * nameLine / 2f;
                for (int i = 0; i < names.Length; i++)
                    RowLine(nameText, names[i], row, top + (i + 0.5f) * nameLine, nameSize);
                return;
            }
            var subText = L.Text(subSlot);
            var subSize = subText.Size;
            while (subSize > 20 && TextWidth(sub, subSize) > subText.MaxWidth) subSize--;
            var subs = TextWidth(sub, subSize) <= subText.MaxWidth
                ? new[] { sub } : Wrap(sub, subSize, subText.MaxWidth) ?? new[] { sub };
            float subLine = subSize;
            // The gap is the layout's own spacing between the name and status slots, kept when
            // either side wraps to two lines.
            var gap = subText.Cy - nameText.Cy - nameLine / 2f - subText.Size / 2f;
            var height = names.Length * nameLine + gap + subs.Length * subLine;
            // The block is centred on the midpoint between the top of the name slot and the bottom
            // of the status slot. It is then kept at least 6px inside the row's top and bottom.
            // The Max stops the clamp range from inverting when the block is taller than the row;
            // the block then pins to the top edge.
            var y = Mathf.Clamp((nameText.Cy - nameLine / 2f + subText.Cy + subText.Size / 2f) / 2f - height / 2f,
                6f, Mathf.Max(6f, row.height - 6f - height));
            foreach (var line in names)
            {
                RowLine(nameText, line, row, y + nameLine / 2f, nameSize);
                y += nameLine;
            }
            y += gap;
            foreach (var line in subs)
            {
                RowLine(subText, line, row, y + subLine / 2f, subSize, subColor);
                y += subLine;
            }
        }

        void RowLine(MockupText slot, string value, Rect row, float cy, int size, string color = null) =>
            canvas.Text(new MockupText
            {
                Cx = row.x + slot.Cx, Cy = row.y + cy, Left = row.x + (slot.Left ?? slot.Cx), Size = size,
                MaxWidth = slot.MaxWidth, Align = slot.Align, Color = color ?? slot.Color, Shadow = slot.Shadow
            }, value);

        float TextWidth(string text, int size)
        {
            // One measuring style is shared by all calls. Font and size are set on every call, so
            // a font change takes effect at once.
            if (cardMeasure == null)
                cardMeasure = new GUIStyle(GUIStyle.none) { wordWrap = false, richText = false };
            cardMeasure.font = hud.Ui.Font;
            cardMeasure.fontSize = size;
            cardMeasureContent.text = text;
            return cardMeasure.CalcSize(cardMeasureContent).x;
        }

        /// The largest size, down to minScale of the given one, at which the text fits one line; 0 if none.
        int OneLineSize(string text, int size, float maxWidth, float minScale)
        {
            // The smallest size tried is rounded up, so size 40 with scale 0.88 tries 40 down to
            // 36 (40 × 0.88 = 35.2).
            for (int s = size; s >= Mathf.CeilToInt(size * minScale); s--)
                if (TextWidth(text, s) <= maxWidth) return s;
            return 0;
        }

        /// Splits text into the most balanced two lines that fit, or null if none do.
        string[] Wrap(string text, int size, float maxWidth)
        {
            if (TextWidth(text, size) <= maxWidth) return new[] { text };
            var words = text.Split(' ');
            string[] best = null;
            var bestWidth = float.MaxValue;
            // Tries every split between words and keeps the one whose longer line is narrowest. A
            // single word that is too wide, or any text whose splits all overflow, gives null.
            // Words are split on single spaces only.
            for (int i = 1; i < words.Length; i++)
            {
                var first = string.Join(" ", words.Take(i));
                var second = string.Join(" ", words.Skip(i));
                var width = Math.Max(TextWidth(first, size), TextWidth(second, size));
                if (width <= maxWidth && width < bestWidth)
                {
                    best = new[] { first, second };
                    bestWidth = width;
                }
            }
            return best;
        }

        void GoodsFit(string id, Rect r)
        {
            var texture = PaintedPropLibrary.LoadRuntime()?.Good(id)?.Sprite?.texture;
            // Without painted art, Goods takes over, bottom-aligned, with its seed-icon fallback.
            if (texture == null) { Goods(id, r); return; }
            var factor = Math.Min(r.width / texture.width, r.height / texture.height);
            MockupCanvas.Draw(Centre(r.center.x, r.center.y, texture.width * factor, texture.height * factor), texture);
        }

        static string LowerFirst(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        static string MissingList(CookingRow row)
        {
            var names = row.MissingIds.Select(id => LowerFirst(FarmText.Item(id))).ToArray();
            // No missing items gives an empty string; several read "a, b and c", with no comma
            // before the last.
            if (names.Length == 0) return "";
            if (names.Length == 1) return names[0];
            return string.Join(", ", names.Take(names.Length - 1)) + " " + FarmText.Get("common.and") + " " + names[names.Length - 1];
        }

        // ---------------------------------------------------------------- gear menu

        Rect GearRect()
        {
            var size = DemolishRect.Load();
            var close = L.Piece("close");
            // The gear is placed relative to the close button. Without one, it falls back to an
            // offset from the card's top-right.
            if (close != null) return size.From(close.Rect);
            var card = L.Piece("card").Rect;
            return new Rect(card.xMax - 150f - size.W, card.y + 22f, size.W, size.H);
        }

        /// An open gear menu takes the clicks over the card beneath it.
        void GearMenuShield()
        {
            // The unmuted input state is kept here so DrawGear and the close button can restore it
            // later in the same pass.
            gearBaseInput = canvas.InputEnabled;
            if (gearOpenFor >= 0 && gearMenuRect.Contains(Event.current.mousePosition))
                canvas.InputEnabled = false;
        }

        void DrawGear(BuildingState building)
        {
            var input = canvas.InputEnabled;
            // The shield may have muted the canvas, but the gear button and its menu rows must
            // still take clicks. They use the unmuted state, and the caller's state comes back at
            // the end.
            canvas.InputEnabled = gearBaseInput;
            var gear = GearRect();
            var open = gearOpenFor == building.Id;
            if (canvas.Button(gear, gear, "Kit/Gear/gear", open, true))
            {
                open = !open;
                gearOpenFor = open ? building.Id : -1;
            }
            if (!open)
            {
                gearMenuRect = default;
                hud.Ui.HoverTip(gear, "build.options");
                canvas.InputEnabled = input;
                return;
            }
            // The drawn face of the gear is narrower than its button rect. The menu hangs under
            // the face's bottom-right corner, 8px further right, and its right edge lines up
            // there.
            var face = gear.width * 444f / 520f;
            var right = gear.center.x + face / 2f + 8f;
            var top = gear.center.y + face / 2f;
            gearMenuRect = new Rect(right - GearMenuWidth, top, GearMenuWidth, GearMenuHeight);
            MockupCanvas.Draw(gearMenuRect, canvas.Texture("Kit/Gear/menu"));
            var confirming = demolish.Confirming(building.Id, Time.unscaledTime);
            for (int i = 0; i < 2; i++)
            {
                // Two rows on a 76px pitch, each 70px high, inset 14px at the sides and 32px from
                // the top of the menu.
                var row = new Rect(gearMenuRect.x + 14f, gearMenuRect.y + 32f + i * 76f, gearMenuRect.width - 28f, GearRowHeight);
                var move = i == 0;
                // Demolish stays pressable while a confirmation is pending, even if CanDemolish
                // has since turned false, so the second click can finish it.
                var possible = move ? Sim.Buildings.CanMove(building) : Sim.Buildings.CanDemolish(building) || confirming;
                var was = GUI.enabled;
                var colour = GUI.color;
                GUI.enabled = was && possible;
                if (!possible) GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * 0.5f);
                var clicked = canvas.Button(row, row, "Kit/Gear/row");
                MockupCanvas.Draw(new Rect(row.x, row.center.y - 38f, 76f, 76f),
                    canvas.Texture(move ? "Kit/Move/move" : "Kit/Demolish/demolish"));
                var label = move ? FarmText.Get(building.MoveTo.HasValue ? "build.moving" : "build.move")
                    : FarmText.Get(confirming ? "common.confirm" : "build.demolish");
                canvas.Text(new MockupText
                {
                    Cx = row.x + 80f + (row.width - 86f) / 2f, Cy = row.center.y, Size = 32,
                    MaxWidth = row.width - 94f, Color = "#3C1502", Align = "center"
                }, label);
                GUI.color = colour;
                GUI.enabled = was;
                if (move) hud.Ui.HoverTip(row, building.MoveTo.HasValue ? "build.moving" : "build.move_tip");
                if (!clicked || !possible) continue;
                // Moving hands off to the build tool, so the card closes and the rest of this pass
                // is skipped.
                if (move)
                {
                    gearOpenFor = -1;
                    Close();
                    game.Input.Tool = FarmTool.Build;
                    game.Input.Buildings.BeginMove(building.Id);
                    return;
                }
                // Demolishing takes two clicks: Click arms a confirmation (the label shows
                // "confirm"), and only a Click that returns true queues it.
                if (demolish.Click(building.Id, Time.unscaledTime))
                {
                    Sim.Buildings.QueueDemolish(building.Id);
                    hud.MessageText("message.demolish_queued");
                    gearOpenFor = -1;
                    Close();
                    return;
                }
            }
            canvas.InputEnabled = input;
        }

        public void OpenGearForCapture(int buildingId) => gearOpenFor = buildingId;

        // ---------------------------------------------------------------- house

        public bool IsHouse => screen == "House";

        public void OpenHouse(int home, int cell)
        {
            Open("House");
            houseHome = home;
            houseCell = cell;
        }

        /// Opens the market on the page that lists the given item.
        internal void OpenMerchantFor(string item)
        {
            OpenMerchant();
            // An item not in the current listing leaves the market on page 0.
            var index = Array.FindIndex(MerchantItems(), c => c.Id == item);
            if (index >= 0) merchantPage = index / 6;
        }

        void DrawHouse()
        {
            // Home 0 is the farmhouse; any other home must be a finished hut.
            var farmhouse = houseHome == 0;
            var hut = farmhouse ? null : Sim.State.Buildings.Find(b =>
                b.Id == houseHome && b.Type == "hut" && b.Stage == BuildingStage.Done);
            if (!farmhouse && hut == null) { Close(); return; }
            var beds = farmhouse ? Sim.Rules.Homes.House : Sim.Rules.Building("hut").Capacity;
            // Visitors are not counted as residents.
            var residents = Sim.State.Helpers.Where(h => h.Home == houseHome && !h.Visitor).ToArray();
            foreach (var key in new[] { "beds", "residents" })
                canvas.Text(key, FarmText.Get(L.Text(key).Key));
            var portrait = L.Piece("portrait").Rect;
            var library = PaintedPropLibrary.LoadRuntime();
            var art = library?.Building(farmhouse ? "cabin" : "hut", "done");
            if (art?.Sprite != null)
            {
                // The building art fits inside a circle at 84% of the portrait's radius, keeping
                // its aspect.
                var radius = portrait.width / 2f * 0.84f;
                var factor = Math.Min(2f * radius / art.Width, 2f * radius / art.Height);
                MockupCanvas.Draw(Centre(portrait.center.x, portrait.center.y, art.Width * factor, art.Height * factor),
                    art.Sprite.texture);
            }
            canvas.Text("title", FarmText.Get(farmhouse ? "house.title" : "build.hut"));
            canvas.Text("count", FarmText.Format("house.cats", residents.Length, beds));
            var used = Sim.State.Helpers.Count;
            // The bar shows every helper against every bed on the farm, not just this house's.
            // Capacity is at least 1 to avoid dividing by zero; 7 helpers and 10 beds fill 70%.
            var capacity = Math.Max(1, Sim.Beds);
            var bar = L.Piece("bar").Rect;
            if (used > 0)
                canvas.ThreeSlice("bar_fill", new Rect(bar.x, bar.y,
                    (float)FarmPanelModel.BarWidth((double)used / capacity, bar.width), bar.height), bar.height / 2f);
            canvas.Text("beds_value", used + "/" + Sim.Beds);
            var stripIcon = L.Piece("strip_icon").Rect;
            if (farmhouse)
            {
                var paint = Sim.State.Inventory.TryGetValue("paint", out var stock) ? stock : 0;
                var texture = library?.Good("paint")?.Sprite?.texture;
                if (texture != null)
                    MockupCanvas.Draw(FarmHudGeometry.FitBottom(stripIcon, texture.width, texture.height), texture);
                canvas.Text("strip", FarmText.Format("paint.stock", paint));
                // OpenMerchantFor replaces this screen, so the rest of the house card is skipped.
                if (canvas.Button("strip_button")) { OpenMerchantFor("paint"); return; }
                canvas.Text("strip_button", FarmText.Get("house.merchant"));
            }
            else
            {
                if (art?.Sprite != null)
                    MockupCanvas.Draw(FarmHudGeometry.FitBottom(stripIcon, art.Width, art.Height), art.Sprite.texture);
                canvas.Text("strip", FarmText.Format("house.free_beds", Math.Max(0, Sim.Beds - used)));
                if (canvas.Button("strip_button"))
                {
                    Close();
                    game.Input.Tool = FarmTool.Build;
                    game.Input.Buildings.Select("hut");
                    return;
                }
                canvas.Text("strip_button", FarmText.Get("house.build"));
            }

            for (int i = 0; i < 10; i++)
            {
                var tile = L.Piece("tile" + i)?.Rect ?? Rect.zero;
                if (tile.width <= 0f) continue;
                // Tiles past the residents show an empty head only up to the bed count.
                if (i >= residents.Length)
                {
                    if (i < beds) hud.DrawPortraitSilhouette(TileRect("tile_empty", tile), HeadSilhouette);
                    continue;
                }
                var cat = residents[i];
                hud.DrawPortrait(TileRect("tile_head", tile), cat.Id);
                var name = CatName(cat);
                TileText("tile_name", name, tile);
                // Clicking a resident opens that helper's card in place of this one.
                if (canvas.Button(tile, tile, null)) { Open("CatCard", cat.Id); return; }
                hud.Ui.Hover(tile, name);
            }

            if (!farmhouse)
            {
                canvas.Text("paint", FarmText.Get("house.hut_no_paint"));
                DrawHouseNote(used);
                DrawGear(hut);
                return;
            }

            canvas.Text("roof", FarmText.Get("paint.roof"));
            canvas.Text("door", FarmText.Get("paint.door"));
            Sim.GetPlotActions(houseCell, houseActions);
            // A cancel action first means an order is already pending on this house, so the card
            // closes.
            if (houseActions.Count > 0 && houseActions[0].Cancel) { Close(); return; }
            int roofs = 0, doors = 0;
            foreach (var action in houseActions)
            {
                if (action.Kind != AvatarOrderKind.Paint || action.CropId == null) continue;
                var roof = action.CropId.StartsWith("roof:", StringComparison.Ordinal);
                // Roof and door swatches are numbered separately, in the order their actions
                // arrive. Actions beyond the layout's swatches are skipped.
                var swatch = L.Piece((roof ? "roof" : "door") + (roof ? roofs++ : doors++));
                if (swatch == null) continue;
                var r = swatch.Rect;
                if (action.Selected) Image("ring", Centre(r.center.x, r.center.y, r.width + 22f, r.height + 22f));
                var was = GUI.enabled;
                var colour = GUI.color;
                GUI.enabled = was && action.Enabled;
                // Disabled swatches fade unless they are the current colour.
                if (!action.Enabled && !action.Selected)
                    GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * 0.6f);
                MockupCanvas.Draw(r, hud.Ui.Texture(FarmHud.PaintTexture(action.CropId)));
                var clicked = canvas.Button(r, r, null, false, true);
                GUI.color = colour;
                GUI.enabled = was;
                // The colour name key is whatever follows the first ':' in the paint id.
                hud.Ui.HoverTip(r, "colour." + action.CropId.Substring(action.CropId.IndexOf(':') + 1));
                if (clicked)
                {
                    Sim.OrderAvatar(houseCell, AvatarOrderKind.Paint, action.CropId);
                    Close();
                    return;
                }
            }
            canvas.Text("paint", FarmText.Get("house.paint"));
            DrawHouseNote(used);
        }

        /// <summary>
        /// The note reads full once helpers fill or outnumber all beds.
        /// </summary>
        void DrawHouseNote(int used) =>
            canvas.Text(L.Text("note"), FarmText.Get(used >= Sim.Beds ? "homes.full" : "house.build_huts"));

        // ---------------------------------------------------------------- pen

        public bool IsPen => screen == "Pen";

        public void OpenPen(int buildingId)
        {
            Open("Pen");
            penId = buildingId;
        }

        static Rect Grow(Rect r, float k) => Centre(r.center.x, r.center.y, r.width * k, r.height * k);

        /// A layout piece placed relative to a tile, or an empty rect if the layout lacks it.
        Rect TileRect(string piece, Rect tile)
        {
            var p = L.Piece(piece);
            // A piece the layout lacks gives a zero rect, so anything drawn into it is empty.
            return p != null ? new Rect(tile.x + p.X, tile.y + p.Y, p.W, p.H) : Rect.zero;
        }

        void TileText(string id, string value, Rect tile)
        {
            var slot = L.Text(id);
            // A text slot the layout lacks draws nothing.
            if (slot == null) return;
            canvas.Text(new MockupText
            {
                Cx = tile.x + slot.Cx, Cy = tile.y + slot.Cy, Left = tile.x + (slot.Left ?? slot.Cx), Size = slot.Size,
                MaxWidth = slot.MaxWidth, Align = slot.Align, Color = slot.Color, Shadow = slot.Shadow
            }, value);
        }

        void DrawPen()
        {
            var pen = Sim.State.Buildings.Find(x => x.Id == penId);
            var species = pen == null ? null : Sim.Rules.Animals.ForPen(pen.Type);
            // The card closes itself once the pen is gone, unfinished, no longer a pen type, or
            // animals are switched off.
            if (pen == null || species == null || pen.Stage != BuildingStage.Done || !Sim.Rules.AnimalsEnabled)
            {
                Close();
                return;
            }
            var animals = AnimalPresentation.Rows(Sim.State, Sim.Rules, pen);
            var capacity = Sim.Rules.Building(pen.Type).Capacity;
            foreach (var key in new[] { "feeder", "animals", "note" })
                canvas.Text(key, FarmText.Get(L.Text(key)?.Key ?? key));
            var portrait = L.Piece("portrait").Rect;
            var art = PaintedPropLibrary.LoadRuntime()?.Building(pen.Type, "done");
            if (art?.Sprite != null)
            {
                var radius = portrait.width / 2f * 0.82f;
                var factor = Math.Min(2f * radius / art.Width, 2f * radius / art.Height);
                MockupCanvas.Draw(Centre(portrait.center.x, portrait.center.y, art.Width * factor, art.Height * factor),
                    art.Sprite.texture);
            }
            canvas.Text("title", FarmText.Get(BuildingTool.NameKey(pen.Type)));
            PaintedAnimalLibrary.Portrait(Grow(L.Piece("count_icon").Rect, 1.4f), species.Id, true);
            canvas.Text("count", FarmText.Format("pen.count." + species.Id, animals.Length, capacity));
            var bar = L.Piece("bar").Rect;
            var feed = pen.Feed;
            var feeder = Sim.Rules.Animals.FeederCapacity;
            if (feed > 0)
                canvas.ThreeSlice("bar_fill", new Rect(bar.x, bar.y,
                    (float)FarmPanelModel.BarWidth((double)feed / feeder, bar.width), bar.height), bar.height / 2f);
            canvas.Text("feeder_value", feed + "/" + feeder);
            var loose = FarmAnimals.LooseCount(Sim.State, Sim.Rules, pen);
            canvas.Text("status", FarmText.Get(pen.GateOpen ? "pen.gate_open" : "pen.gate_closed") + " · "
                + (loose > 0 ? FarmText.Format("pen.loose", loose) : FarmText.Get("pen.all_inside")));
            var anchor = Sim.Buildings.Anchor(pen);
            // An order waits if this pen already has one pending or 12 avatar orders are queued.
            var canOrder = Sim.PendingPlotOrder(anchor) == null && Sim.State.AvatarOrders.Count < FarmSimulation.AvatarQueueLimit;
            if (OrderButton("roundup", loose > 0 && canOrder))
                Sim.OrderAvatar(anchor, AvatarOrderKind.RoundUp, null);

            var heart = hud.Ui.Texture("V02/Icons/CatCard/heart");
            for (int i = 0; i < 6; i++)
            {
                var tile = L.Piece("tile" + i)?.Rect ?? Rect.zero;
                if (tile.width <= 0f) continue;
                // Slots past the animals but within capacity show a silhouette and a dash; slots
                // past capacity stay empty.
                if (i >= animals.Length)
                {
                    if (i < capacity)
                    {
                        PaintedAnimalLibrary.Silhouette(Grow(TileRect("tile_empty", tile), 1.15f), species.Id, true, Silhouette);
                        TileText("tile_dash", "-", tile);
                    }
                    continue;
                }
                var animal = animals[i];
                PaintedAnimalLibrary.Portrait(Grow(TileRect("tile_portrait", tile), 1.15f), animal.Species, animal.Adult);
                var heartRect = TileRect("tile_heart", tile);
                var fill = AnimalPresentation.HungerHeart(animal.Hunger);
                MockupCanvas.DrawFlat(heartRect, heart, new Rect(0f, 0f, 1f, 1f), EmptyHeart);
                if (fill > 0d)
                {
                    // The full heart is clipped by a group whose width is the fill fraction, drawn
                    // over the grey empty heart. Fill 0.5 shows the left half filled.
                    GUI.BeginGroup(new Rect(heartRect.x, heartRect.y, heartRect.width * (float)fill, heartRect.height));
                    MockupCanvas.Draw(new Rect(0f, 0f, heartRect.width, heartRect.height), heart);
                    GUI.EndGroup();
                }
                TileText("tile_label", FarmText.Get("animals.label." + (animal.Adult ? species.Id : species.Young)), tile);
                // Young animals get a dash in place of the queue button.
                if (!animal.Adult)
                {
                    TileText("tile_dash", "-", tile);
                    continue;
                }
                var button = TileRect("tile_button", tile);
                var was = GUI.enabled;
                GUI.enabled = was && AnimalPresentation.CanQueue(Sim.State, Sim.Rules, animal);
                var colour = GUI.color;
                if (!GUI.enabled) GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * 0.55f);
                if (canvas.Button(button, button, "tile_button")) Sim.QueueAhumadero(animal.Id);
                TileText("tile_button", FarmText.Get(animal.Queued ? "animals.queued" : "pen.to_ahumadero"), tile);
                GUI.color = colour;
                GUI.enabled = was;
                // The tip says an ahumadero is needed whenever none exists, whatever the button's
                // state.
                if (!AnimalPresentation.HasAhumadero(Sim.State))
                    hud.Ui.HoverTip(button, "animals.build_ahumadero");
            }

            if (OrderButton("fill", FarmAnimals.HasFeed(Sim.State, Sim.Rules, pen) && canOrder))
                Sim.OrderAvatar(anchor, AvatarOrderKind.FillFeeder, null);
            if (canvas.Button("gate")) AnimalPresentation.ToggleGate(Sim, pen);
            canvas.Text("gate", FarmText.Get(AnimalPresentation.GateKey(pen)));
            DrawGear(pen);
        }

        /// A layout button that fades while disabled, with its label from the layout.
        bool OrderButton(string id, bool enabled)
        {
            var was = GUI.enabled;
            var colour = GUI.color;
            GUI.enabled = was && enabled;
            if (!GUI.enabled) GUI.color = new Color(colour.r, colour.g, colour.b, colour.a * 0.55f);
            var clicked = canvas.Button(id);
            var text = L.Text(id);
            // The label is drawn only when the layout gives this button a text key.
            if (text != null && text.Key != null) canvas.Text(id, FarmText.Get(text.Key));
            GUI.color = colour;
            GUI.enabled = was;
            return clicked;
        }

        // ---------------------------------------------------------------- table

        public bool IsTableCard => screen == "TableCard";

        public void OpenTable(int buildingId)
        {
            Open("TableCard");
            tableBuildingId = buildingId;
        }

        void DrawTableCard()
        {
            var table = Sim.State.Buildings.Find(x => x.Id == tableBuildingId);
            if (table == null || table.Stage != BuildingStage.Done || table.Type != "table") { Close(); return; }
            canvas.Text("title", FarmText.Get("table.title"));
            var (dinner, hour) = TableCardModel.NextMeal(Sim.State, Sim.Rules);
            canvas.Text("next_meal", FarmText.Format("table.next_meal",
                LowerFirst(FarmText.Get(dinner ? "meal.dinner" : "meal.breakfast")), hour.ToString("00") + ":00"));
            canvas.Text("on_table", FarmText.Get("table.on_table"));
            var rows = TableCardModel.Rows(table);
            var slots = CardSlots();
            // An empty table shows a single faded row with the empty message.
            if (rows.Length == 0)
            {
                MockupCanvas.Draw(L.Piece("row0").Rect, canvas.Texture("row_faded"));
                canvas.Text("empty", FarmText.Get("table.empty"));
            }
            // Dishes beyond the layout's row slots are dropped.
            for (int i = 0; i < rows.Length && i < slots; i++)
            {
                var row = L.Piece("row" + i).Rect;
                var (dish, portions) = rows[i];
                MockupCanvas.Draw(row, canvas.Texture(portions > 0 ? "row_normal" : "row_faded"));
                GoodsFit(dish, TileRect("dish_icon", row));
                if (portions > 0)
                    RowTextBlock(row, "row_name_solo", FarmText.Item(dish), null, null);
                else
                    RowTextBlock(row, "row_name_faded", FarmText.Item(dish), "row_gone", FarmText.Get("table.gone"));
                TileText(portions > 0 ? "row_portions" : "row_portions_faded", FarmText.Format("table.portions", portions), row);
            }
            var seats = Sim.Rules.Building("table").Seats;
            var seated = 0;
            // Only seats with a layout piece and an occupant are drawn and counted. The total
            // comes from the rules, so the count reads seated/seats.
            for (int i = 0; i < seats; i++)
            {
                var seat = L.Piece("seat" + i);
                if (seat == null) continue;
                var occupant = TableCardModel.Occupant(Sim.State, table.Id, i);
                if (occupant < 0) continue;
                seated++;
                var r = seat.Rect;
                MockupCanvas.Draw(Centre(r.center.x, r.center.y, r.width + 4f, r.height + 4f), canvas.Texture("seat_filled"));
                hud.DrawPortrait(Centre(r.center.x, r.center.y, r.width - 6f, r.height - 6f), occupant);
                hud.Ui.Hover(r, CatName(Sim.Helper(occupant)));
            }
            canvas.Text("seats", FarmText.Format("table.seats", seated, seats));
            DrawGear(table);
        }
    }
}
