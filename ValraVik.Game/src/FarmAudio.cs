using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValraVik.Core;
using Random = System.Random;

namespace ValraVik.Game
{
    /// <summary>
    /// One manifest event. Volume applies when no per-file volume exists for a clip index.
    /// </summary>
    public sealed class FarmAudioEntry
    {
        public string[] Files = Array.Empty<string>();
        public float Volume;
        public float[] Volumes;
        internal AudioClip[] Clips;
        /// <summary>
        /// A missing array or an out-of-range index falls back to Volume.
        /// </summary>
        public float VolumeFor(int index) => Volumes == null || index < 0 || index >= Volumes.Length ? Volume : Volumes[index];
    }

    public sealed class FarmAudioManifest
    {
        public readonly Dictionary<string, FarmAudioEntry> Events = new Dictionary<string, FarmAudioEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Keys starting with "_" are skipped, and a null value gives an entry with no files.
        /// "files" wins over "file". A volume array sets Volume to its average: [0.4, 0.8] gives
        /// 0.6. An empty array or a missing volume gives 1.
        /// </summary>
        public static FarmAudioManifest Parse(string json)
        {
            var manifest = new FarmAudioManifest();
            foreach (JProperty property in JObject.Parse(json).Properties())
            {
                if (property.Name.StartsWith("_", StringComparison.Ordinal)) continue;
                JToken item = property.Value;
                if (item.Type == JTokenType.Null)
                {
                    manifest.Events.Add(property.Name, new FarmAudioEntry());
                    continue;
                }
                var files = item["files"] as JArray;
                string file = (string)item["file"];
                var entry = new FarmAudioEntry();
                if (item["volume"] is JArray volumes)
                {
                    entry.Volumes = volumes.ToObject<float[]>();
                    entry.Volume = entry.Volumes.Length == 0 ? 1 : entry.Volumes.Average();
                }
                else entry.Volume = (float?)item["volume"] ?? 1f;
                if (files != null) entry.Files = files.ToObject<string[]>();
                else if (!string.IsNullOrEmpty(file)) entry.Files = new[] { file };
                manifest.Events.Add(property.Name, entry);
            }
            return manifest;
        }
    }

    public static class FarmAudioPolicy
    {
        static readonly string[] SilentFlags =
        {
            "-farmDemo", "-perfRun", "-captureDir", "-showcaseFarm", "-animationParade", "-autoTour",
            "-seasonShowcase", "-captureStart", "-colonyDemo", "-brawlDemo", "-fenceDemo",
            "-animalsDemo", "-migrationDemo"
        };

        public static bool Silent(string[] args)
        {
            // A flag matches exactly or as "flag=value", ignoring case.
            foreach (string arg in args)
                foreach (string flag in SilentFlags)
                    if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase) ||
                        arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Example: ambient 0.9, muted night, desktop view, paused gives 0.9 / 3 = 0.3, then x0.5 =
        /// 0.15, then x0.3 = 0.045, times relative.
        /// </summary>
        public static float Volume(FarmAudioBus bus, float relative, float music, float effects, float ambient,
            bool night, bool muteNight, bool desktop, bool desktopMusic, bool paused, bool silent)
        {
            if (silent) return 0;
            // The Farm and Interface buses both use the effects level.
            float level = bus == FarmAudioBus.Music ? music : bus == FarmAudioBus.Ambient ? ambient : effects;
            if (bus == FarmAudioBus.Music && ((night && muteNight) || (desktop && !desktopMusic))) return 0;
            if (bus == FarmAudioBus.Ambient && night && muteNight) level /= 3f;
            if (desktop && (bus == FarmAudioBus.Ambient || bus == FarmAudioBus.Farm)) level *= .5f;
            if (paused && bus != FarmAudioBus.Interface) level *= .3f;
            return relative * level;
        }

