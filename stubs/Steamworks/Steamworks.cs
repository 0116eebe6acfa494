// Stand-in for Steamworks.NET and the Steam client, with only what SteamBridge calls. The
// stand-in is the client: Init succeeds, and the app id is the one in steam_appid.txt (read from
// the working directory, as Steam does) or else the one RestartAppIfNecessary was given. The
// achievements the app defines come from a small file, one API name a line
// (steam_achievements.txt in the working directory); with no file there are
// none, as for an app whose definitions have not arrived, and SteamBridge then sets nothing.
// What it answers follows from what was called: SetAchievement marks a defined achievement,
// StoreStats queues a UserStatsStored_t that RunCallbacks delivers, GetAchievement reports what
// was set. Nothing is kept between runs.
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
            SteamStandIn.handlers.Add((typeof(T), value => callback.handler((T)value), callback));
            return callback;
        }
        public void Dispose() => SteamStandIn.handlers.RemoveAll(h => h.owner == this);
    }

    // The stand-in's own state.
    internal static class SteamStandIn
    {
        internal const string AchievementsFile = "steam_achievements.txt";
        internal static readonly List<(Type type, Action<object> call, object owner)> handlers = new();
        internal static readonly Queue<object> pending = new();
        internal static readonly List<string> defined = new();
        internal static readonly HashSet<string> achieved = new(StringComparer.Ordinal);
        internal static bool running;
        internal static uint requestedAppId, appId;
    }

    public static class SteamAPI
    {
        public static bool IsSteamRunning() => true;
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) { SteamStandIn.requestedAppId = unOwnAppID.m_AppId; return false; }
        public static bool Init()
        {
            SteamStandIn.appId = File.Exists("steam_appid.txt") && uint.TryParse(File.ReadAllText("steam_appid.txt").Trim(), out var id) ? id : SteamStandIn.requestedAppId;
            SteamStandIn.defined.Clear();
            if (File.Exists(SteamStandIn.AchievementsFile))
                SteamStandIn.defined.AddRange(File.ReadAllLines(SteamStandIn.AchievementsFile).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct());
            return SteamStandIn.running = true;
        }
        public static void RunCallbacks()
        {
            while (SteamStandIn.pending.Count > 0)
            {
                var result = SteamStandIn.pending.Dequeue();
                foreach (var h in SteamStandIn.handlers.ToArray()) if (h.type == result.GetType()) h.call(result);
            }
        }
        public static void Shutdown() { SteamStandIn.running = false; SteamStandIn.pending.Clear(); }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new(SteamStandIn.appId);
        public static bool IsOverlayEnabled() => false;
    }

    public static class SteamApps { public static string GetCurrentGameLanguage() => "english"; }
    public static class SteamUser { public static bool BLoggedOn() => SteamStandIn.running; }
    public static class SteamFriends { public static string GetPersonaName() => Environment.UserName; }

    public static class SteamUserStats
    {
        public static uint GetNumAchievements() => SteamStandIn.running ? (uint)SteamStandIn.defined.Count : 0;
        public static string GetAchievementName(uint iAchievement) =>
            SteamStandIn.running && iAchievement < SteamStandIn.defined.Count ? SteamStandIn.defined[(int)iAchievement] : "";
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = SteamStandIn.achieved.Contains(pchName);
            return SteamStandIn.running && SteamStandIn.defined.Contains(pchName);
        }
        public static bool SetAchievement(string pchName)
        {
            if (!SteamStandIn.running || !SteamStandIn.defined.Contains(pchName)) return false;
            SteamStandIn.achieved.Add(pchName);
            return true;
        }
        public static bool StoreStats()
        {
            if (!SteamStandIn.running) return false;
            SteamStandIn.pending.Enqueue(new UserStatsStored_t { m_nGameID = SteamStandIn.appId, m_eResult = EResult.k_EResultOK });
            return true;
        }
    }
}
