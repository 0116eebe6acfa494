using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game;

/// <summary>Emote bubble floating above a cat's billboard; pops in, holds and fades out.</summary>
public sealed class CatEmoteBubble : MonoBehaviour
{
    SpriteRenderer face;
    Sprite grumpy;
    float height;
    float seconds;
    bool permanent;
    public EmoteId? Id { get; private set; }
    public SpriteRenderer Renderer => face;
    public bool Visible => face.enabled;

    public static CatEmoteBubble Create(Transform billboard, float catHeight, Sprite grumpy = null)
    {
        GameObject gameObject = new GameObject("Emote bubble");
        gameObject.transform.SetParent(billboard, false);
        CatEmoteBubble bubble = gameObject.AddComponent<CatEmoteBubble>();
        bubble.height = catHeight; bubble.grumpy = grumpy;
        bubble.face = gameObject.AddComponent<SpriteRenderer>(); bubble.face.sortingOrder = 60; bubble.face.enabled = false;
        return bubble;
    }

    public void Show(EmoteId? id, bool always = false)
    {
        seconds = 0; permanent = always; Id = id;
        // The grumpy sprite is only a fallback for Annoyed when the library has no emote for it.
        face.sprite = id is { } emote ? PaintedPropLibrary.LoadEmote(emote) ?? (emote == EmoteId.Annoyed ? grumpy : null) : null;
        // Applies the fresh timeline at once instead of waiting for the next frame.
        Tick(0, false);
    }

    public void Tick(float dt, bool hidden)
    {
        // Pop, linger, fade out; negative dt cannot run the timeline backwards.
        seconds += Mathf.Max(0, dt);
        // A permanent bubble stays fully opaque at rest scale and never expires.
        float alpha = permanent ? 1 : CatEmotes.Alpha(seconds);
        face.enabled = !hidden && face.sprite != null && alpha > 0;
        if (!face.enabled) return;
        // The sprite is normalised to 0.7 × the cat's height, whatever its pixel size.
        float scale = height * 0.7f / face.sprite.bounds.size.y * (permanent ? 1 : CatEmotes.Scale(seconds));
        transform.localScale = Vector3.one * scale;
        // The bob uses unscaled time, so it keeps moving while time scale is zero.
        transform.localPosition = new Vector3(height * 0.22f, height * (1.04f + 0.025f * Mathf.Sin(Time.unscaledTime * 4f)), -0.04f);
        face.color = new Color(1, 1, 1, alpha);
    }
}

public static class CatEmotes
{
    public const float PopSeconds = 0.25f, HoldSeconds = 3.5f, FadeSeconds = 0.4f;

    /// <summary>The emote for a cat's reaction; a sleeping cat shows no tired emote.</summary>
    public static EmoteId? For(string reaction, Activity activity)
    {
        EmoteId? emote = reaction switch
        {
            "talk" => EmoteId.Talk, "make-up" => EmoteId.Heart, "dream-of-leaving" or "sulk-away" => EmoteId.Sulk, "hurt" => EmoteId.Hurt, "care" => EmoteId.Care, "cared-for" => EmoteId.Heart,
            "grumble" or "grumble-mixed" or "kick-post" => EmoteId.Annoyed, "yawn" or "nap-on-job" => EmoteId.Tired, "look-for-food" or "snack" => EmoteId.Hungry,
            "play" or "play-in-rain" or "play-in-snow" or "chase-butterfly" or "little-dance" => EmoteId.Music, "laugh" or "shake-off" => EmoteId.Laugh,
            "seek-shelter" => EmoteId.Nervous, "warm-by-fire" => EmoteId.Heart, "socialise" or "greet-cat" or "stretch-purr" or "wave" => EmoteId.Heart, "inspect-something" or "?" => EmoteId.Confused,
            "check-crops" => EmoteId.Idea, "sulk" or "sad-goodbye" or "feel" => EmoteId.Sulk, "trip" or "overtime" => EmoteId.Nervous, _ => null,
        };
        // A sleeping cat never shows Tired.
        return activity == Activity.Sleep && emote == EmoteId.Tired ? null : emote;
    }

    /// <summary>The most pressing need as an emote: hurt first, then hunger, tiredness, wetness, mood, company and fun.</summary>
    public static EmoteId? ForNeeds(double hunger, double energyFraction, double mood, double social, double fun,
        double wet = 0, double wetThreshold = 0.6, double hurt = 0)
    {
        // The first match wins, so order is priority. Hunger below 15 gives Sulk, not Hungry.
        if (hurt > 0) return EmoteId.Hurt;
        if (hunger < 15) return EmoteId.Sulk;
        if (hunger < 45) return EmoteId.Hungry;
        if (energyFraction < 0.25) return EmoteId.Tired;
        if (wet > wetThreshold) return EmoteId.Sulk;
        if (mood < 35) return EmoteId.Sulk;
        if (social < 30) return EmoteId.Heart;
        return fun < 30 ? EmoteId.Music : null;
    }

    /// <summary>A stable 24-36 s interval per cat so each cat keeps its own cadence.</summary>
    public static float NeedInterval(int id) => 24 + id * 7 % 13;

    /// <summary>Pop-in scale: grows to 1.15 and settles back to 1 over PopSeconds.</summary>
    public static float Scale(float seconds)
    {
        float a = Math.Max(0, Math.Min(1, seconds / PopSeconds));
        // The scale rises linearly to 1.15 at 65% of PopSeconds, then eases to 1. Example: 0.1 s
        // gives a = 0.4 and a scale of about 0.708.
        return a < 0.65f ? 1.15f * a / 0.65f : 1.15f - 0.15f * (a - 0.65f) / (1 - 0.65f);
    }

    /// <summary>
    /// Alpha stays 1 until 3.75 s, then falls linearly to 0 at 4.15 s. Example: 3.95 s gives 0.5.
    /// </summary>
    public static float Alpha(float seconds) => Math.Max(0, Math.Min(1, 1 - (seconds - PopSeconds - HoldSeconds) / FadeSeconds));
}
