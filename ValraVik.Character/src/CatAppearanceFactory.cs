using System;
using System.Linq;

namespace ValraVik.Character
{
    public static class CatAppearanceFactory
    {
        /// <summary>
        /// includeCosmetics also turns on skin sets.
        /// </summary>
        public static CatAppearance Random(int seed, CatPartCatalog catalog, bool includeCosmetics = false)
            => Random(new CatRandomInput { Seed = seed, IncludeCosmetics = includeCosmetics, IncludeSkinSets = includeCosmetics }, catalog);
        public static CatAppearance Random(CatRandomInput input, CatPartCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (input == null) throw new ArgumentNullException(nameof(input));
            var character = CatAppearance.Default();
            // XOR with the constant keeps seed 0 from giving the zero state, which xorshift never
            // leaves.
            var state = unchecked((uint)(input.Seed ^ -0x61c88647));
            // The same seed and catalog always give the same cat, because every list is sorted by
            // id and drawn in a fixed order.
            uint Next() { state ^= state << 13; state ^= state >> 17; state ^= state << 5; return state; }
            foreach (var slot in CatSlots.Parts)
            {
                // Finished-art mode keeps the default pattern and skips cosmetics and skin sets.
                if (input.FinishedArtOnly && slot == "pattern") continue;
                var options = input.FinishedArtOnly ? catalog.FinishedOptions(slot).ToArray()
                    : catalog.ForSlot(slot).OrderBy(o => o.Id, StringComparer.Ordinal).ToArray();
                // An empty slot skips its draw and keeps the default, which shifts every later
                // pick.
                if (options.Length > 0) character.Parts[slot] = options[Next() % options.Length].Id;
            }
            foreach (var channel in CatSlots.Channels)
            {
                var palette = catalog.Palettes.Find(p => p.channel == channel)?.colors.OrderBy(c => c.id, StringComparer.Ordinal).ToArray();
                if (palette != null && palette.Length > 0) character.Colors[channel] = palette[Next() % palette.Length].id;
            }
            if (!input.FinishedArtOnly && input.IncludeCosmetics)
                foreach (var slot in CatSlots.Cosmetics)
                {
                    var options = catalog.ForSlot(slot).OrderBy(o => o.Id, StringComparer.Ordinal).ToArray();
                    if (options.Length > 0) character.Cosmetics[slot] = options[Next() % options.Length].Id;
                }
            if (!input.FinishedArtOnly && input.IncludeSkinSets && catalog.SkinSets.Count > 0)
                character.SkinSet = catalog.SkinSets.OrderBy(s => s.Id, StringComparer.Ordinal).ElementAt((int)(Next() % catalog.SkinSets.Count)).Id;
            return character;
        }
    }
}
