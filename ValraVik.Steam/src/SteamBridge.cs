using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ValraVik.Core;
using ValraVik.Game;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValraVik.Steam
{
    public sealed class SteamBridge : MonoBehaviour
    {
        private readonly HashSet<string> pending = new(StringComparer.Ordinal);
        private readonly HashSet<string> storing = new(StringComparer.Ordinal);
        private Callback<UserStatsStored_t> stored;
        private FarmGame game;
        private FarmState observed;
        private bool initialized, isolated, awaitingStore;
        private float nextSync;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Begin()
        {
            // Only one bridge runs per process, and a second wallpaper instance does not connect
            // to Steam.
            if (!FarmSteamRelease.CanInitialize(FarmRelease.IsRelease, 0u) ||
                WallpaperStartup.SecondInstance || FindAnyObjectByType<SteamBridge>())
                return;
            var host = new GameObject("Steam bridge");
            DontDestroyOnLoad(host);
            host.AddComponent<SteamBridge>();
        }

        private void Awake()
        {
            if (!FarmSteamRelease.CanInitialize(FarmRelease.IsRelease, 0u))
            {
                enabled = false;
                return;
            }
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                isolated = FarmLaunchOptions.Parse(args).Isolated;
                // A true result means Steam relaunches the app itself, so this copy quits.
                if (FarmSteamRelease.ShouldRestart(FarmRelease.IsRelease, 0u,
                        Array.IndexOf(args, "-wallpaper") >= 0) &&
                    SteamAPI.RestartAppIfNecessary(new AppId_t(0)))
                {
                    Application.Quit();
                    enabled = false;
                    return;
                }
                initialized = SteamAPI.Init();
                if (!initialized)
                {
                    enabled = false;
                    return;
                }
                // If Steam reports a different app ID than the one given above, it is shut down
                // again and the bridge stays disabled.
                if (SteamUtils.GetAppID().m_AppId != 0)
                {
                    SteamAPI.Shutdown();
                    initialized = false;
                    enabled = false;
                    return;
                }
                stored = Callback<UserStatsStored_t>.Create(OnStored);
                FarmUiSettings.SteamLanguage = () => SteamApps.GetCurrentGameLanguage();
                FarmAchievements.Earned += OnEarned;
                SceneManager.sceneLoaded += SceneLoaded;
                game = FindAnyObjectByType<FarmGame>();
                // This queues achievements from the save before any game has initialized. Isolated
                // runs never report, and a missing rules asset skips this step.
                if (!isolated && File.Exists(FarmGame.SavePath))
                {
                    TextAsset rules = Resources.Load<TextAsset>("Rules/rules");
                    if (rules) Queue(FarmSaveIO.FromJson(File.ReadAllText(FarmGame.SavePath),
                        FarmRules.FromJson(rules.text)));
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("Steam bridge: " + error.GetType().Name + ": " + error.Message);
            }
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            game = FindAnyObjectByType<FarmGame>();
            // Clearing observed forces the state of the new scene's game to be requeued.
            observed = null;
        }

        private void Queue(FarmState state)
        {
            foreach (string id in state.Achievements.Earned.Keys) pending.Add(id);
        }

        private void OnEarned(FarmState state, string id)
        {
            // Only earnings from the state of the live game count, so events from other FarmState
            // instances are ignored.
            if (!isolated && game && ReferenceEquals(game.Simulation?.State, state))
                pending.Add(id);
        }

        private void Update()
        {
            if (!initialized) return;
            SteamAPI.RunCallbacks();
            // When the simulation swaps in a new state object, all of its earned ids are queued
            // again. Duplicates are harmless because pending is a set.
            if (!isolated && game && game.Initialized &&
                !ReferenceEquals(game.Simulation.State, observed))
            {
                observed = game.Simulation.State;
                Queue(observed);
            }
            // awaitingStore holds back new SetAchievement calls until OnStored answers, so only
            // one StoreStats is ever outstanding; ids earned in the meantime wait in pending.
            if (isolated || awaitingStore || pending.Count == 0 ||
                Time.unscaledTime < nextSync) return;
            // The throttle is set before the checks below, so failed or empty attempts also wait
            // five seconds.
            nextSync = Time.unscaledTime + 5f;
            // Zero means the achievement definitions have not arrived from Steam yet, so nothing
            // is set.
            if (SteamUserStats.GetNumAchievements() == 0) return;
            storing.Clear();
            foreach (string id in pending)
                if (SteamUserStats.SetAchievement(id)) storing.Add(id);
            // If StoreStats returns false, awaitingStore stays false and the next attempt comes
            // after the throttle.
            if (storing.Count > 0) awaitingStore = SteamUserStats.StoreStats();
        }

        private void OnStored(UserStatsStored_t result)
        {
            // Store results for other game IDs are ignored.
            if (result.m_nGameID != 0) return;
            if (result.m_eResult == EResult.k_EResultOK)
                pending.ExceptWith(storing);
            storing.Clear();
            awaitingStore = false;
        }

        private void OnDestroy()
        {
            // The static events are unhooked so that a destroyed bridge is never called. Shutdown
            // runs only after a successful Init.
            FarmAchievements.Earned -= OnEarned;
            SceneManager.sceneLoaded -= SceneLoaded;
            stored?.Dispose();
            if (!initialized) return;
            FarmUiSettings.SteamLanguage = null;
            SteamAPI.Shutdown();
            initialized = false;
        }
    }

    public sealed class SteamTest : MonoBehaviour
    {
        private static bool initialized;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (!FarmRelease.DevelopmentFlags ||
                Array.IndexOf(Environment.GetCommandLineArgs(), "-steamTest") < 0 ||
                FindAnyObjectByType<SteamTest>()) return;
            var host = new GameObject("Steam test");
            DontDestroyOnLoad(host);
            host.AddComponent<SteamTest>();
        }

        private static void Log(string text)
        {
            Debug.Log("[SteamTest] " + text);
        }

        private IEnumerator Start()
        {
            bool running = false;
            try { running = SteamAPI.IsSteamRunning(); }
            catch (DllNotFoundException error)
            {
                Log("steam_api64.dll missing: " + error.Message + " FAIL");
                yield break;
            }
            Log("Steam client running: " + running);
            Log("RestartAppIfNecessary skipped on purpose (a -wallpaper launch must not bounce through Steam)");
            try { initialized = SteamAPI.Init(); }
            catch (Exception error) { Log("SteamAPI.Init threw " + error.GetType().Name + ": " + error.Message); }
            Log("SteamAPI.Init: " + (initialized ? "PASS" : "FAIL (Steam closed, not logged in, or no steam_appid.txt)"));
            if (!initialized) yield break;
            Log("app id " + SteamUtils.GetAppID().m_AppId + ", overlay enabled " +
                SteamUtils.IsOverlayEnabled() + ", language " + SteamApps.GetCurrentGameLanguage() +
                ", logged on " + SteamUser.BLoggedOn() + ", persona name read " +
                (!string.IsNullOrEmpty(SteamFriends.GetPersonaName())));
            uint achievements = 0;
            // This polls for up to 6 s in 0.25 s steps (24 polls), pumping callbacks so the stats
            // can arrive.
            for (float waited = 0f; waited < 6f && achievements == 0; waited += .25f)
            {
                SteamAPI.RunCallbacks();
                achievements = SteamUserStats.GetNumAchievements();
                yield return new WaitForSecondsRealtime(.25f);
            }
            Log("achievements defined for this app: " + achievements +
                (achievements > 0 ? " PASS" : " (none received)"));
            if (achievements > 0)
            {
                string id = SteamUserStats.GetAchievementName(0);
                bool ok = SteamUserStats.GetAchievement(id, out bool unlocked);
                Log("read achievement '" + id + "': " + (ok ? "PASS, unlocked " + unlocked : "FAIL"));
            }
            Log("done");
        }

        private void Update()
        {
            if (initialized) SteamAPI.RunCallbacks();
        }

        private void OnApplicationQuit()
        {
            if (!initialized) return;
            SteamAPI.Shutdown();
            initialized = false;
            Log("shut down");
        }
    }
}
