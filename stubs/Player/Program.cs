// Stands in for the Unity player: runs the [RuntimeInitializeOnLoadMethod] hooks in Unity's order,
// holds the scene table (Unity's scene files are not in the repo), loads "Farm" first, runs the
// frame loop and exits with Application.Quit's code. Flags of its own (no game flag uses them):
//   -hostFrames N     stop after N frames, quitting as Application.Quit() does (exit code 0)
//   -hostInput FILE   replay a person's input from FILE (see InputScript.cs and the README)
// It also reads Unity's -screen-width W and -screen-height H, and the environment variable
// VALRAVIK_DATA_PATH, which replaces Application.persistentDataPath (saves and settings).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValraVik.Character;
using ValraVik.Game;

namespace ValraVik.Player
{
    static class Program
    {
        static readonly string[] Parts = { "ValraVik.Core", "ValraVik.Character", "ValraVik.Game", "ValraVik.Steam" };
        static volatile bool closing;

        static int Main(string[] args)
        {
            int frames = 0, width = 0, height = 0;
            InputScript input = null;
            try
            {
                frames = IntArg(args, "-hostFrames");
                width = IntArg(args, "-screen-width");
                height = IntArg(args, "-screen-height");
                var script = StringArg(args, "-hostInput");
                if (script != null) input = InputScript.Load(script);
            }
            catch (Exception e) when (e is FormatException or System.IO.IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Player: " + e.Message);
                return 1;
            }

            var dataPath = Environment.GetEnvironmentVariable("VALRAVIK_DATA_PATH");
            if (!string.IsNullOrEmpty(dataPath)) PlayerLoopHost.PersistentDataPath = System.IO.Path.GetFullPath(dataPath);
            if (width > 0 || height > 0) PlayerLoopHost.SetScreenSize(width > 0 ? width : Screen.width, height > 0 ? height : Screen.height);

            PlayerLoopHost.RegisterScene("Farm", () => new GameObject("FarmGame").AddComponent<FarmGame>());
            PlayerLoopHost.RegisterScene("CatCreator", () => new GameObject("CatCreatorScreen").AddComponent<CatCreatorScreen>());

            var parts = Array.ConvertAll(Parts, name => Assembly.Load(name));
            PlayerLoopHost.RunInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, parts);
            PlayerLoopHost.RunInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, parts);
            PlayerLoopHost.RunInitializeMethods(RuntimeInitializeLoadType.BeforeSplashScreen, parts);
            PlayerLoopHost.RunInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad, parts);
            PlayerLoopHost.LoadScene("Farm");
            PlayerLoopHost.RunInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, parts);

            // Ctrl+C closes the player as closing its window does: the game quits (and saves).
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; closing = true; };
            // Frames back to back; Time advances by the frame rate the game asked for, not the clock.
            for (var frame = 1; !PlayerLoopHost.QuitRequested; frame++)
            {
                if (closing || frames > 0 && frame > frames)
                {
                    Application.Quit();
                    break;
                }
                input?.Apply(frame);
                var rate = Time.captureFramerate > 0 ? Time.captureFramerate : Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                PlayerLoopHost.RunFrame(1f / rate);
            }
            Console.WriteLine("[Player] quit after frame " + Time.frameCount + " in " + Describe(SceneManager.GetActiveScene()) + ", exit code " + PlayerLoopHost.ExitCode);
            PlayerLoopHost.Quit();
            return PlayerLoopHost.ExitCode;
        }

        // "scene Farm: FarmGame (FarmGame, FarmAudio off)": the roots and their behaviours.
        static string Describe(Scene scene)
        {
            var roots = scene.GetRootGameObjects().Select(root => root.name + " (" + string.Join(", ",
                root.GetComponents<MonoBehaviour>().Select(b => b.GetType().Name + (b.enabled && b.gameObject.activeInHierarchy ? "" : " off"))) + ")");
            return "scene " + scene.name + ": " + string.Join(", ", roots);
        }

        static string StringArg(string[] args, string name)
        {
            var i = Array.IndexOf(args, name);
            if (i < 0) return null;
            if (i + 1 >= args.Length) throw new FormatException(name + " needs a value");
            return args[i + 1];
        }

        static int IntArg(string[] args, string name)
        {
            var text = StringArg(args, name);
            if (text == null) return 0;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) || value <= 0)
                throw new FormatException(name + " needs a positive whole number, not '" + text + "'");
            return value;
        }
    }
}
