using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>The crow and the seed packet it drops, posed by the crow's phase.</summary>
    public sealed class CrowView : System.IDisposable
    {
        /// <summary>
        /// Index range 0-3 matches the modulo 4 in Draw.
        /// </summary>
        static readonly string[] Poses = { "crow_hop", "crow_peck", "crow_idle", "crow_caw" };

        readonly WildlifeCards cards;
        readonly Texture2D seedPacket;

        public CrowView(Transform parent)
        {
            // Slot 0 is the crow and slot 1 its seed packet.
            cards = new WildlifeCards(parent, "Crow", 2);
            seedPacket = Resources.Load<Texture2D>("UI/Icons/seed_packet");
        }

        public void SetVisible(bool visible) { cards.SetVisible(visible); }

        public void Draw(Camera camera, FarmState s, FarmRules r)
        {
            CrowState crow = s.Crow;
            if (crow == null) {
                cards.Hide(0);
                cards.Hide(1);
                return;
            }
            CrowRules rules = r.Wildlife.Crows;
            Vector3 p = GridPresentation.AtHeight(r.Grid.ToWorld(FarmWildlife.Position(s, crow.Cell)), 0.02f);
            // A per-cell roll picks the side: the glide comes in from one side and the fly leaves
            // toward the other.
            string pose; bool mirrored = FarmWildlife.Roll(s, crow.Cell) < 0.5;
            if (crow.Phase == CrowPhase.Glide) {                       // glides in from the side, descending
                pose = "crow_glide";
                // T falls from 1 to 0 over GlideSeconds. The offset shrinks from 1.2 sideways and
                // 0.9 up down to the cell itself.
                float t = 1f - Mathf.Clamp01((float)(crow.PhaseAge / rules.GlideSeconds));
                p += new Vector3((mirrored ? 1 : -1) * t * 1.2f, t * 0.9f, 0f);
            } else if (crow.Phase == CrowPhase.Startle) {
                pose = "crow_startle";
            } else if (crow.Phase == CrowPhase.Fly) {                  // flies off to the other side, rising
                pose = "crow_fly";
                // T rises from 0 to 1 over FlySeconds, ending 1.3 sideways and 1.2 up.
                float t = Mathf.Clamp01((float)(crow.PhaseAge / rules.FlySeconds));
                p += new Vector3((mirrored ? -1 : 1) * t * 1.3f, t * 1.2f, 0f);
            } else {                                                   // stays: one pose per pose interval
                // The age bucket, scaled by 619, is mixed into the cell seed. The pose changes
                // once per PoseSeconds and repeats for the same cell and bucket.
                int pick = (int)(ForestStartLayout.CellSeed(s.AppearanceSeed, crow.Cell + (int)(crow.Age / rules.PoseSeconds) * 619) % 4u);
                // A crow carrying a seed shows it during the last SeedShowSeconds of its stay.
                pose = crow.Seed != null && crow.Stay - crow.Age <= rules.SeedShowSeconds
                    ? "crow_seed"
                    : Poses[pick];
                if (pose == "crow_hop") p.y += Mathf.Abs(Mathf.Sin((float)crow.Age * 4f)) * 0.045f;
            }
            cards.Draw(0, camera, pose, p, 0.32f, crow.PhaseAge, 4f, mirrored, 1f);
            if (crow.GiftDropped && crow.Seed != null) {
                // The packet rises from the crow's cell and fades out.
                Vector3 at = GridPresentation.AtHeight(r.Grid.ToWorld(FarmWildlife.Position(s, crow.Cell)), 0.04f + (float)crow.PhaseAge * 0.12f);
                // The packet's fade is timed by FlySeconds and its rise by PhaseAge, at 0.12 per
                // second from 0.04.
                cards.DrawTexture(1, camera, seedPacket, at, 0.14f, false, 1f - (float)(crow.PhaseAge / rules.FlySeconds), 0.5f, 0f);
            } else cards.Hide(1);
        }

        public void Dispose() { cards.Dispose(); }
    }
}
