using System;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game;

/// <summary>Camera-facing water droplets above one installed sprinkler while it runs.</summary>
public sealed class SprinklerSpray : IDisposable
{
    public const float BurstSeconds = 2f;
    private const float MinPeriod = 8f, MaxPeriod = 12f, HeadHeight = .26f;
    private readonly GameObject root;
    private readonly Transform[] drops = new Transform[5];
    private readonly Renderer[] renderers = new Renderer[5];
    private readonly Vector3 origin;
    private readonly float radius;
    private readonly Texture2D texture;
    private readonly Material material;
    private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

    public SprinklerSpray(Transform parent, Vector3 gridPosition, float coverageRadius)
    {
        origin = gridPosition + Vector3.up * HeadHeight;
        // Spray reaches half the coverage radius, never more than 0.9.
        radius = Mathf.Min(coverageRadius * .5f, .9f);
        root = new GameObject("Sprinkler spray"); root.transform.SetParent(parent, false);
        texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Soft water droplet" };
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color[32 * 32];
        for (var y = 0; y < 32; y++) for (var x = 0; x < 32; x++)
        {
            // d is distance from the texture centre in half-widths; alpha reaches zero at d = 1,
            // so the corners are transparent. A centre pixel gets about 0.77.
            var d = new Vector2((x + .5f) / 16f - 1f, (y + .5f) / 16f - 1f).magnitude;
            pixels[y * 32 + x] = new Color(.85f, .93f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f) * .85f);
        }
        texture.SetPixels(pixels); texture.Apply(false, true);
        var source = Resources.Load<Material>("Materials/CatGround");
        material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        CatViewAssets.ConfigureGroundMaterial(material);
        // Queue 3005 sits in the transparent range, one below the wildlife cards at 3006.
        material.SetTexture("_BaseMap", texture); material.renderQueue = 3005;
        for (var i = 0; i < drops.Length; i++)
        {
            var drop = GameObject.CreatePrimitive(PrimitiveType.Quad); drop.name = "Droplet"; drop.transform.SetParent(root.transform, false);
            var collider = drop.GetComponent<Collider>(); collider.enabled = false; GreyboxMaterials.Release(collider);
            drops[i] = drop.transform; renderers[i] = drop.GetComponent<Renderer>(); renderers[i].sharedMaterial = material;
            renderers[i].shadowCastingMode = ShadowCastingMode.Off; renderers[i].receiveShadows = false;
        }
        root.SetActive(false);
    }

    public void SetVisible(bool visible) => root.SetActive(visible);

    public void Draw(Camera camera, float timer)
    {
        for (var i = 0; i < drops.Length; i++)
        {
            // Each of the five droplets is offset by a fifth of the cycle; at timer 1, droplet 2
            // has age 0.5 + 0.4 = 0.9.
            var age = Mathf.Repeat(timer / BurstSeconds + (float)i / drops.Length, 1f);
            Vector3 offset = DropletOffset(age, i, drops.Length, radius);
            drops[i].position = root.transform.TransformPoint(origin) + offset;
            drops[i].rotation = camera.transform.rotation;
            drops[i].localScale = Vector3.one * Mathf.Lerp(.05f, .1f, age);
            // Alpha is zero at age 0 and 1, hiding the jump when a droplet wraps.
            properties.SetColor("_BaseColor", new Color(1f, 1f, 1f, Mathf.Sin(age * Mathf.PI) * .85f));
            renderers[i].SetPropertyBlock(properties);
        }
    }

    public static Vector3 DropletOffset(float age, int index, int count, float radius)
    {
        var angle = index * 2 * Mathf.PI / count;
        var distance = radius * age;
        return new Vector3(Mathf.Cos(angle) * distance, radius * .6f * Mathf.Sin(age * Mathf.PI), Mathf.Sin(angle) * distance);
    }
    /// <summary>Deterministically chooses one of its 8–12 s cadences, then opens a 2 s burst.</summary>
    public static bool Active(float timer, int sprinklerId, WeatherKind weather, Season season, DayPhase phase)
    {
        if (weather is WeatherKind.Rain or WeatherKind.Storm or WeatherKind.Snow || season == Season.Winter || phase == DayPhase.Night) return false;
        // Period is 8 s plus up to 4 s from the hash scaled by 2^32; ids 2n and 2n+1 give period
        // and phase separately, so sprinklers fall out of step.
        var period = MinPeriod + ForestStartLayout.Hash((uint)(sprinklerId * 2)) / 4294967296.0 * 4d;
        var offset = ForestStartLayout.Hash((uint)(sprinklerId * 2 + 1)) / 4294967296.0 * period;
        return Mod(timer + offset, period) < BurstSeconds;
    }
    /// <summary>
    /// Floor-based so a negative timer still lands in [0, m).
    /// </summary>
    private static double Mod(double a, double m) => a - Math.Floor(a / m) * m;
    public void Dispose() { root.SetActive(false); GreyboxMaterials.Release(root); GreyboxMaterials.Release(material); GreyboxMaterials.Release(texture); }
}

