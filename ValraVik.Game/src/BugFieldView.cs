using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Ambient bug cards and pop puffs, bounded at twelve.</summary>
    public sealed class BugFieldView : System.IDisposable
    {
        public const int Capacity = 12;
        readonly WildlifeCards cards;

        public BugFieldView(Transform parent)
        {
            // Two card slots per bug. Bodies use 0..11 and pop puffs use i + Capacity.
            cards = new(parent, "Bugs", Capacity * 2);
        }

        public void SetVisible(bool visible)
        {
            cards.SetVisible(visible);
        }

        public void Draw(Camera camera, FarmState s, FarmRules r)
        {
            // Bugs past the twelfth are never drawn. Empty slots hide both their body and their
            // puff.
            for (var i = 0; i < Capacity; i++)
            {
                if (i >= s.Wildlife.Bugs.Count)
                {
                    cards.Hide(i);
                    cards.Hide(i + Capacity);
                    continue;
                }
                var bug = s.Wildlife.Bugs[i];
                // While popping, the bug stays still and no wander is added.
                var popping = bug.Age < r.Wildlife.Bugs.PopSeconds;
                var age = (float)bug.Age;
                var basePosition = GridPresentation.AtHeight(r.Grid.ToWorld(FarmWildlife.Position(s, bug.Cell)), .015f);
                var position = basePosition;
                if (!popping)
                {
                    position += new Vector3(Mathf.Sin(age * .18f + bug.Cell) * .09f,
                        0, Mathf.Sin(age * .13f) * .06f);
                }
                cards.Draw(i, camera, popping ? "bug_pop" : "bug_crawl",
                    position, .09f, bug.Age, 6,
                    Mathf.Cos(age * .18f + bug.Cell) < 0, 1);
                if (popping)
                {
                    cards.Draw(i + Capacity, camera, "bug_puff",
                        position, .13f, 0, 1, false,
                        1 - (float)(bug.Age / r.Wildlife.Bugs.PopSeconds));
                }
                else
                {
                    cards.Hide(i + Capacity);
                }
            }
        }

        public void Dispose()
        {
            cards.Dispose();
        }
    }
}
