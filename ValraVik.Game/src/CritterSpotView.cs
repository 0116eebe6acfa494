using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Pool of three critters, each with a card for itself and one for its seed gift.</summary>
    public sealed class CritterSpotView : System.IDisposable
    {
        /// <summary>
        /// Order must match FarmWildlife.CritterIds, because Draw indexes this array by an id's
        /// position there; kinds 0-4 wander and kinds 5 and up hop.
        /// </summary>
        static readonly string[] Art = new string[]
        {
            "critter_grasshopper", "critter_cricket", "critter_ladybug", "critter_earthworm",
            "critter_golden_worm", "critter_frog", "critter_robin", "critter_warbler",
        };

        public const int Capacity = 3;

        readonly WildlifeCards cards;
        readonly Texture2D seedPacket;

        public CritterSpotView(Transform parent)
        {
            // Slots 0-2 hold the critters and slots 3-5 their seed gifts, so critter i owns slots
            // i and i+3.
            cards = new WildlifeCards(parent, "Critter spots", Capacity * 2);
            seedPacket = Resources.Load<Texture2D>("UI/Icons/seed_packet");
        }

        public void SetVisible(bool visible) { cards.SetVisible(visible); }

        public void Draw(Camera camera, FarmState s, FarmRules r)
        {
            for (int i = 0; i < Capacity; i++)
            {
                // Both of this slot's cards are hidden when there are fewer spots than Capacity,
                // so no earlier critter lingers.
                if (i >= s.CritterSpots.Count) { cards.Hide(i); cards.Hide(i + 3); continue; }
                CritterSpot c = s.CritterSpots[i];
                int kind = System.Array.IndexOf(FarmWildlife.CritterIds, c.Id);
                // Hidden rather than indexing Art with -1.
                if (kind < 0) { cards.Hide(i); cards.Hide(i + 3); continue; }
                Vector3 p = GridPresentation.AtHeight(r.Grid.ToWorld(FarmWildlife.Position(s, c.Cell)), 0.025f);
                float size = kind >= 6 ? 0.17f : kind == 5 ? 0.12f : 0.085f;
                float phase = (float)c.Age;
                // Ranges 0-6 and shifts the phase so critters of the same age don't move in step.
                float salt = c.Cell % 7;
                bool mirrored; int frame;
                float span = r.Grid.CellSize;
                // The sway is ±0.22 cell widths across and ±0.12 deep. Cos is the slope of the
                // sideways sine, so the critter faces the way it moves. The frame flips every
                // quarter second.
                if (kind <= 4) {
                    float sway = Mathf.Sin(phase * 0.6f + salt);
                    p += new Vector3(sway * 0.22f * span, 0f, Mathf.Sin(phase * 0.37f + salt) * 0.12f * span);
                    mirrored = Mathf.Cos(phase * 0.6f + salt) < 0f;
                    frame = (int)(phase * 4f) % 2;
                } else {
                    // Each hop takes 1.8 s for kind 5 and 1.2 s otherwise. Cycle is 0-1 within a
                    // hop, and flight counts completed hops. Example: phase 2, salt 0, interval
                    // 1.2 gives cycle 0.667 and flight 1.
                    float interval = kind == 5 ? 1.8f : 1.2f;
                    float cycle = ((phase + salt * 0.3f) % interval) / interval;
                    int flight = (int)((phase + salt * 0.3f) / interval);
                    // Only the first 30% of each interval is airborne, rising and falling as a
                    // half sine.
                    bool flapping = cycle < 0.3f;
                    float rising = flapping ? Mathf.Sin(cycle / 0.3f * Mathf.PI) : 0f;
                    // Each hop advances 0.18, moving smoothly while airborne. PingPong over 0.6
                    // minus 0.3 keeps the offset within ±0.3 cell widths. Example: flight 1 while
                    // resting gives 0.36 - 0.3 = 0.06.
                    float pace = Mathf.PingPong(flight * 0.18f + (flapping ? cycle / 0.3f * 0.18f : 0.18f), 0.6f) - 0.3f;
                    p += new Vector3(pace * span, rising * (kind == 5 ? 0.1f : 0.07f), 0f);
                    // Facing flips every four hops.
                    mirrored = flight / 4 % 2 == 1;
                    frame = flapping ? 1 : 0;
                }
                cards.DrawFrame(i, camera, Art[kind], frame, p, size, mirrored, FarmWildlife.Opacity(r, c));
                // The gift starts 0.08 up and rises 0.12 per second. Its opacity falls linearly
                // from 1 to 0 over SeedShowSeconds.
                if (c.GiftDropped && c.Seed != null && c.GiftAge < r.Wildlife.Crows.SeedShowSeconds) {
                    Vector3 at = GridPresentation.AtHeight(r.Grid.ToWorld(FarmWildlife.Position(s, c.Cell)), 0.08f + (float)c.GiftAge * 0.12f);
                    cards.DrawTexture(i + 3, camera, seedPacket, at, 0.14f, false, 1f - (float)(c.GiftAge / r.Wildlife.Crows.SeedShowSeconds), 0.5f, 0f);
                } else {
                    cards.Hide(i + 3);
                }
            }
        }

        public void Dispose() { cards.Dispose(); }
    }
}
