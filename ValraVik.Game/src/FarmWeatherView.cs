using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// <summary>
    /// Rain, storm and snow over the island, the storm's lightning and the ground's wetness.
    /// Presentation only: the weather itself is Core's FarmWeather.
    /// </summary>
    public sealed class FarmWeatherView : IDisposable
    {
        /// <summary>One instanced batch at full intensity.</summary>
        const int MaxDrops = 500;
        /// <summary>Drops fall in a box 2 × Spread wide around the ground point the camera looks at.</summary>
        const float Spread = 9f, Top = 7f;

        readonly Transform parent;
        readonly FarmRules rules;
        readonly IReadOnlyList<Bounds> roofs;
        readonly Mesh card;
        readonly Material rain, snow;
        readonly Vector3[] drops = new Vector3[MaxDrops];
        readonly List<Matrix4x4> shown = new();
        readonly System.Random random = new(7);
        Matrix4x4[] batch;
        FarmWeather weather;

        public GroundRainLook Ground { get; private set; }
        /// <summary>The light added by a strike; SetClock adds it after the weather dimming.</summary>
        public float Lightning { get; private set; }

        public FarmWeatherView(Transform parent, FarmRules rules, IReadOnlyList<Bounds> roofs)
        {
            this.parent = parent; this.rules = rules; this.roofs = roofs;
            card = new Mesh
            {
                name = "Weather card",
                vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) },
                uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
            };
            card.RecalculateNormals();
            card.RecalculateBounds();
            rain = MakeMaterial("Rain", new Color(.72f, .8f, .9f, .55f));
            snow = MakeMaterial("Snow", new Color(1f, 1f, 1f, .9f));
            // Drops start spread through the whole box, so the first frame of rain is not a sheet.
            for (var i = 0; i < drops.Length; i++) drops[i] = Respawn((float)random.NextDouble() * Top);
        }

        static Material MakeMaterial(string name, Color color)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = name, enableInstancing = true };
            CatViewAssets.ConfigureGroundMaterial(material);
            material.SetColor("_BaseColor", color);
            return material;
        }

        Vector3 Respawn(float height) => new(((float)random.NextDouble() * 2 - 1) * Spread, height, ((float)random.NextDouble() * 2 - 1) * Spread);

        public void Refresh(FarmState state, float timer)
        {
            weather = FarmWeather.At(state, rules);
            Ground = GroundRainLook.At(state, rules);
            // Each whole second of a full storm strikes with odds 1 in 12, fewer as the storm ramps;
            // a strike adds 0.9 light and fades within a third of a second. The same timer always
            // gives the same flashes.
            var slot = Math.Floor(timer);
            Lightning = weather.Storm <= 0 || ForestStartLayout.Hash((uint)(long)slot) / 4294967296.0 >= weather.Storm / 12 ? 0
                : .9f * Mathf.Exp(-(timer - (float)slot) * 9f);
        }

        public void Draw(Camera camera, IslandView islands, float dt)
        {
            var amount = weather.Rain > 0 ? weather.Rain : weather.Snow;
            var count = (int)(MaxDrops * amount);
            if (count <= 0 || camera == null) return;
            var snowing = weather.Snow > 0;
            // Snow drifts down at 1.2 a second, rain at 9, and a storm's rain slants with the wind.
            var fall = snowing ? 1.2f : 9f;
            var slant = snowing ? 0f : (float)weather.Storm * 3f;
            var view = camera.transform;
            var ground = new Plane(Vector3.up, parent.TransformPoint(Vector3.zero));
            var ray = new Ray(view.position, view.forward);
            var centre = parent.InverseTransformPoint(ground.Raycast(ray, out var enter) ? ray.GetPoint(enter) : view.position);
            var facing = Quaternion.Euler(0f, view.eulerAngles.y, 0f);
            var size = snowing ? new Vector3(.06f, .06f, 1f) : new Vector3(.015f, .3f, 1f);
            shown.Clear();
            for (var i = 0; i < count; i++)
            {
                var drop = drops[i];
                drop.y -= fall * dt;
                drop.x += slant * dt;
                if (snowing) drop.x += Mathf.Sin(drop.y * 2f + i) * .3f * dt;
                if (drop.y < 0 || drop.x > Spread) drop = Respawn(Top);
                drops[i] = drop;
                var local = centre + drop;
                // Drops show only over the island of the current view and never under a roof.
                if (!islands.Visible(new Vector3(local.x, 0f, local.z)) || UnderRoof(local)) continue;
                shown.Add(Matrix4x4.TRS(parent.TransformPoint(local), facing, size));
            }
            if (shown.Count == 0) return;
            if (batch == null || batch.Length != shown.Count) batch = new Matrix4x4[shown.Count];
            shown.CopyTo(batch);
            var parameters = new RenderParams(snowing ? snow : rain) { camera = camera, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            Graphics.RenderMeshInstanced(parameters, card, 0, batch);
        }

        bool UnderRoof(Vector3 p)
        {
            foreach (var roof in roofs)
                if (p.x >= roof.min.x && p.x <= roof.max.x && p.z >= roof.min.z && p.z <= roof.max.z && p.y <= roof.max.y) return true;
            return false;
        }

        public void Dispose()
        {
            GreyboxMaterials.Release(card);
            GreyboxMaterials.Release(rain);
            GreyboxMaterials.Release(snow);
        }
    }
}
