using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValraVik.Core;

namespace ValraVik.Game
{
    public static class PaintedPlants
    {
        public const float DisplayFactor = 0.56f;
        // Per-crop multiples of DisplayFactor; 1 keeps the shared scale.
        public const float CropBoost = 1f;
        public const float TreeBoost = 0.8f;
        public static float CropWorldScale(string id) => DisplayFactor * CropFactor(id);
        /// <summary>
        /// 0.56 × 0.8 = 0.448.
        /// </summary>
        public static float TreeWorldScale => DisplayFactor * TreeBoost;

        /// <summary>
        /// Ids not listed, including unknown ones, also get CropBoost.
        /// </summary>
        public static float CropFactor(string id)
        {
            switch (id)
            {
                case "carrot": return CropBoost;
                case "lettuce": return CropBoost;
                case "tomato": return CropBoost;
                case "pumpkin": return CropBoost;
                case "wheat": return CropBoost;
                case "corn": return CropBoost;
                case "potato": return CropBoost;
                case "strawberry": return CropBoost;
                case "radish": return CropBoost;
                case "onion": return CropBoost;
                case "sunflower": return CropBoost;
                case "watermelon": return CropBoost;
                default: return CropBoost;
            }
        }

        // World height of an image of the given pixel height at the given
        // display factor.
        public static float WorldSize(float pixels, float factor) =>
            pixels / PaintedCropLibrary.PixelsPerUnit * factor;

        // The display factor that makes the ready-stage painting as tall as
        // the mature model.
        public static float CropDisplayFactor(
            string id, float readyPixels, float modelHeight) =>
            DisplayFactor * CropFactor(id)
            * (modelHeight > 0f
                ? modelHeight * FarmView.CropScale(id)
                  / WorldSize(readyPixels, DisplayFactor)
                : 1f);

        // Four painted stages over the rules' growth stages: seed, sprout,
        // growing, ready.
        public static int StageImage(float growth, int ruleStages, bool ready)
        {
            if (ready) return 3;
            int index = CropStages.Index(growth, ruleStages, false);
            // Integer division spreads the rule stages over images 0 to 2, e.g. with 5 rule
            // stages, index 3 gives 9 / 5 = 1 and index 4 gives 2. Only ready plants reach image
            // 3, and with one rule stage or fewer the seed image always shows.
            return Math.Min(2,
                ruleStages <= 1 ? 0 : index * 3 / ruleStages);
        }

        /// <summary>
        /// Young stages are enlarged: seed 1.8×, sprout 1.3×, growing 1.08×, ready 1×. Negative
        /// stages count as seed.
        /// </summary>
        public static float StageBoost(int stage) =>
            stage <= 0
                ? 1.8f
                : stage == 1
                    ? 1.3f
                    : stage == 2
                        ? 1.08f
                        : 1f;

        public static float YoungTreeScale(int stage) =>
            stage <= 0 ? 0.45f : stage == 1 ? 0.7f : 1f;

        // A plant's gentle growth inside a stage: from 0.9 to 1.0 along its
        // fraction (ready plants are never shown small).
        public static float WithinStage(
            float growth, int ruleStages, bool ready)
        {
            if (ready) return 1f;
            float stages = ruleStages;
            // The part of growth past the current stage index, clamped to 0 through 1.
            float fraction = Math.Max(0f, Math.Min(1f,
                growth * stages - CropStages.Index(growth, ruleStages, false)));
            return 0.9f + 0.1f * fraction;
        }

        private static bool Tall(string id) =>
            id == "corn" || id == "sunflower"
            || id == "wheat" || id == "tomato";

        // Bend parameters for the shader: seeds stay still, tall crops bend
        // more than short ones, bare trees barely bend.
        public static Vector4 CropBend(string id, int stage, float aspect) =>
            stage <= 0
                ? Vector4.zero
                : (Tall(id)
                    ? new Vector4(0.035f * aspect, 0.22f, 0f, 7.539823f)
                    : new Vector4(
                        0.025f * aspect, 0.1f, 0f, 9.424778f));

        /// <summary>
        /// Bare trees sway at about a third of leafy ones' amplitude. z is left 0 because
        /// PaintedPlantCard.Show overwrites it with the card's phase.
        /// </summary>
        public static Vector4 TreeBend(bool bare, float aspect) =>
            new Vector4((bare ? 0.007f : 0.02f) * aspect, 0.38f, 0f,
                3.7699115f);

        // Smooth, square-ended weighting of the sprite's own height (v:
        // 0 bottom, 1 top) so roots stay planted and only the tip sways.
        public static float BendWeight(float v, float root)
        {
            // root must stay below 1. Example: root 0.2 and v 0.6 give x 0.5, smooth 0.5 and
            // weight 0.25. Squaring keeps the lower stem near zero longer.
            float x = Math.Max(0f, Math.Min(1f, (v - root) / (1f - root)));
            float smooth = x * x * (3f - 2f * x);
            return smooth * smooth;
        }

