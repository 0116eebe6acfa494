using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game {
/// <summary>Painted animal sprite sheets from the resource catalogue; UI portraits and world views resolve the same entries.</summary>
public sealed class PaintedAnimalClip {
    public string Species, Age, Clip, Facing, Texture;
    public int Frames, CellWidth, CellHeight;
    public double Fps;
    public bool Loop;
    public float PivotX, PivotY;
    [Newtonsoft.Json.JsonIgnore] public Sprite[] Sprites;
}
public sealed class PaintedAnimalLibrary {
    public const string ResourcePath = "Animals/Painted/";
    sealed class Manifest { public float PixelsPerUnit { get; set; } public PaintedAnimalClip[] Clips { get; set; } }
    static PaintedAnimalLibrary runtime;
    static bool attempted;
    public float PixelsPerUnit { get; }
    public IReadOnlyList<PaintedAnimalClip> Clips { get; }
    /// <summary>
    /// Example key: "cat/adult/walk/side".
    /// </summary>
    static string Key(string species, bool adult, string clip, string facing) => $"{species}/{(adult ? "adult" : "young")}/{clip}/{facing}";
    readonly Dictionary<string, PaintedAnimalClip> clips = new Dictionary<string, PaintedAnimalClip>(StringComparer.Ordinal);
    readonly HashSet<Texture2D> textures = new HashSet<Texture2D>();
    PaintedAnimalLibrary(Manifest data) {
        // Written as !(x > 0), so NaN is rejected along with zero and negatives.
        if (data == null || !(data.PixelsPerUnit > 0) || float.IsInfinity(data.PixelsPerUnit)) throw new FormatException("Invalid animal scale.");
        PixelsPerUnit = data.PixelsPerUnit;
        Clips = data.Clips ?? System.Array.Empty<PaintedAnimalClip>();
        foreach (var item in Clips) {
            // Texture names may hold no separators or dots, so they stay a plain name under
            // ResourcePath.
            if (item == null || string.IsNullOrEmpty(item.Species) || (item.Age != "adult" && item.Age != "young") || string.IsNullOrEmpty(item.Clip) || string.IsNullOrEmpty(item.Texture) || item.Texture.IndexOfAny(new[] { '/', '\\', '.', ':' }) >= 0 || item.Frames <= 0 || item.CellWidth <= 0 || item.CellHeight <= 0 || !(item.Fps > 0) || double.IsInfinity(item.Fps) || !(item.PivotX >= 0 && item.PivotX <= 1) || !(item.PivotY >= 0 && item.PivotY <= 1)) throw new FormatException("Invalid animal clip.");
            // Called only for its check; the result is unused, and anything it throws aborts the
            // whole manifest.
            PaintedCatLibrary.FacingId(item.Facing);
            var key = Key(item.Species, item.Age == "adult", item.Clip, item.Facing);
            // A duplicate key rejects the entire manifest, not just the later entry.
            if (clips.ContainsKey(key)) throw new FormatException("Duplicate animal clip: " + key);
            clips.Add(key, item);
        }
    }
    public static PaintedAnimalLibrary Parse(string json) {
        // JSON errors are rethrown as FormatException, so callers handle a single exception type.
        try { return new PaintedAnimalLibrary(Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(json)); }
        catch (Newtonsoft.Json.JsonException error) { throw new FormatException("Invalid animal manifest.", error); }
    }
    public static IEnumerable<string> FallbackKeys(string species, bool adult, string clip, string facing) {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Order is motion first, then facing. (eat, back) tries eat/back, eat/side, eat/front,
        // then idle/back, and so on. Repeats are skipped.
        foreach (var motion in new[] { clip, "idle", "walk" }) foreach (var orientation in new[] { facing, "side", "front" }) { var key = Key(species, adult, motion, orientation); if (seen.Add(key)) yield return key; }
    }
    public PaintedAnimalClip Resolve(string species, bool adult, string clip, string facing) {
        foreach (var key in FallbackKeys(species, adult, clip, facing)) if (clips.TryGetValue(key, out var selected)) return selected;
        return null;
    }
    public static string ClipFor(AnimalActivity activity) => activity switch {
        AnimalActivity.Walk or AnimalActivity.Led => "walk",
        AnimalActivity.Eat => "eat",
        AnimalActivity.Sleep => "sleep",
        AnimalActivity.Goodbye => "goodbye",
        _ => "idle"
    };
    public static (string Facing, bool Mirrored) Facing(Vec2 direction, double cameraYaw = 0) {
        var angle = cameraYaw * Math.PI / 180;
        var screenX = direction.X * Math.Cos(angle) - direction.Y * Math.Sin(angle);
        var screenDepth = direction.X * Math.Sin(angle) + direction.Y * Math.Cos(angle);
        // Direction is rotated by camera yaw. Horizontal dominance gives a side view, mirrored
        // when pointing left, and ties go to front or back. At yaw 90, (1,0) becomes "back".
        return Math.Abs(screenX) > Math.Abs(screenDepth) ? ("side", screenX < 0) : (screenDepth > 0 ? "back" : "front", false);
    }
    public static bool Visible(bool enabled, AnimalActivity activity) => enabled && activity != AnimalActivity.Inside;
    public static PaintedAnimalLibrary LoadRuntime() {
        // Loading is tried once, and a failure stays cached as null until Reset.
        if (attempted) return runtime;
        attempted = true;
        var asset = Resources.Load<TextAsset>("Animals/Painted/animals");
        if (asset == null) return null;
        PaintedAnimalLibrary loaded = null;
        try {
            loaded = Parse(asset.text);
            foreach (var clip in loaded.Clips) {
                var texture = Resources.Load<Texture2D>(ResourcePath + clip.Texture);
                if (texture != null) loaded.textures.Add(texture);
                // A clip with a missing or too-small sheet leaves the lookup but stays in Clips.
                // The long product avoids int overflow, and loaded textures are still tracked for
                // unloading.
                if (texture == null || (long)clip.Frames * clip.CellWidth > texture.width || clip.CellHeight > texture.height) { loaded.clips.Remove(Key(clip.Species, clip.Age == "adult", clip.Clip, clip.Facing)); continue; }
                clip.Sprites = new Sprite[clip.Frames];
                // Frames run left to right along the bottom row. Dividing by 0.56 draws sprites at
                // 0.56 of the manifest scale; 100 becomes about 178.6.
                for (var i = 0; i < clip.Frames; i++) clip.Sprites[i] = Sprite.Create(texture, new Rect(i * clip.CellWidth, 0, clip.CellWidth, clip.CellHeight), new Vector2(clip.PivotX, clip.PivotY), loaded.PixelsPerUnit / 0.56f);
            }
            runtime = loaded;
        } catch (FormatException error) { loaded?.Dispose(); Debug.LogWarning(error.Message); }
        return runtime;
    }
    void Dispose() {
        foreach (var item in Clips) if (item.Sprites != null) foreach (var sprite in item.Sprites) GreyboxMaterials.Release(sprite);
        foreach (var texture in textures) if (texture != null) Resources.UnloadAsset(texture);
        textures.Clear();
    }
    /// <summary>
    /// Runs on each play-mode entry, so cached statics do not survive when domain reload is off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() { runtime?.Dispose(); runtime = null; attempted = false; }
    public static void Portrait(Rect area, string species, bool adult) { if (Cell(area, species, adult, out var target, out var texture, out var uv)) GUI.DrawTextureWithTexCoords(target, texture, uv); }
    public static void Silhouette(Rect area, string species, bool adult, Color color) { if (Cell(area, species, adult, out var target, out var texture, out var uv)) MockupCanvas.DrawFlat(target, texture, uv, color); }
    static bool Cell(Rect area, string species, bool adult, out Rect target, out Texture2D texture, out Rect uv) {
        var sprite = LoadRuntime()?.Resolve(species, adult, "idle", "front")?.Sprites?[0];
        target = default; texture = null; uv = default;
        if (sprite == null) return false;
        var source = sprite.rect; texture = sprite.texture;
        // Aspect fit: area 100x50 with a 40x40 cell gives scale 1.25, a 50x50 rect, centred.
        var scale = Math.Min(area.width / source.width, area.height / source.height);
        target = new Rect(area.center.x - source.width * scale / 2, area.center.y - source.height * scale / 2, source.width * scale, source.height * scale);
        uv = new Rect(source.x / texture.width, source.y / texture.height, source.width / texture.width, source.height / texture.height);
        return true;
    }
}
public struct HousePaintLayer {
    public string Texture;
    public float Alpha;
    public HousePaintLayer(string texture, float alpha) { Texture = texture; Alpha = alpha; }
}
public static class HousePaintPresentation {
    /// <summary>
    /// Needs at least four slots, in the order roof, door, weathered, new colour. A known job
    /// colour fades in over opaque old layers. An unknown one fades the painted part out instead,
    /// so at progress 0.25 its alpha is 0.75.
    /// </summary>
    public static void Layers(PaintedHouseLayers paint, HouseState house, bool open, HousePaintLayer[] layers) {
        var finals = open ? paint.DoorOpen : paint.Door;
        paint.Roof.TryGetValue(house.Roof, out var roof);
        finals.TryGetValue(house.Door, out var door);
        var job = house.Job;
        var progress = (float)(job?.Progress ?? 0);
        string colour = null;
        // Any part other than "roof" looks in the door set matching the open state.
        if (job != null) (job.Part == "roof" ? paint.Roof : finals).TryGetValue(job.Colour, out colour);
        layers[0] = new HousePaintLayer(roof, job?.Part == "roof" && colour == null ? 1 - progress : 1);
        layers[1] = new HousePaintLayer(door, job?.Part == "door" && colour == null ? 1 - progress : 1);
        // Wear 0.5 gives 0.3, fading with progress only during a roof job.
        layers[2] = new HousePaintLayer(paint.Weathered, (float)house.Wear * .6f * (job?.Part == "roof" ? 1 - progress : 1));
        layers[3] = new HousePaintLayer(colour, progress);
    }
}
}