        public static string WorkSound(Activity activity)
        {
            switch (activity)
            {
                case Activity.Plow:
                case Activity.Water:
                case Activity.Plant:
                    return "sfx.dig";
                case Activity.Fell:
                    return "sfx.chop";
                case Activity.Quarry:
                    return "sfx.pickaxe";
                case Activity.Hammer:
                    return "sfx.hammer";
                default:
                    return null;
            }
        }

        public static bool Important(string kind) => kind == "objective" || kind == "helper" ||
            kind == "first-honey" || kind == "compost-ready" || kind == "zone-done";
    }

    /// <summary>
    /// A fixed pool of slots, each busy until its sound ends, plus a cooldown per id. Ids not given
    /// to the constructor never get a slot. A failed Acquire returns -1 and starts no cooldown.
    /// </summary>
    public sealed class FarmAudioVoices
    {
        readonly double[] until;
        readonly Dictionary<string, double> next = new Dictionary<string, double>(StringComparer.Ordinal);
        public FarmAudioVoices(IEnumerable<string> ids, int capacity = 6)
        {
            until = new double[capacity];
            foreach (string id in ids) next[id] = double.NegativeInfinity;
        }
        public int Acquire(string id, double now, double duration, double cooldown = .25)
        {
            if (id == null || !next.TryGetValue(id, out double ready) || now < ready) return -1;
            for (int i = 0; i < until.Length; i++) if (until[i] <= now)
            {
                until[i] = now + duration;
                next[id] = now + cooldown;
                return i;
            }
            return -1;
        }
    }

    /// <summary>
    /// Deals day and night tracks from shuffled bags, so each track plays once before any repeats.
    /// Both bags are reshuffled on each new day.
    /// </summary>
    public sealed class FarmMusicScheduler
    {
        readonly Random random;
        readonly int[][] bags;
        readonly int[] cursor = new int[2];
        bool initialized, lastNight, wasPlaying, wasEnabled;
        long lastDay;
        double readyAt;

        public string Playlist(bool night) => night ? "music.night" : "music.day";
        public FarmMusicScheduler(int dayCount, int nightCount, int seed)
        {
            random = new Random(seed);
            bags = new[] { new int[dayCount], new int[nightCount] };
            Shuffle(0); Shuffle(1);
        }
        void Shuffle(int bag)
        {
            int[] values = bags[bag];
            for (int i = 0; i < values.Length; i++) values[i] = i;
            // Fisher-Yates shuffle over the indices 0..n-1.
            for (int i = values.Length - 1; i > 0; i--)
            {
                int other = random.Next(i + 1), swap = values[i];
                values[i] = values[other]; values[other] = swap;
            }
            cursor[bag] = 0;
        }
        public int Pick(bool night)
        {
            int bag = night ? 1 : 0;
            if (bags[bag].Length == 0) return -1;
            // An emptied bag is reshuffled, so the track that ended one pass can open the next.
            if (cursor[bag] == bags[bag].Length) Shuffle(bag);
            return bags[bag][cursor[bag]++];
        }
        /// <summary>
        /// Returns true when a new track should start. transition is computed before the last*
        /// fields are overwritten. The first call, a day/night change or re-enabling starts at
        /// once. After a track ends, the next start waits 20 to 60 seconds.
        /// </summary>
        public bool Poll(double now, long day, bool night, bool playing, bool enabled)
        {
            bool transition = !initialized || night != lastNight || (enabled && !wasEnabled);
            // A new day only reshuffles the bags. It is not a transition by itself.
            if (!initialized || day != lastDay) { Shuffle(0); Shuffle(1); lastDay = day; }
            initialized = true; lastNight = night; wasEnabled = enabled;
            if (!enabled) { wasPlaying = false; return false; }
            if (transition) { wasPlaying = false; readyAt = now; return true; }
            if (playing) { wasPlaying = true; return false; }
            if (wasPlaying) { Wait(now); wasPlaying = false; }
            return now >= readyAt;
        }
        public void Wait(double now) => readyAt = now + 20 + random.NextDouble() * 40;
    }

