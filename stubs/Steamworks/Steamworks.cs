// Stand-in for Steamworks.NET and the Steam client, with only what SteamBridge calls. The
// stand-in is the client: Init succeeds, the app id is the one in steam_appid.txt (read from the
// working directory, as Steam does) or else the one RestartAppIfNecessary was given. The
// achievements the app defines come from a small file, one API name a line (AchievementsFile,
// which the host may point elsewhere); with no file there are none, as for an app whose
// definitions have not arrived. What it answers follows from what was called: SetAchievement
// marks a defined achievement, StoreStats queues a UserStatsStored_t that RunCallbacks delivers,
// GetAchievement reports what was set. Nothing is kept between runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Steamworks
{
    public enum EResult { k_EResultOK = 1 }

    public struct AppId_t
    {
        public uint m_AppId;
        public AppId_t(uint value) => m_AppId = value;
    }

    public struct UserStatsStored_t
    {
        public ulong m_nGameID;
        public EResult m_eResult;
    }

    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);
        readonly DispatchDelegate handler;
        Callback(DispatchDelegate handler) => this.handler = handler;
        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            SteamClient.handlers.Add((typeof(T), value => callback.handler((T)value), callback));
            return callback;
        }
        public void Dispose() => SteamClient.handlers.RemoveAll(h => h.owner == this);
    }

    static class SteamClient
    {
        internal static readonly List<(Type type, Action<object> call, object owner)> handlers = new();
        internal static readonly Queue<object> pending = new();
        internal static readonly List<string> defined = new();
        internal static readonly HashSet<string> achieved = new(StringComparer.Ordinal);
        internal static bool running;
        internal static uint requestedAppId, appId;
    }

    public static class SteamAPI
    {
        public static string AchievementsFile { get; set; } = "steam_achievements.txt";
        public static bool IsSteamRunning() => true;
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) { SteamClient.requestedAppId = unOwnAppID.m_AppId; return false; }
        public static bool Init()
        {
            SteamClient.appId = File.Exists("steam_appid.txt") && uint.TryParse(File.ReadAllText("steam_appid.txt").Trim(), out var id) ? id : SteamClient.requestedAppId;
            SteamClient.defined.Clear();
            if (File.Exists(AchievementsFile))
                SteamClient.defined.AddRange(File.ReadAllLines(AchievementsFile).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct());
            return SteamClient.running = true;
        }
        public static void RunCallbacks()
        {
            while (SteamClient.pending.Count > 0)
            {
                var result = SteamClient.pending.Dequeue();
                foreach (var h in SteamClient.handlers.ToArray()) if (h.type == result.GetType()) h.call(result);
            }
        }
        public static void Shutdown() { SteamClient.running = false; SteamClient.pending.Clear(); }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new(SteamClient.appId);
        public static bool IsOverlayEnabled() => false;
    }

    public static class SteamApps { public static string GetCurrentGameLanguage() => "english"; }
    public static class SteamUser { public static bool BLoggedOn() => SteamClient.running; }
    public static class SteamFriends { public static string GetPersonaName() => Environment.UserName; }

    public static class SteamUserStats
    {
        public static uint GetNumAchievements() => SteamClient.running ? (uint)SteamClient.defined.Count : 0;
        public static string GetAchievementName(uint iAchievement) =>
            SteamClient.running && iAchievement < SteamClient.defined.Count ? SteamClient.defined[(int)iAchievement] : "";
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = SteamClient.achieved.Contains(pchName);
            return SteamClient.running && SteamClient.defined.Contains(pchName);
        }
        public static bool SetAchievement(string pchName)
        {
            if (!SteamClient.running || !SteamClient.defined.Contains(pchName)) return false;
            SteamClient.achieved.Add(pchName);
            return true;
        }
        public static bool StoreStats()
        {
            if (!SteamClient.running) return false;
            SteamClient.pending.Enqueue(new UserStatsStored_t { m_nGameID = SteamClient.appId, m_eResult = EResult.k_EResultOK });
            return true;
        }
    }
}
