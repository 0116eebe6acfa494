using System;
using System.Runtime.Serialization.Json;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game;

public enum FarmViewMode { Game, Desktop }

public enum FarmAudioBus { Music, Ambient, Farm, Interface }

public enum InteriorPhase { Outside, Entering, Inside, Exiting }

public enum PauseRowKind { Slider, Toggle, Option, Action }

public enum EmoteId { Heart, Laugh, Music, Sulk, Annoyed, Nervous, Idea, Confused, Hungry, Tired, Hurt, Care, Talk }

public interface IPickAlpha
{
    float Sample(float u, float v);
}

/// <summary>
/// A fixed pool of camera-facing sprite quads; callers address cards by index below count.
/// </summary>
internal sealed class WildlifeCards : IDisposable
{
    private static readonly int Map = Shader.PropertyToID("_BaseMap"), Tint = Shader.PropertyToID("_BaseColor");
    private readonly GameObject root;
    private readonly Transform[] cards;
    private readonly Renderer[] renderers;
    private readonly Material material;
    private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

    public WildlifeCards(Transform parent, string name, int count)
    {
        root = new GameObject(name);
        root.transform.SetParent(parent, false);
        var source = Resources.Load<Material>("Materials/CatGround");
        material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        CatViewAssets.ConfigureGroundMaterial(material);
        material.renderQueue = 3006;
        cards = new Transform[count]; renderers = new Renderer[count];
        for (var i = 0; i < count; i++)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad); go.name = name; go.transform.SetParent(root.transform, false);
            var collider = go.GetComponent<Collider>(); collider.enabled = false; GreyboxMaterials.Release(collider);
            cards[i] = go.transform; renderers[i] = go.GetComponent<Renderer>();
            renderers[i].sharedMaterial = material; renderers[i].shadowCastingMode = ShadowCastingMode.Off; renderers[i].receiveShadows = false;
            go.SetActive(false);
        }
    }
    public void SetVisible(bool visible) => root.SetActive(visible);
    public void Hide(int i) => cards[i].gameObject.SetActive(false);
    public void Draw(int i, Camera camera, string id, Vector3 feet, float height, double age, float fps, bool mirror, float alpha = 1f)
    {
        var catalogue = CritterLibrary.Current;
        var sprite = catalogue?.Get(id);
        // A missing catalogue or unknown id hides the card rather than throwing.
        if (sprite == null) { Hide(i); return; }
        var frame = PaintedCatPlayback.FrameIndex(age, fps, sprite.Textures.Length, true);
        DrawTexture(i, camera, sprite.Textures[frame], feet, height, mirror, alpha, sprite.PivotX, sprite.PivotY);
    }
    /// <summary>Draws one strip frame chosen by index.</summary>
    public void DrawFrame(int i, Camera camera, string id, int frame, Vector3 feet, float height, bool mirror, float alpha = 1f)
    {
        var catalogue = CritterLibrary.Current;
        var sprite = catalogue?.Get(id);
        if (sprite == null) { Hide(i); return; }
        // An out-of-range frame index shows the first or last frame.
        DrawTexture(i, camera, sprite.Textures[Mathf.Clamp(frame, 0, sprite.Textures.Length - 1)], feet, height, mirror, alpha, sprite.PivotX, sprite.PivotY);
    }
    public void DrawTexture(int i, Camera camera, Texture2D texture, Vector3 feet, float height, bool mirror, float alpha, float pivotX = .5f, float pivotY = 0f)
    {
        if (texture == null || alpha <= 0f) { Hide(i); return; }
        var screen = camera.WorldToViewportPoint(root.transform.TransformPoint(feet));
        // Hidden behind the camera or more than 10% outside the viewport.
        if (screen.z <= 0 || screen.x < -.1f || screen.x > 1.1f || screen.y < -.1f || screen.y > 1.1f) { Hide(i); return; }
        // Width keeps the texture aspect: a 64×32 texture at height 1 is 2 wide.
        var width = height * texture.width / texture.height; var side = mirror ? -1 : 1;
        cards[i].gameObject.SetActive(true);
        cards[i].rotation = camera.transform.rotation;
        // Shifts the quad centre so the pivot lands on feet; the default pivot puts the bottom
        // centre there, and side keeps that true when mirrored.
        cards[i].localPosition = feet + camera.transform.rotation * new Vector3((.5f - pivotX) * width * side, (.5f - pivotY) * height, 0f);
        // A negative x scale mirrors the sprite.
        cards[i].localScale = new Vector3(side * width, height, 1f);
        properties.SetTexture(Map, texture); properties.SetColor(Tint, new Color(1f, 1f, 1f, alpha));
        renderers[i].SetPropertyBlock(properties);
    }
    public void Dispose() { GreyboxMaterials.Release(root); GreyboxMaterials.Release(material); }
}

/// <summary>
/// Per-tick counterpart of GroundRainLook. Snow builds only in winter snowfall and melts only in
/// clear weather; other weather holds it.
/// </summary>
public sealed class WeatherSurfaceLook
{
    public double Wetness { get; private set; }
    public double Snow { get; private set; }
    public void Tick(FarmWeather weather, Season season, double farmMinutes, WeatherRules rules)
    {
        Wetness = GroundRainLook.Step(Wetness, weather, farmMinutes);
        if (weather.Kind == WeatherKind.Snow && season == Season.Winter) Snow = Math.Min(1d, Snow + Math.Max(0d, farmMinutes) * weather.Intensity / rules.SnowBuildMinutes);
        else if (weather.Kind == WeatherKind.Clear) Snow = Math.Max(0d, Snow - Math.Max(0d, farmMinutes) / rules.SnowMeltMinutes);
    }
}