    /// <summary>
    /// Fires once each time the time passes impact + k x duration. Example: duration 1, impact 0.3,
    /// from 0.2 to 0.35 gives floor(-0.1) = -1 and floor(0.05) = 0, so it hits. The first sample
    /// for a new action, or time going backwards, only resets.
    /// </summary>
    public struct FarmAudioImpact
    {
        string action;
        double previous;
        public bool Sample(string current, double time, double duration, double impact)
        {
            if (current == null || duration <= 0) { action = null; return false; }
            if (action != current || time < previous) { action = current; previous = time; return false; }
            bool hit = Math.Floor((time - impact) / duration) > Math.Floor((previous - impact) / duration);
            previous = time;
            return hit;
        }
    }

    public sealed class FarmAudio : MonoBehaviour
    {
        sealed class Voice
        {
            public AudioSource Source;
            public FarmAudioEntry Entry;
            public FarmAudioBus Bus;
            public float Fade;
            public int ClipIndex;
            public float Gain = 1f;
        }

        public static FarmAudio Active { get; private set; }
        public static bool Running => Active != null && !Active.silent;
        static FarmAudioManifest manifest;
        static readonly string[] Ambience = { "amb.day", "amb.day_birds", "amb.night", "amb.rain", "amb.wind" };
        /// <summary>
        /// ambience must match the five Ambience ids by index. The two music voices allow a
        /// crossfade.
        /// </summary>
        readonly Voice[] music = new Voice[2], ambience = new Voice[5], farm = new Voice[6], ui = new Voice[4];
        FarmAudioVoices farmVoices, uiVoices;
        FarmMusicScheduler scheduler;
        FarmGame game;
        int currentMusic = -1;
        bool night, silent;