/// <summary>A closed timed-rain and storm integral of ground wetness and puddles.</summary>
public readonly struct GroundRainLook
{
    /// <summary>
    /// At rain 1, dry ground soaks fully in 20 minutes, 12 in a storm; full ground dries in 120.
    /// </summary>
    public const double SoakMinutes = 20, StormSoakMinutes = 12, DryMinutes = 120;
    public const double HeavyRain = .65;
    public readonly double Wetness, Puddles;
    public GroundRainLook(double wetness, double puddles) { Wetness = wetness; Puddles = puddles; }
    private static double Clamp(double x) => Math.Max(0, Math.Min(1, x));
    /// <summary>One fixed-step integration of rain soak/storm saturation and dry decay.</summary>
    public static double Step(double wetness, FarmWeather weather, double minutes)
        => weather.Kind == WeatherKind.Snow ? 0d : Clamp(wetness + Math.Max(0d, minutes) * (weather.Rain > 0 ? weather.Rain / (weather.Kind == WeatherKind.Storm ? StormSoakMinutes : SoakMinutes) : -1d / DryMinutes));

    /// <summary>
    /// Minutes of a symmetric ramp-up, hold, ramp-down profile, counted only where it is at or
    /// above threshold, from its start up to age. With duration 60, ramp 10, threshold 0, the full
    /// area is 50.
    /// </summary>
    private static double Area(double age, double duration, double ramp, double threshold)
    {
        var half = duration / 2d; var active = Math.Min(1d, half / ramp); var start = threshold * ramp;
        double First(double x)
        {
            x = Math.Max(0, Math.Min(half, x)); if (x <= start) return 0;
            var y = Math.Min(x, ramp); return (y * y - start * start) / (2d * ramp) + Math.Max(0d, x - ramp);
        }
        if (active < threshold) return 0; return age <= half ? First(age) : 2 * First(half) - First(duration - age);
    }

    public static GroundRainLook At(FarmState farm, FarmRules rules)
    {
        // fixedStep is simulation seconds per farm minute.
        var end = Math.Max(0d, farm.SimTime); var fixedStep = rules.Day.Seconds / 1440d;
        if (farm.WeatherOverride.HasValue)
        {
            // An overridden forecast emulates sustained weather rather than back-filling unsimulated weeks.
            var now = FarmWeather.At(farm, rules);
            var wet = Step(0, now, end / fixedStep); return new GroundRainLook(wet, now.Rain >= HeavyRain ? wet : 0);
        }
        var wetness = History.Identity; var puddles = History.Identity;
        // Walks weather spans backwards from now and stops once the earliest wetness no longer
        // changes the result.
        while (end > 0 && (!wetness.Resolved || !puddles.Resolved))
        {
            // Samples just before end so the span ending there is found; the gap never exceeds
            // half of end.
            var t = Math.Max(0, end - Math.Min(Math.Max(fixedStep * 1e-6, end * 1e-14), end * .5));
            var clock = FarmClock.At(t, rules); var current = FarmWeather.At(t, farm.AppearanceSeed, rules);
            var start = ((clock.DayIndex - 1) * 1440d + (current.StartHour - rules.Day.StartHour) * 60d) * fixedStep;
            var commit = Math.Max(0d, start); var previous = (end - commit) / fixedStep;
            // Snow resets wetness, so everything earlier is irrelevant and the envelope collapses.
            if (current.Kind == WeatherKind.Snow) { wetness.Snow(); puddles.Snow(); }
            else if (current.Kind is WeatherKind.Rain or WeatherKind.Storm)
            {
                var soak = current.Hours * 60d; var before = (end - start) / fixedStep; var after = (commit - start) / fixedStep;
                var gain = (Area(before, soak, rules.Weather.RampMinutes, 0) - Area(after, soak, rules.Weather.RampMinutes, 0)) / (current.Kind == WeatherKind.Storm ? StormSoakMinutes : SoakMinutes);
                wetness.Prepend(gain);
                puddles.Prepend((Area(before, soak, rules.Weather.RampMinutes, HeavyRain) - Area(after, soak, rules.Weather.RampMinutes, HeavyRain)) / (current.Kind == WeatherKind.Storm ? StormSoakMinutes : SoakMinutes));
            }
            else { var dry = -previous / DryMinutes; wetness.Prepend(dry); puddles.Prepend(dry); }
            end = commit;
        }
        return new GroundRainLook(wetness.Value(0), puddles.Value(0));
    }

    /// <summary>An affine linear envelope with closed interval extrema, clamped independently at both edges.</summary>
    private struct History
    {
        /// <summary>
        /// Maps wetness x at the earliest processed time to wetness now as clamp(x + offset, low,
        /// high).
        /// </summary>
        private double offset, low, high;
        public static History Identity => new History { high = 1d };
        public bool Resolved => high - low < 1e-10d;
        public double Value(double x) => Math.Max(low, Math.Min(high, x + offset));
        public void Prepend(double delta)
        {
            // Composes an earlier step under the existing map; from Identity, Prepend(-0.3) gives
            // clamp(x - 0.3, 0, 0.7).
            var l = Value(Clamp(delta)); var h = Value(Clamp(1d + delta)); offset += delta; low = l; high = h;
        }

        public void Snow() => low = high = Value(0d);
    }
}
