using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValraVik.Character
{
    /// <summary>
    /// Layer "ink" or "detail" raises the draw order. Channel picks the palette: "fixed" uses
    /// FixedTint, and an empty channel means untinted.
    /// </summary>
    [Serializable] public sealed class CatLayerArt
    {
        public CatFacing Facing;
        /// <summary>
        /// BodyShape ties outfit art to one body id, and "" means generic. ShapeSlot and ShapeId
        /// tie pattern art to a body or head id.
        /// </summary>
        public string Socket, State = "", Layer = "fill", Channel = "fur", ShapeSlot = "", ShapeId = "", BodyShape = "";
        public Color FixedTint = Color.white;
        public Sprite Sprite;
        public Vector2 Pivot;
    }
    [Serializable] public sealed class CatSocketRest
    {
        public string Socket; public Vector2 Position; public float Rotation; public Vector2 Scale = Vector2.one;
        public CatSocketRest() { }
        public CatSocketRest(string socket, float x, float y) { Socket = socket; Position = new Vector2(x, y); }
    }
    [Serializable] public sealed class CatShapeFacing
    {
        public CatFacing Facing;
        public List<CatSocketRest> Sockets = new List<CatSocketRest>();
    }
    [Serializable] public sealed class CatPartOption
    {
        /// <summary>
        /// An ArtSet that is empty or "Placeholder" (in any case) keeps the option out of
        /// FinishedOptions.
        /// </summary>
        public string Slot, Id, SpanishName, ArtSet = "Placeholder";
        public List<CatLayerArt> Art = new List<CatLayerArt>();
        public List<CatShapeFacing> Shapes = new List<CatShapeFacing>();
        public Vector2 OutfitFit = Vector2.one;
    }
    [Serializable] public sealed class CatChoice { public string Slot, Id; public CatChoice() { } public CatChoice(string slot, string id) { Slot = slot; Id = id; } }
    [Serializable] public sealed class CatSkinSet
    {
        public string Id, SpanishName;
        public List<CatChoice> Cosmetics = new List<CatChoice>();
        public List<CatChoice> PartOverrides = new List<CatChoice>();
    }
    /// <summary>
    /// Lowercase field names match the JSON keys that JsonUtility reads.
    /// </summary>
    [Serializable] public sealed class CatPaletteColor { public string id; public string name; public string hex; }
    [Serializable] public sealed class CatPalette { public string channel; public CatPaletteColor[] colors; }
    [Serializable] public sealed class CatPaletteFile { public CatPalette[] palettes; }
    [Serializable] public sealed class CatSocketOrder { public string socket; public int order; public bool hidden; }
    [Serializable] public sealed class CatFacingRules { public string facing; public CatSocketOrder[] sockets; }
    [Serializable] public sealed class CatRigDefinition
    {
        public float pixelsPerUnit = 512;
        public CatFacingRules[] facings;
        /// <summary>
        /// The facing matches the enum name ignoring case, and the socket must match exactly.
        /// Returns null when there is no rule for either.
        /// </summary>
        public CatSocketOrder Rule(CatFacing facing, string socket)
        {
            var rules = Array.Find(facings ?? Array.Empty<CatFacingRules>(), x => string.Equals(x.facing, facing.ToString(), StringComparison.OrdinalIgnoreCase));
            return rules == null ? null : Array.Find(rules.sockets, x => x.socket == socket);
        }
    }
    public sealed class CatResolvedLayer
    {
        public CatLayerArt Art;
        public string Slot, OptionId;
        public int Order;
        public bool Hidden;
        public Vector2 Scale = Vector2.one;
        public Color Tint = Color.white;
    }
    public sealed class CatResolvedFacing
    {
        public readonly List<CatResolvedLayer> Layers = new List<CatResolvedLayer>();
        public readonly Dictionary<string, CatSocketRest> Rest = new Dictionary<string, CatSocketRest>(StringComparer.Ordinal);
    }
    public sealed class CatResolvedAppearance
    {
        public readonly CatResolvedFacing[] Facings = { new CatResolvedFacing(), new CatResolvedFacing(), new CatResolvedFacing() };
    }
    [CreateAssetMenu(menuName = "ValraVik/Cat part catalog", fileName = "CatPartCatalog")]
    public sealed class CatPartCatalog : ScriptableObject
    {
        public List<CatPartOption> Options = new List<CatPartOption>();
        public List<CatSkinSet> SkinSets = new List<CatSkinSet>();
        public List<CatPalette> Palettes = new List<CatPalette>();
        public CatRigDefinition Rig;
        public RuntimeAnimatorController AnimationController;
        /// <summary>
        /// Each message key warns at most once per catalog instance.
        /// </summary>
        private readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// "skin-" options are left out here. They are reached only through skin sets or an
        /// explicit id passed to GetOption.
        /// </summary>
        public IEnumerable<CatPartOption> ForSlot(string slot) => Options.Where(o => o.Slot == slot && !o.Id.StartsWith("skin-", StringComparison.Ordinal));
        /// <summary>
        /// Sorted by id so that seeded random picks do not depend on catalog order.
        /// </summary>
        public IEnumerable<CatPartOption> FinishedOptions(string slot) => ForSlot(slot)
            .Where(o => !string.IsNullOrEmpty(o.ArtSet) && !string.Equals(o.ArtSet, "Placeholder", StringComparison.OrdinalIgnoreCase))
            .OrderBy(o => o.Id, StringComparer.Ordinal);
        /// <summary>
        /// An unknown id falls back in turn to the default part, the default cosmetic, "crop" for
        /// props or "none" for other slots, and finally the slot's first option. Returns null only
        /// when the slot has no options.
        /// </summary>
        public CatPartOption GetOption(string slot, string id)
        {
            var found = Options.Find(o => o.Slot == slot && o.Id == id);
            if (found != null) return found;
            WarnOnce(slot + ":" + id, "Opción desconocida: " + slot + "/" + id + ". Se usará la predeterminada.");
            var defaults = CatAppearance.Default();
            var fallback = defaults.Parts.TryGetValue(slot, out var p) ? p : defaults.Cosmetics.TryGetValue(slot, out var c) ? c : slot == "prop" ? "crop" : "none";
            return Options.Find(o => o.Slot == slot && o.Id == fallback) ?? Options.Find(o => o.Slot == slot);
        }
        public void WarnOnce(string key, string message) { if (warned.Add(key)) Debug.LogWarning(message, this); }
        /// <summary>
        /// An unknown colour id uses the channel's default colour. A missing palette, a default
        /// absent from the palette, or unparseable hex gives white.
        /// </summary>
        public Color GetColor(string channel, string id)
        {
            var palette = Palettes.Find(p => p.channel == channel);
            var color = palette == null ? null : Array.Find(palette.colors, c => c.id == id);
            if (color == null)
            {
                WarnOnce("color:" + channel + ":" + id, "Color desconocido: " + channel + "/" + id + ". Se usará el predeterminado.");
                var defaults = CatAppearance.Default();
                color = palette == null ? null : Array.Find(palette.colors, c => c.id == defaults.Colors[channel]);
            }
            return color != null && ColorUtility.TryParseHtmlString(color.hex, out var parsed) ? parsed : Color.white;
        }
        public CatResolvedAppearance Resolve(CatAppearance appearance)
        {
            appearance = appearance ?? CatAppearance.Default();
            var defaults = CatAppearance.Default();
            var options = new Dictionary<string, CatPartOption>(StringComparer.Ordinal);
            foreach (var slot in CatSlots.Parts) options[slot] = GetOption(slot, appearance.Parts != null && appearance.Parts.TryGetValue(slot, out var id) ? id : defaults.Parts[slot]);
            // Captured before skin overrides. Socket shapes, outfit fitting and pattern matching
            // therefore keep following the player's own body and head.
            var body = options["body"]; var head = options["head"];
            // Every cosmetic starts at "none", so a skin or the appearance only has to name what
            // it adds.
            foreach (var slot in CatSlots.Cosmetics) options[slot] = GetOption(slot, "none");
            if (!string.IsNullOrEmpty(appearance.SkinSet))
            {
                var skin = SkinSets.Find(s => s.Id == appearance.SkinSet);
                if (skin == null) WarnOnce("skin:" + appearance.SkinSet, "Disfraz desconocido: " + appearance.SkinSet + ".");
                else
                {
                    // Skin part overrides beat the player's parts. Slots outside the parts and
                    // cosmetics lists are ignored.
                    foreach (var choice in skin.PartOverrides) if (options.ContainsKey(choice.Slot)) options[choice.Slot] = GetOption(choice.Slot, choice.Id);
                    foreach (var choice in skin.Cosmetics) if (options.ContainsKey(choice.Slot)) options[choice.Slot] = GetOption(choice.Slot, choice.Id);
                }
            }
            // Player cosmetics apply after the skin and win over it, but "none" never removes a
            // skin cosmetic.
            foreach (var slot in CatSlots.Cosmetics)
                if (appearance.Cosmetics != null && appearance.Cosmetics.TryGetValue(slot, out var id) && id != "none") options[slot] = GetOption(slot, id);
            var resolved = new CatResolvedAppearance();
            foreach (CatFacing facing in Enum.GetValues(typeof(CatFacing)))
            {
                var target = resolved.Facings[(int)facing];
                // Every socket is reset to a zero rest. Body, head and tail shapes are then copied
                // in that order, each overwriting the earlier entries.
                foreach (var socket in CatSlots.Sockets) target.Rest[socket] = new CatSocketRest(socket, 0, 0);
                target.Rest["hips"].Position = new Vector2(0, .14f);
                CopyShape(body, facing, target); CopyShape(head, facing, target); CopyShape(options["tail"], facing, target);
                // Set after the shapes, so no shape's prop position survives.
                var shapeProp = target.Rest["prop"];
                target.Rest["prop"] = new CatSocketRest("prop", .025f, -.025f) { Rotation = shapeProp.Rotation, Scale = shapeProp.Scale };
                foreach (var pair in options)
                {
                    var option = pair.Value; if (option == null) continue;
                    // If any outfit art for this facing matches the body, only that art is drawn,
                    // at natural scale. Otherwise only generic art is drawn, stretched by
                    // OutfitFit.
                    var matchingOutfit = pair.Key == "outfit" && option.Art.Exists(a => a.Facing == facing && a.BodyShape == body.Id);
                    foreach (var art in option.Art)
                    {
                        if (art.Facing != facing) continue;
                        if (pair.Key == "outfit" && art.BodyShape != (matchingOutfit ? body.Id : "")) continue;
                        // Pattern art tied to a body or head shape is drawn only with that shape.
                        // Untied pattern art is always drawn.
                        if (pair.Key == "pattern" && art.ShapeSlot == "body" && art.ShapeId != body.Id || pair.Key == "pattern" && art.ShapeSlot == "head" && art.ShapeId != head.Id) continue;
                        var rule = Rig?.Rule(facing, art.Socket);
                        target.Layers.Add(new CatResolvedLayer
                        {
                            Art = art, Slot = pair.Key, OptionId = option.Id,
                            Scale = pair.Key == "outfit" && !matchingOutfit ? body.OutfitFit : Vector2.one,
                            Tint = art.Layer == "ink" || string.IsNullOrEmpty(art.Channel) ? Color.white : art.Channel == "fixed" ? art.FixedTint : GetColor(art.Channel, (appearance.Colors != null && appearance.Colors.TryGetValue(art.Channel ?? "", out var c) ? c : defaults.Colors.TryGetValue(art.Channel ?? "", out var d) ? d : null)),
                            Order = (rule != null ? rule.order : 0) * 100 + SlotOffset(pair.Key) + (art.Layer == "ink" ? 20 : art.Layer == "detail" ? 10 : 0),
                            Hidden = rule != null ? rule.hidden : facing == CatFacing.Side && (art.Socket == "eyes" || art.Socket == "mouth" || art.Socket == "face")
                        });
                    }
                }
            }
            return resolved;
        }
        private static int SlotOffset(string slot) { return slot == "pattern" ? 5 : slot == "outfit" ? 50 : 0; }
        /// <summary>
        /// Puts the catalog's own CatSocketRest objects into Rest, not copies. A null option or a
        /// missing facing shape changes nothing.
        /// </summary>
        static void CopyShape(CatPartOption option, CatFacing facing, CatResolvedFacing target)
        {
            var shape = option != null ? option.Shapes.Find(s => s.Facing == facing) : null;
            if (shape != null) foreach (var socket in shape.Sockets) target.Rest[socket.Socket] = socket;
        }
    }
}