        public static FarmAudio Create(Transform parent, FarmGame game = null)
        {
            var audio = new GameObject("FarmAudio").AddComponent<FarmAudio>();
            audio.transform.SetParent(parent, false);
            audio.Initialize(game);
            return audio;
        }
        void Initialize(FarmGame owner)
        {
            game = owner;
            silent = FarmAudioPolicy.Silent(Environment.GetCommandLineArgs());
            // Active is set even when silent, so static calls reach an instance that ignores them.
            Active = this;
            if (silent) return;
            // The manifest is static and loaded once per run. Clips are shared across entries by
            // path, and failed loads stay null, which the play paths skip.
            if (manifest == null)
            {
                var text = Resources.Load<TextAsset>("Audio/audio");
                manifest = text == null ? new FarmAudioManifest() : FarmAudioManifest.Parse(text.text);
                var loaded = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
                foreach (var entry in manifest.Events.Values)
                {
                    entry.Clips = new AudioClip[entry.Files.Length];
                    for (int i = 0; i < entry.Files.Length; i++)
                    {
                        string id = entry.Files[i];
                        if (!loaded.TryGetValue(id, out AudioClip clip))
                            loaded.Add(id, clip = Resources.Load<AudioClip>(id));
                        entry.Clips[i] = clip;
                    }
                }
            }
            if (FindFirstObjectByType<AudioListener>() == null) gameObject.AddComponent<AudioListener>();
            Make(music, FarmAudioBus.Music); Make(ambience, FarmAudioBus.Ambient); Make(farm, FarmAudioBus.Farm); Make(ui, FarmAudioBus.Interface);
            farmVoices = new FarmAudioVoices(manifest.Events.Keys);
            // Slot indices from Acquire index straight into farm and ui, so pool capacities must
            // equal those array lengths. The default of 6 matches farm.
            uiVoices = new FarmAudioVoices(manifest.Events.Keys, ui.Length);
            scheduler = new FarmMusicScheduler(Count("music.day"), Count("music.night"), Environment.TickCount);
            for (int i = 0; i < Ambience.Length; i++)
            {
                FarmAudioEntry entry = Entry(Ambience[i]);
                Voice loop = ambience[i];
                loop.Entry = entry; loop.ClipIndex = 0;
                if (entry != null && entry.Clips.Length > 0 && entry.Clips[0] != null)
                {
                    // Loops start at volume 0 and are faded in by Tick.
                    loop.Source.clip = entry.Clips[0]; loop.Source.loop = true; loop.Source.Play();
                }
            }
        }
        FarmAudioEntry Entry(string id) => id != null && manifest.Events.TryGetValue(id, out var entry) ? entry : null;
        int Count(string id) => Entry(id)?.Files.Length ?? 0;
        void Make(Voice[] voices, FarmAudioBus bus)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false; source.spatialBlend = 0; source.volume = 0;
                source.dopplerLevel = 0; source.ignoreListenerPause = true;
                voices[i] = new Voice { Source = source, Bus = bus };
            }
        }
        float Mix(Voice voice) => voice.Entry == null ? 0 : voice.Gain * FarmAudioPolicy.Volume(
            voice.Bus, voice.Entry.VolumeFor(voice.ClipIndex), FarmUiSettings.Music, FarmUiSettings.Effects, FarmUiSettings.Ambient, night,
            FarmUiSettings.MuteNight, game != null && game.View == FarmViewMode.Desktop, FarmUiSettings.DesktopMusic,
            game != null && game.Pause.IsOpen, silent);
        /// <summary>
        /// Tick dereferences game, so without a game only the interface voices are refreshed, here.
        /// </summary>
        void Update() { if (game == null && !silent) UpdateVoices(ui); }
        public void Tick(float dt, FarmClock clock, Season season, FarmWeather weather, double wind)
        {
            if (silent) return;
            night = clock.IsNight;
            // Mirrors the music rule in FarmAudioPolicy.Volume.
            bool wanted = (!night || !FarmUiSettings.MuteNight) && (game.View != FarmViewMode.Desktop || FarmUiSettings.DesktopMusic);
            bool playingMusic = currentMusic >= 0 && music[currentMusic].Source.isPlaying;
            if (scheduler.Poll(Time.unscaledTimeAsDouble, clock.DayIndex, night, playingMusic, wanted)) StartMusic(night);
            for (int i = 0; i < music.Length; i++)
            {
                var voice = music[i];
                // When unwanted, music stops at once instead of fading.
                if (!wanted) { voice.Source.Stop(); voice.Fade = 0; }
                else voice.Fade = Mathf.MoveTowards(voice.Fade, i == currentMusic ? 1f : 0f, dt / 4f);
                voice.Source.volume = Mix(voice) * voice.Fade;
                if (i != currentMusic && voice.Fade == 0) voice.Source.Stop();
            }
            bool birdsong = !night && clock.HourOfDay < 12 && (season == Season.Spring || season == Season.Summer);
            for (int i = 0; i < ambience.Length; i++)
            {
                // Targets by Ambience index: day, birds, night, then rain and wind used directly
                // as levels.
                float targetFade = i == 0 ? (night ? 0f : 1f) : i == 1 ? (birdsong ? 1f : 0f)
                    : i == 2 ? (night ? 1f : 0f) : i == 3 ? (float)weather.Rain : (float)wind;
                Voice voice = ambience[i]; voice.Fade = Mathf.MoveTowards(voice.Fade, targetFade, dt / 4f);
                voice.Source.volume = Mix(voice) * voice.Fade;
            }
            UpdateVoices(farm); UpdateVoices(ui);
        }
        void StartMusic(bool atNight)
        {
            FarmAudioEntry entry = Entry(scheduler.Playlist(atNight));
            int clip = scheduler.Pick(atNight);
            // On failure, waits before retrying rather than trying again every frame.
            if (entry == null || clip < 0 || entry.Clips[clip] == null) { scheduler.Wait(Time.unscaledTimeAsDouble); return; }
            // Alternates between the two music voices, so the old track fades out while the new
            // one fades in.
            currentMusic = currentMusic == 0 ? 1 : 0;
            Voice voice = music[currentMusic];
            voice.Source.Stop();
            voice.Entry = entry; voice.Fade = 0; voice.ClipIndex = clip; voice.Source.clip = entry.Clips[clip]; voice.Source.loop = false; voice.Source.volume = 0; voice.Source.Play();
        }
        void UpdateVoices(Voice[] voices)
        {
            // Idle voices keep their old volume until Play sets a new one.
            for (int i = 0; i < voices.Length; i++) if (voices[i].Source.isPlaying)
                voices[i].Source.volume = Mix(voices[i]);
        }
        void Play(string id, bool isFarm, float gain = 1f)
        {
            if (silent || gain <= 0) return;
            FarmAudioEntry entry = Entry(id);
            if (entry == null || entry.Clips.Length == 0) return;
            int index = UnityEngine.Random.Range(0, entry.Clips.Length);
            AudioClip clip = entry.Clips[index];
            if (clip == null) return;
            float pitch = isFarm ? UnityEngine.Random.Range(.94f, 1.06f) : 1f;
            // Duration is divided by pitch because a raised pitch plays faster: 1.0 s at 1.05
            // lasts about 0.95 s. Cooldowns are 0.25 s for farm sounds, 3 s for notifications and
            // 0.06 s for other UI sounds.
            int choice = (isFarm ? farmVoices : uiVoices).Acquire(id, Time.unscaledTimeAsDouble, clip.length / pitch,
                isFarm ? .25 : id == "ui.notification" ? 3 : .06);
            if (choice < 0) return;
            var voices = isFarm ? farm : ui;
            voices[choice].Entry = entry;
            voices[choice].Gain = gain;
            voices[choice].ClipIndex = index;
            voices[choice].Source.clip = clip;
            voices[choice].Source.pitch = pitch;
            voices[choice].Source.volume = Mix(voices[choice]);
            voices[choice].Source.Play();
        }
        public static void Interface(string id) { if (Active != null) Active.Play(id, false); }
        public static void Panel(bool open) { Interface(open ? "ui.panel_open" : "ui.panel_close"); }
        public static void Confirm() { Interface("ui.confirm"); }
        public static void SwitchTab() { Interface("ui.tab_switch"); }
        public static bool Button(bool pressed) { if (pressed) Interface("ui.click"); return pressed; }
        public void CatSound(string id, int cat)
        {
            // Only cats the farm view can return for audio, and only while rendering runs.
            if (silent || game == null || game.RenderSuspended || !game.FarmView.TryAudioCat(cat, out CatView view)) return;
            float gain = ScreenGain(view);
            if (gain > 0) Play(id, true, gain);
        }
        float ScreenGain(CatView cat)
        {
            if (!cat.gameObject.activeInHierarchy || cat.InsideHome) return 0;
            Camera camera = game.CameraRig.Camera;
            Vector3 p = camera.WorldToViewportPoint(cat.Position);
            // Cats behind the camera or outside the viewport are silent.
            if (p.z <= 0 || p.x < 0 || p.x > 1 || p.y < 0 || p.y > 1) return 0;
            float x = (p.x - .5f) * 2f, y = (p.y - .5f) * 2f;
            // 1 at the screen centre, 1/3 at an edge midpoint, 1/5 at a corner.
            return 1f / (1f + 2f * (x * x + y * y));
        }
        public void ObserveCat(HelperState helper, CatView cat)
        {
            // A zero on-screen gain reaches Play, which returns without playing.
            if (silent || game == null || game.Pause.IsOpen || !cat.WorkImpact) return;
            string sound = FarmAudioPolicy.WorkSound(helper.Activity);
            if (sound != null) Play(sound, true, ScreenGain(cat));
        }
        public void Event(FarmEvent note)
        {
            if (silent) return;
            if (note.Kind == "stored") CatSound("sfx.crate", note.HelperId);
            else if (note.Kind == "harvest") CatSound("sfx.harvest", note.HelperId);
            else if (note.Kind == "sold") { Play("sfx.coins", true); Interface("ui.confirm"); }
            if (FarmAudioPolicy.Important(note.Kind)) Interface("ui.notification");
        }
        void OnDestroy() { if (Active == this) Active = null; }
    }
}
