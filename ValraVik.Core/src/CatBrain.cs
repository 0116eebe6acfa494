using System;
using System.Collections.Generic;

namespace ValraVik.Core;

using Newtonsoft.Json;

public sealed class CatMoraleMood
{
    public string Category, Id;
    public double Value, ExpiresAt;
}

public sealed class CatBrainState
{
    public double Hunger = 100.0, Fun = 100.0, Social = 100.0;
    public double Mood = 100.0;
    public double Strain;
    public double NextDecision, NextJobReview, Stress;
    public double FishingXp, JoyUntil;
    public double Wellbeing = 100.0;
    public List<CatMoraleMood> Moods = new List<CatMoraleMood>();
    public long LastJoyHour = -1;
    public CatBodyClock? BodyClock;
    public CatDrive? Drive;
    public double MismatchedHours;
    public CatTrait[] Traits;
    public CatJob Job;
    public SortedDictionary<CatJob, double> Xp = new SortedDictionary<CatJob, double>();
    /// <summary>
    /// Ordinal comparison keeps key order independent of culture.
    /// </summary>
    public SortedDictionary<string, double> Cooldowns = new SortedDictionary<string, double>(StringComparer.Ordinal);
    public uint RandomState;
    public string LastNeuron, MoodAction;
    public long CompletedTasks;
    /// <summary>
    /// Not saved. It is null after loading.
    /// </summary>
    [JsonIgnore] public BrainScratch Scratch;

    public bool Has(CatTrait trait) => Traits != null && Array.IndexOf(Traits, trait) >= 0;

    /// <summary>
    /// Xorshift32. Dividing by 2^32 keeps the result in [0, 1). A zero state would stay zero
    /// forever.
    /// </summary>
    public double Random()
    {
        uint x = RandomState;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        RandomState = x;
        return x / 4294967296.0;
    }

    public static CatBrainState Create(int appearanceSeed, int id)
    {
        // unchecked lets the mixing wrap on overflow instead of throwing.
        uint seed = unchecked((uint)(appearanceSeed * 747796405 + id * -1403630843 + 277803737));
        seed ^= seed >> 16; seed *= 2246822519U; seed ^= seed >> 13;
        var b = new CatBrainState { RandomState = seed == 0 ? 1u : seed };
        // Cat 0 always gets value 1 for both BodyClock and Drive.
        b.BodyClock = (CatBodyClock)(id == 0 ? 1 : (int)(b.Random() * 3d));
        b.Drive = (CatDrive)(id == 0 ? 1 : (int)(b.Random() * 3d));
        // Two distinct traits drawn from the six interest traits.
        int first = 2 + (int)(b.Random() * 6d);
        // Drawing from five values and skipping past first gives a distinct trait in 2 to 7. With
        // first 4, a draw of 4 becomes 5.
        int second = 2 + (int)(b.Random() * 5d); if (second >= first) second++;
        b.Traits = new[] { (CatTrait)first, (CatTrait)second };
        // The stream restarts from the seed, so later draws repeat the ones used above.
        b.RandomState = seed == 0 ? 1u : seed;
        return b;
    }
}
