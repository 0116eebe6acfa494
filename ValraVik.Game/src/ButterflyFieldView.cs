using System;
using ValraVik.Core;
using UnityEngine;
using Renderer = UnityEngine.Renderer;

namespace ValraVik.Game;

/// <summary>Butterflies flying between target cells as camera-facing cards at cat height.</summary>
public sealed class ButterflyFieldView : IDisposable
{
    /// <summary>
    /// Fps drives the wing-frame cycle, HeightFactor sizes a card against catHeight, and
    /// FlightSeconds is the time one leg between two cells takes.
    /// </summary>
    const float Fps = 8, HeightFactor = 0.30f, FlightSeconds = 3, WaveAmplitude = 0.18f;
    public const float Margin = 0.18f;
    static Material sharedMaterial;

    static Material SharedMaterial()
    {
        // One material is shared by every card of every field; ResetRuntime clears it so each play
        // session builds a fresh one.
        if (sharedMaterial != null) return sharedMaterial;
        Material template = Resources.Load<Material>("Materials/CatGround");
        sharedMaterial = template != null ? new Material(template) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
        CatViewAssets.ConfigureGroundMaterial(sharedMaterial);
        // Queue 3006 is in Unity's transparent range, so the cards draw after opaque geometry.
        sharedMaterial.renderQueue = 3006;
        return sharedMaterial;
    }

    readonly GameObject root;
    readonly Transform[] cards;
    readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
    readonly Renderer[] renderers;
    readonly int[] previousTarget;
    readonly int[] currentTarget;
    readonly float[] legTimer;
    readonly float catHeight;

    public ButterflyFieldView(Transform parent, int capacity, float catHeight)
    {
        this.catHeight = catHeight;
        root = new GameObject("Butterflies");
        root.transform.SetParent(parent, false);
        cards = new Transform[capacity];
        renderers = new Renderer[capacity];
        previousTarget = new int[capacity]; currentTarget = new int[capacity]; legTimer = new float[capacity];
        for (int i = 0; i < capacity; i++)
        {
            // -1 marks a slot that has not seen a target yet.
            previousTarget[i] = -1; currentTarget[i] = -1;
            GameObject card = GameObject.CreatePrimitive(PrimitiveType.Quad);
            card.name = "Butterfly";
            card.transform.SetParent(root.transform, false);
            Collider collider = card.GetComponent<Collider>();
            collider.enabled = false; 
            GreyboxMaterials.Release(collider);
            cards[i] = card.transform; renderers[i] = card.GetComponent<Renderer>();
            renderers[i].sharedMaterial = SharedMaterial();
            renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderers[i].receiveShadows = false;
        }
        // Cards stay hidden until SetVisible(true).
        root.SetActive(false);
    }

    public void SetVisible(bool visible) => root.SetActive(visible);

    public static Vector3 PathPosition(Vector3 from, Vector3 to, float fraction, float waveAmplitude, float phase)
    {
        fraction = Mathf.Clamp01(fraction); Vector3 point = Vector3.Lerp(from, to, fraction);
        Vector3 direction = to - from; Vector3 side = new Vector3(-direction.z, 0, direction.x);
        // A zero-length leg leaves side at zero, so there is no sideways wave and no zero vector
        // is normalised.
        if (side.sqrMagnitude > 0.000001f) side.Normalize();
        // The envelope is zero at both ends, so the wave starts and ends on the cells. The 4π
        // factor gives two side-to-side cycles per leg. Example: fraction 0.125, phase 0,
        // amplitude 0.18 gives an offset of 1 × 0.383 × 0.18 ≈ 0.069.
        float envelope = Mathf.Sin(fraction * Mathf.PI);
        return point + side * (Mathf.Sin(fraction * Mathf.PI * 4 + phase) * envelope * waveAmplitude);
    }

    /// <summary>
    /// A negative cell maps to (0, 0). Example: with width 10, cell 23 becomes (3, 2).
    /// </summary>
    static Vec2 CellVec(FarmRules rules, int cell) => cell < 0 ? new Vec2(0, 0) : new Vec2(cell % rules.Grid.Width, cell / rules.Grid.Width);

    public void Draw(Camera camera, FarmState state, FarmRules rules, float dt, float timer)
    {
        CritterLibrary library = CritterLibrary.Current;
        int active = state.Butterflies.Count;
        for (int slot = 0; slot < cards.Length; slot++)
        {
            // Butterflies beyond the card capacity are never drawn.
            if (slot >= active) { cards[slot].gameObject.SetActive(false); continue; }
            ButterflyState butterfly = state.Butterflies[slot];
            // The colour depends only on AppearanceSeed and slot, so a slot keeps its colour
            // across frames.
            CritterSprite sprite = library?.Get(ForestStartLayout.CellSeed(state.AppearanceSeed, slot * 457 + 11) % 2u == 0 ? "butterfly_orange" : "butterfly_blue");
            if (butterfly.Target < 0 || sprite == null) { cards[slot].gameObject.SetActive(false); continue; }
            // A new leg starts at the old target. On the first target both ends are the same cell,
            // so the butterfly hovers there.
            if (currentTarget[slot] != butterfly.Target) { previousTarget[slot] = currentTarget[slot] < 0 ? butterfly.Target : currentTarget[slot]; currentTarget[slot] = butterfly.Target; legTimer[slot] = 0; }
            legTimer[slot] += dt;
            Vector3 start = GridPresentation.AtHeight(rules.Grid.ToWorld(CellVec(rules, previousTarget[slot])), 0), destination = GridPresentation.AtHeight(rules.Grid.ToWorld(CellVec(rules, currentTarget[slot])), 0);
            float fraction = Mathf.Clamp01(legTimer[slot] / FlightSeconds);
            Vector3 point = PathPosition(start, destination, fraction, WaveAmplitude, slot * 1.7f);
            point.y = catHeight;
            cards[slot].gameObject.SetActive(true);
            cards[slot].localPosition = point; cards[slot].rotation = camera.transform.rotation;
            // The scale keeps the sprite's aspect ratio. Example: catHeight 1 and a 64×48 sprite
            // give height 0.3 and width 0.4.
            bool facingRight = destination.x - start.x < 0; float height = catHeight * HeightFactor; float width = height * sprite.Width / sprite.Height;
            cards[slot].localScale = new Vector3(facingRight ? -width : width, height, 1);
            // The per-slot time offset keeps wings from flapping in step.
            properties.SetTexture("_BaseMap", sprite.Textures[PaintedCatPlayback.FrameIndex(timer + slot * 0.37, Fps, sprite.Textures.Length, true)]);
            properties.SetColor("_BaseColor", Color.white); renderers[slot].SetPropertyBlock(properties);
        }
    }

    public void Dispose() => GreyboxMaterials.Release(root);
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetRuntime()
    { GreyboxMaterials.Release(sharedMaterial); sharedMaterial = null; }
}
