// Stand-in for Unity's engine: the MonoBehaviour life cycle, coroutines, scenes, and the player
// loop that the host drives (PlayerLoopHost, at the end of this file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;
        public RuntimeInitializeLoadType loadType { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) => this.order = order; public int order { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            World.coroutines.Add(co);
            World.Step(co);
            return co;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float waitTime; public WaitForSecondsRealtime(float time) => waitTime = time; }
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object waitingFor;
        internal int frame;
        internal double until;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    // The live world: objects, behaviours in update order, coroutines, and what Destroy queued.
    internal static class World
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<Object> pendingDestroy = new();

        internal sealed class Callbacks
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            public int order;
        }
        static readonly Dictionary<Type, Callbacks> cache = new();
        internal static Callbacks For(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (cache.TryGetValue(type, out var cb)) return cb;
            MethodInfo Find(string name)
            {
                for (var t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                    if (t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) is { } m) return m;
                return null;
            }
            cb = new Callbacks
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0,
                Awake = Find("Awake"), OnEnable = Find("OnEnable"), Start = Find("Start"), Update = Find("Update"), LateUpdate = Find("LateUpdate"),
                OnGUI = Find("OnGUI"), OnDisable = Find("OnDisable"), OnDestroy = Find("OnDestroy"), OnApplicationQuit = Find("OnApplicationQuit"),
            };
            return cache[type] = cb;
        }
        // An exception from one behaviour is logged and the frame goes on, as in Unity.
        internal static object Call(MonoBehaviour mb, MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Console.Error.WriteLine(e); return null; }
        }
        internal static bool Ready(MonoBehaviour mb) => !mb.destroyed && mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void Added(MonoBehaviour mb)
        {
            mb.awoken = mb.started = false;
            var order = For(mb).order;
            var at = behaviours.FindLastIndex(b => For(b).order <= order);
            behaviours.Insert(at + 1, mb);
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }
        static void Wake(MonoBehaviour mb)
        {
            if (!mb.awoken) { Call(mb, For(mb).Awake); mb.awoken = true; }
            if (mb.enabled && !mb.destroyed) Call(mb, For(mb).OnEnable);
        }
        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb.awoken || !mb.gameObject.activeInHierarchy) return;
            Call(mb, mb.enabled ? For(mb).OnEnable : For(mb).OnDisable);
        }
        // Called when go's activeInHierarchy flipped; walks the part of the tree that follows it.
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb.destroyed) continue;
                if (nowActive) Wake(mb);
                else if (mb.awoken) { if (mb.enabled) Call(mb, For(mb).OnDisable); StopCoroutines(mb); }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }
        internal static void StopCoroutines(MonoBehaviour mb) { foreach (var c in coroutines) if (c.owner == mb) c.done = true; }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                void Collect(GameObject g) { tree.Add(g); foreach (var c in g.transform.children) Collect(c.gameObject); }
                Collect(go);
                foreach (var g in tree)
                    foreach (var mb in g.GetComponents<MonoBehaviour>())
                        if (mb.awoken && mb.enabled && g.activeInHierarchy) Call(mb, For(mb).OnDisable);
                foreach (var g in tree)
                    foreach (var mb in g.GetComponents<MonoBehaviour>())
                        if (mb.awoken) Call(mb, For(mb).OnDestroy);
                go.transform.Unparent();
                foreach (var g in tree)
                {
                    foreach (var c in g.components) Forget(c);
                    g.destroyed = true;
                    objects.Remove(g);
                }
            }
            else if (obj is Component c)
            {
                // This stub ignores a request to destroy a Transform without a word, unlike Unity,
                // which refuses it and logs an error.
                if (c is Transform) return;
                if (c is MonoBehaviour mb && mb.awoken)
                {
                    if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, For(mb).OnDisable);
                    Call(mb, For(mb).OnDestroy);
                }
                c.gameObject.components.Remove(c);
                Forget(c);
            }
            else obj.destroyed = true;
        }
        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is MonoBehaviour mb) { behaviours.Remove(mb); StopCoroutines(mb); }
            if (c is Camera cam) Camera.all.Remove(cam);
        }
        internal static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }
        // What Find*ObjectByType sees: the live objects on active game objects.
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.components) if (c is T t) yield return t;
            }
        }

        // Runs a coroutine until its next yield, and records what it waits for.
        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine(e); co.done = true; return; }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingFor = y;
                co.frame = Time.frameCount;
                co.until = y is WaitForSeconds s ? Time.timeAsDouble + s.seconds
                    : y is WaitForSecondsRealtime r ? Time.realtimeSinceStartupAsDouble + r.waitTime : 0;
                return;
            }
        }
        static bool Due(Coroutine co) => co.waitingFor switch
        {
            WaitForEndOfFrame => false,
            WaitForSeconds => Time.timeAsDouble >= co.until && Time.frameCount > co.frame,
            WaitForSecondsRealtime => Time.realtimeSinceStartupAsDouble >= co.until,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => Time.frameCount > co.frame,
        };
        internal static void ResumeCoroutines(bool endOfFrame)
        {
            var due = coroutines.Where(c => !c.done && (endOfFrame ? c.waitingFor is WaitForEndOfFrame : Due(c))).ToArray();
            foreach (var co in due) if (!co.done && !co.owner.destroyed) Step(co);
            coroutines.RemoveAll(c => c.done);
        }
    }

    // The host's side: what the Unity player does around the game. A host registers the scenes,
    // sets the screen size, loads the first scene, then calls RunFrame once per frame, setting the
    // keyboard and mouse and queueing IMGUI events before each call. When Application.Quit has
    // been called (QuitRequested), it calls Quit and exits with ExitCode.
    public static class PlayerLoopHost
    {
        static readonly List<Event> queued = new();

        public static void RegisterScene(string name, Action build) => SceneManager.table[name] = build;
        public static void LoadScene(string name) { SceneManager.LoadScene(name); SceneManager.ApplyPending(); }
        public static void SetScreenSize(int width, int height) { Screen.width = width; Screen.height = height; }
        public static string PersistentDataPath { get => Application.persistentDataPath; set { Application.dataPathOverride = value; PlayerPrefs.Reload(); } }
        public static bool QuitRequested => Application.quitRequested;
        public static int ExitCode => Application.exitCode;

        // Runs the static methods marked [RuntimeInitializeOnLoadMethod] with this load type.
        public static void RunInitializeMethods(RuntimeInitializeLoadType when, params Assembly[] assemblies)
        {
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when)
                        try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                        catch (Exception e) { Console.Error.WriteLine(e); }
        }

        // Input for the next frame. Positions are in pixels from the bottom-left, as the Input
        // System reports them; IMGUI events take the same and turn them into GUI coordinates.
        public static void SetKey(Key key, bool down) => Keyboard.current[key].Set(down);
        public static void SetMouseButton(int button, bool down) => (button == 0 ? Mouse.current.leftButton : button == 1 ? Mouse.current.rightButton : Mouse.current.middleButton).Set(down);
        public static void SetMousePosition(Vector2 position) => Mouse.current.Move(position);
        public static void SetScroll(Vector2 delta) => Mouse.current.scroll.value = delta;
        public static void QueueMouseEvent(EventType type, Vector2 position, int button = 0, int clickCount = 1) =>
            queued.Add(new Event { type = type, button = button, clickCount = clickCount, rawMouse = Event.ToGui(position) });
        public static void QueueScrollWheel(Vector2 position, Vector2 delta) =>
            queued.Add(new Event { type = EventType.ScrollWheel, delta = delta, rawMouse = Event.ToGui(position) });
        public static void QueueKeyEvent(KeyCode key, char character = '\0') =>
            queued.Add(new Event { type = EventType.KeyDown, keyCode = key, character = character, rawMouse = Event.ToGui(Mouse.current.position.value) });

        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManager.ApplyPending();
            foreach (var mb in World.behaviours.ToArray())
                if (World.Ready(mb) && !mb.started)
                {
                    mb.started = true;
                    if (World.Call(mb, World.For(mb).Start) is IEnumerator routine) mb.StartCoroutine(routine);
                }
            Pass(cb => cb.Update);
            World.ResumeCoroutines(false);
            Pass(cb => cb.LateUpdate);
            var events = new List<Event> { new() { type = EventType.Layout } };
            events.AddRange(queued);
            events.Add(new Event { type = EventType.Repaint });
            queued.Clear();
            foreach (var e in events) GUI.Dispatch(e);
            World.ResumeCoroutines(true);
            World.FlushDestroys();
            Keyboard.current.EndFrame();
            Mouse.current.EndFrame();
        }
        static void Pass(Func<World.Callbacks, MethodInfo> pick)
        {
            foreach (var mb in World.behaviours.ToArray())
                if (World.Ready(mb) && mb.started) World.Call(mb, pick(World.For(mb)));
        }
        internal static IEnumerable<MonoBehaviour> WithOnGui() =>
            World.behaviours.ToArray().Where(mb => World.Ready(mb) && mb.started && World.For(mb).OnGUI != null);

        // What the player does on the way out: OnApplicationQuit, Application.quitting, then every
        // object is destroyed (OnDisable, OnDestroy).
        public static void Quit()
        {
            foreach (var mb in World.behaviours.ToArray()) if (!mb.destroyed) World.Call(mb, World.For(mb).OnApplicationQuit);
            try { Application.RaiseQuitting(); } catch (Exception e) { Console.Error.WriteLine(e); }
            DestroyAll();
            try { PlayerPrefs.Save(); } catch (Exception e) { Console.Error.WriteLine(e); }
        }
        static void DestroyAll()
        {
            World.FlushDestroys();
            foreach (var go in World.objects.ToArray()) if (go.transform.parent == null) World.DestroyNow(go);
        }

        // For tests: an empty world, no scenes, time at zero, input released, no quit requested.
        public static void ResetWorld()
        {
            DestroyAll();
            World.coroutines.Clear();
            queued.Clear();
            SceneManager.Reset();
            Time.Reset();
            Application.quitRequested = false; Application.exitCode = 0;
            Keyboard.current = new Keyboard(); Mouse.current = new Mouse();
            GUIUtility.hotControl = GUIUtility.keyboardControl = 0;
            PlayerPrefs.Reload();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists in this stub; Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;
        internal Scene(int handle) => this.handle = handle;
        public string name => SceneManager.names.TryGetValue(handle, out var n) ? n : "";
        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return World.objects.Where(g => !g.destroyed && g.transform.parent == null && g.sceneHandle == h).ToArray();
        }
        internal const int DontDestroyHandle = -1;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        // The scene table the host registers: a scene is a builder that makes its root objects.
        internal static readonly Dictionary<string, Action> table = new(StringComparer.Ordinal);
        internal static readonly Dictionary<int, string> names = new() { [1] = "", [Scene.DontDestroyHandle] = "DontDestroyOnLoad" };
        // Handle 1 holds what exists before the first scene loads; that scene adopts it, as Unity
        // puts objects made by BeforeSceneLoad hooks into the first scene.
        internal static int activeHandle = 1, nextHandle = 2;
        static string pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new(activeHandle);

        // As in Unity, the load happens at the start of the next frame.
        public static void LoadScene(string sceneName)
        {
            if (!table.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pending = sceneName;
        }

        internal static void ApplyPending()
        {
            if (pending == null) return;
            var sceneName = pending; pending = null;
            World.FlushDestroys();
            var old = activeHandle;
            var handle = nextHandle++;
            foreach (var root in new Scene(old).GetRootGameObjects())
                if (old == 1) root.sceneHandle = handle; else World.DestroyNow(root);
            names.Remove(old);
            names[handle] = sceneName;
            activeHandle = handle;
            try { table[sceneName](); sceneLoaded?.Invoke(new Scene(handle), LoadSceneMode.Single); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }
        internal static void Reset()
        {
            table.Clear(); pending = null; sceneLoaded = null;
            names.Clear(); names[1] = ""; names[Scene.DontDestroyHandle] = "DontDestroyOnLoad";
            activeHandle = 1;
        }
    }
}
