using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Which of a cell's injury-mark variants a given cell shows — seed + cell, never wall
    /// time, so every view and every reload draws the same mark in the same cell.</summary>
    public static class InjuryMarks
    {
        /// <summary>A plain white sprite, tinted by the caller, used only when the scuff art is absent.</summary>
        private static Texture2D texture;
        private static Sprite fallback;
        public static Sprite Fallback
        {
            get
            {
                // Built lazily, once. 2×1 pixels at 2 pixels per unit gives a 1 × 0.5 unit sprite.
                if (fallback != null) return fallback;
                texture = new Texture2D(2, 1, TextureFormat.RGBA32, false) { name = "Injury mark fallback" };
                texture.SetPixels(new[] { Color.white, Color.white });
                // The second argument drops the CPU copy once uploaded, so the pixels cannot be
                // read back.
                texture.Apply(false, true);
                fallback = Sprite.Create(texture, new Rect(0f, 0f, 2f, 1f), new Vector2(0.5f, 0.5f), 2f, 0,
                    SpriteMeshType.FullRect);
                return fallback;
            }
        }

        /// <summary>
        /// Deterministic per seed and cell; count must be positive.
        /// </summary>
        public static int Variant(int index, int seed, int count)
            => (int)(ForestStartLayout.CellSeed(seed, index) % (uint)count);

        /// <summary>
        /// With domain reload off, statics would keep released objects into the next play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            GreyboxMaterials.Release(fallback);
            GreyboxMaterials.Release(texture);
            fallback = null;
            texture = null;
        }
    }

    /// <summary>The painted scuff marks on damaged cells. Presentation only.</summary>
    public sealed class FarmDamageView : IDisposable
    {
        private readonly GameObject root;
        private readonly FarmRules rules;
        private readonly PaintedCard[] marks;
        private readonly Sprite[] sprites;

        public FarmDamageView(Transform parent, FarmRules rules)
        {
            this.rules = rules;
            root = new GameObject("Damaged soil");
            root.transform.SetParent(parent, false);
            // One slot per grid cell, indexed like state.Cells.
            marks = new PaintedCard[rules.Grid.Width * rules.Grid.Height];
            // Scuff frames load from Resources; a frame whose texture size does not match its data stays empty.
            var scuffs = PaintedPropLibrary.LoadRuntime()?.Scuffs;
            // Without scuff art, three empty slots keep Variant's count positive and every mark
            // uses the tinted fallback.
            sprites = new Sprite[scuffs != null ? scuffs.Frames.Length : 3];
            if (scuffs == null) return;
            for (var frame = 0; frame < sprites.Length; frame++)
            {
                var data = scuffs.Frames[frame];
                var texture = Resources.Load<Texture2D>("Effects/Painted/" + data.Texture);
                if (texture == null || texture.width != data.Width || texture.height != data.Height) continue;
                sprites[frame] = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.3f), scuffs.PixelsPerUnit, 0, SpriteMeshType.FullRect);
            }
        }

        public void Refresh(FarmState state, IslandView islands)
        {
            var camera = Camera.main;
            for (var i = 0; i < marks.Length; i++)
            {
                // Skips cells that are undamaged and have no mark. A mark outlives the damage so
                // it can be hidden.
                if (!state.Cells[i].Damaged && marks[i] == null) continue;
                var position = GridPresentation.AtHeight(rules.Grid.ToWorld(i), 0.02f * rules.Grid.CellSize);
                var visible = state.Cells[i].Damaged && islands.Visible(position)
                    && PaintedCropLibrary.ProductMaterial != null;
                if (marks[i] == null && visible)
                {
                    var mark = PaintedCard.Create(root.transform, "Scuff_" + i,
                        PaintedCropLibrary.ProductMaterial);
                    mark.Renderer.sortingOrder = -38;
                    mark.transform.localPosition = position;
                    marks[i] = mark;
                    var sprite = sprites[InjuryMarks.Variant(i, state.AppearanceSeed, sprites.Length)];
                    if (sprite != null) mark.ShowReference(sprite, 0.7f * 0.8f);
                    else
                    {
                        mark.Show(InjuryMarks.Fallback, 0.7f * rules.Grid.CellSize);
                        mark.SetTint(new Color(0.45f, 0.32f, 0.2f, 0.65f));
                    }
                }
                if (marks[i] == null) continue;
                // Toggles only on change.
                if (marks[i].gameObject.activeSelf != visible) marks[i].gameObject.SetActive(visible);
                if (visible && camera != null) marks[i].Face(camera);
            }
        }

        public void Dispose()
        {
            root.SetActive(false);
            GreyboxMaterials.Release(root);
            foreach (var sprite in sprites)
                if (sprite != null) GreyboxMaterials.Release(sprite);
        }
    }
}