        // Felling: a smooth ease to nearly lying flat.
        public const float FallSeconds = 0.6f;
        public static float FallRotation(float seconds)
        {
            float x = Math.Max(0f, Math.Min(1f, seconds / FallSeconds));
            // Example: at 0.3 s, x is 0.5 and the rotation is -42.5°. After FallSeconds it holds
            // at -85°.
            return -85f * x * x * (3f - 2f * x);
        }

        // Idle wind: per-plant phases keep every field moving differently;
        // still plants don't sway.
        public static float Sway(float seconds, float phase,
            bool tree, bool still) =>
            still
                ? 0f
                : (float)Math.Sin(seconds * (tree ? 3.7699113341105632 : 1.2999999523162842)
                                  + phase) * (tree ? 1.5f : 2.5f);

        // Within-tile jitter, flips and phases from a tile hash shared by
        // crop, sapling and tree cards, so a plant never jumps position when
        // it grows.
        private static uint CellHash(int cell)
        {
            // Each shift goes through uint so it is logical, and sign bits never smear into the
            // result. unchecked lets the constants above int.MaxValue compile as int.
            int x = (cell + unchecked((int)0x9E3779B9))
                    ^ (int)((uint)(cell + unchecked((int)0x9E3779B9)) >> 16);
            x *= unchecked((int)0x85EBCA6B);
            x = (x ^ (int)((uint)x >> 13)) * unchecked((int)0xC2B2AE35);
            return (uint)(x ^ (int)((uint)x >> 16));
        }

        public static Vector2 Jitter(int cell)
        {
            // Bits 0–9 and 10–19 each map to the range -0.06 to 0.06. Flip uses bit 20 and Phase
            // uses bits 21–31, so the three never share bits.
            uint hash = CellHash(cell);
            return new Vector2(
                (((hash & 0x3FFu) / 1023f) * 2f - 1f) * 0.06f,
                ((((hash >> 10) & 0x3FFu) / 1023f) * 2f - 1f) * 0.06f);
        }

        public static bool Flip(int cell) => (CellHash(cell) & 0x100000u) != 0;

        /// <summary>
        /// 11 bits, 0 to 2047, mapped onto 0 to 2π.
        /// </summary>
        public static float Phase(int cell) =>
            (CellHash(cell) >> 21) / 2047f * 6.2831855f;

        // Weeds: two or three blades per tile, from the same hash as
        // positions and flips.
        public static int WeedCount(int cell) => 2 + (int)(CellHash(cell) % 2u);

        // The blade variant for one weed card of a tile.
        public static int WeedVariant(int cell, int card, int variants) =>
            variants > 0 ? (int)(CellHash(cell * 3 + card) % (uint)variants)
            : throw new ArgumentOutOfRangeException(nameof(variants));

        public static Vector2 WeedOffset(int cell, int card)
        {
            // The cards sit evenly around a circle of radius 0.23, starting at the tile's phase.
            // Each card also gets its own jitter.
            float phase = Phase(cell) + card * 2 * Mathf.PI / WeedCount(cell);
            return new Vector2(Mathf.Cos(phase), Mathf.Sin(phase))
                   * 0.23f + Jitter(cell * 3 + card);
        }

        /// <summary>
        /// Only enabled renderers on active objects count. Starting from the first renderer's
        /// bounds, not a default Bounds, keeps the world origin out of the union.
        /// </summary>
        public static Vector3 RendererTop(Renderer[] renderers, Vector3 fallback)
        {
            bool found = false;
            var bounds = new Bounds();
            if (renderers != null)
                foreach (var render in renderers)
                {
                    if (render != null && render.enabled
                        && render.gameObject.activeInHierarchy)
                    {
                        if (!found)
                        {
                            bounds = render.bounds;
                            found = true;
                        }
                        else bounds.Encapsulate(render.bounds);
                    }
                }
            return found
                ? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z)
                : fallback;
        }

        // The ready marker bobs just above the crop's top, scaled by the
        // cell size.
        public static Vector3 ReadyPosition(
            Vector3 cropTop, float seconds, int cell, float cellSize)
        {
            // The lift swings from 0.05 to 0.19 cell sizes. Adding cell to the phase keeps
            // neighbouring markers out of step.
            return cropTop + Vector3.up
                   * ((0.12f + (float)Math.Sin(seconds * 3f + cell) * 0.07f)
                      * cellSize);
        }

        // The ready marker stands 0.196 world units tall per unit of cell
        // size, whatever the image's pixel height.
        public static float ReadyWorldScale(
            PaintedPlantImage image, float cellSize) =>
            0.196f * cellSize
            / WorldSize(image.Height, 1f);
    }
}
