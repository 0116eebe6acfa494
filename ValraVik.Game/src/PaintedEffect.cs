using System.Runtime.CompilerServices;
using UnityEngine;
using ValraVik.Character;

namespace ValraVik.Game
{
    /// <summary>
    /// Steps one card through an effect strip's frames. A cat-sized effect advances itself; a
    /// building effect (manual) shows only the frames its owner samples.
    /// </summary>
    public sealed class PaintedEffect : MonoBehaviour
    {
        private PaintedCard card;
        private PaintedEffectStrip strip;
        private double seconds;
        private float catHeight;
        private float referenceScale;
        private bool manual;
        public PaintedCard Card => card;

        // The cloud strip for the given number of fighters.
        public static string CloudFor(int fighters) =>
            PaintedPropRules.CloudFor(fighters);

        // One caption-less card showing a prop's effect strip, sized against
        // a cat's world height.
        public static PaintedEffect Create(
            Transform parent, string id, float catWorldHeight)
        {
            // Returns null when the prop library or the strip is unavailable.
            var library = PaintedPropLibrary.LoadRuntime();
            var strip = library?.Effect(id);
            if (strip == null) return null;
            var card = PaintedCard.Create(parent, id, library.Material);
            var effect = card.gameObject.AddComponent<PaintedEffect>();
            effect.card = card;
            effect.strip = strip;
            effect.catHeight = catWorldHeight;
            effect.ShowFrame();

            return effect;
        }

        // A building's effect card: caption-less, optionally glowing,
        // anchored to the building with its own scale and sorting order.
        public static PaintedEffect CreateBuilding(
            PaintedCard building, string id, float width,
            bool glow = true, int order = 1)
        {
            var library = PaintedPropLibrary.LoadRuntime();
            var strip = library?.Effect(id);
            // Building effects are sized as a fraction of the building's width, so a strip without
            // WidthOf gets no card.
            if (strip?.WidthOf == null) return null;
            var card = PaintedCard.Create(building.transform, id,
                glow ? library.EmissiveMaterial : library.Material);
            card.FeetRoot = building.transform;
            card.Renderer.sortingOrder = order;
            var effect = card.gameObject.AddComponent<PaintedEffect>();
            effect.card = card;
            effect.strip = strip;
            effect.manual = true;
            // Example: a building 2 wide with WidthFraction 0.25 gives 0.5.
            effect.referenceScale = width * strip.WidthFraction;
            effect.ShowFrame();

            return effect;
        }

        // Deterministic playback: present any moment's frame without running
        // real time forward.
        public void Sample(double time)
        {
            seconds = time;
            ShowFrame();
        }

        private void ShowFrame()
        {
            var sprite = strip.Sprites[
                PaintedCatPlayback.FrameIndex(seconds, strip.Fps, strip.Frames,
                    strip.Loop)];
            // Cat-sized effects pass catHeight × CellWidth / 190, e.g. 1.5 × 380 / 190 = 3.
            if (manual)
                card.ShowReference(sprite, referenceScale);
            else card.Show(sprite,
                catHeight * strip.CellWidth
                / PaintedCropLibrary.PixelsPerUnit);
        }

        // Restarts the strip from its first frame.
        public void Restart()
        {
            seconds = 0d;
            ShowFrame();
        }

        private void Update()
        {
            // Manual effects are sampled by their owner; ordinary effects
            // self-advance.
            if (!manual)
            {
                seconds += Time.deltaTime;
                ShowFrame();
            }
        }
    }
}
