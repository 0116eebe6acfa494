// Stands in for the person at the keyboard and mouse of the Unity player: replays the steps of a
// small text file at given frames. One step a line, "#" starts a comment; FRAME counts from 1
// (Time.frameCount during that frame); X Y are screen pixels from the TOP-LEFT corner.
//   FRAME key KEY [down|up]           a key of UnityEngine.InputSystem.Key (Escape, Enter, Space, A,
//                                     Digit1, F1, LeftArrow...); without down/up: pressed on FRAME,
//                                     released on FRAME+1. A press also sends IMGUI a KeyDown, and
//                                     with the modifier keys held then (Ctrl, Shift, Alt, Meta) it
//                                     presses any hotkey of that combination (WM_HOTKEY to its window)
//   FRAME move X Y                    the mouse moves to X Y
//   FRAME click X Y [left|right|middle]  moves there, presses on FRAME (IMGUI MouseDown) and
//                                     releases on FRAME+1 (IMGUI MouseUp)
//   FRAME drag X1 Y1 X2 Y2 [FRAMES]   left press at X1 Y1 on FRAME, moves in FRAMES steps (default
//                                     10, IMGUI MouseDrag each) and releases at X2 Y2 a frame later
//   FRAME scroll N                    N wheel notches at the mouse, positive away from the person
//                                     (Input System scroll y = 120 N; IMGUI ScrollWheel delta y = -3 N)
//   FRAME type TEXT                   IMGUI KeyDown events carrying TEXT's characters (text fields)
//   FRAME tray [left|right]           a click on the tray icon (Shell_NotifyIcon), pressed on FRAME;
//                                     on release (FRAME+1) the icon answers with its callback message
//   FRAME menu ITEM                   the next tray menu to open returns ITEM (1 its first item, 2 the
//                                     second...), as the person's click on it; give it on the tray
//                                     click's frame or before
// The Windows stand-in (stubs/Windows) follows the mouse too, for the desktop shell's polling; IMGUI
// gets a mouse event only where the game's own window is the window under the cursor, as on Windows
// (on the desktop the farm lies under the icons, and the shell's polling sees the click instead).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using ValraVik.Game;

namespace ValraVik.Player
{
    sealed class InputScript
    {
        readonly List<(int frame, Action step)> steps = new();
        int next;

        public static InputScript Load(string path)
        {
            var script = new InputScript();
            var lines = File.ReadAllLines(path);
            for (var n = 0; n < lines.Length; n++)
            {
                var line = lines[n];
                var hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try { script.Parse(words, line); }
                catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
                {
                    throw new FormatException(path + ":" + (n + 1) + ": " + (e is IndexOutOfRangeException ? "a value is missing" : e.Message) + " (" + lines[n].Trim() + ")");
                }
            }
            // Stable: steps of one frame keep the file's order, and a click's release stays ahead
            // of the next line's step on that frame.
            var sorted = script.steps.OrderBy(s => s.frame).ToList();
            script.steps.Clear();
            script.steps.AddRange(sorted);
            return script;
        }

        // Runs the steps of this frame, before the frame's RunFrame.
        public void Apply(int frame)
        {
            while (next < steps.Count && steps[next].frame <= frame) steps[next++].step();
        }

        void At(int frame, Action step) => steps.Add((frame, step));

        void Parse(string[] w, string line)
        {
            var frame = Int(w[0]);
            if (frame < 1) throw new FormatException("frames count from 1");
            switch (w[1])
            {
                case "key":
                    if (!char.IsLetter(w[2][0]) || !Enum.TryParse<Key>(w[2], out var key) || key == Key.None)
                        throw new FormatException("unknown key '" + w[2] + "'");
                    var mode = w.Length > 3 ? w[3] : "press";
                    if (mode is "down" or "press") At(frame, () => { PlayerLoopHost.SetKey(key, true); PlayerLoopHost.QueueKeyEvent(KeyCodeOf(key)); Hotkey(key); });
                    if (mode == "up") At(frame, () => PlayerLoopHost.SetKey(key, false));
                    else if (mode == "press") At(frame + 1, () => PlayerLoopHost.SetKey(key, false));
                    else if (mode != "down") throw new FormatException("key takes down or up");
                    break;
                case "move":
                    var (mx, my) = (Float(w[2]), Float(w[3]));
                    At(frame, () => { var p = Pixel(mx, my); PlayerLoopHost.SetMousePosition(p); OverGame(p); });
                    break;
                case "click":
                    var (cx, cy) = (Float(w[2]), Float(w[3]));
                    var button = w.Length > 4 ? Array.IndexOf(new[] { "left", "right", "middle" }, w[4]) : 0;
                    if (button < 0) throw new FormatException("button is left, right or middle");
                    At(frame, () => Press(Pixel(cx, cy), button, true));
                    At(frame + 1, () => Press(Pixel(cx, cy), button, false));
                    break;
                case "drag":
                    var (x1, y1, x2, y2) = (Float(w[2]), Float(w[3]), Float(w[4]), Float(w[5]));
                    var count = w.Length > 6 ? Int(w[6]) : 10;
                    if (count < 1) throw new FormatException("a drag takes at least 1 frame");
                    At(frame, () => Press(Pixel(x1, y1), 0, true));
                    for (var i = 1; i <= count; i++)
                    {
                        var t = i / (float)count;
                        At(frame + i, () =>
                        {
                            var p = Pixel(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
                            PlayerLoopHost.SetMousePosition(p);
                            if (OverGame(p)) PlayerLoopHost.QueueMouseEvent(EventType.MouseDrag, p);
                        });
                    }
                    At(frame + count + 1, () => Press(Pixel(x2, y2), 0, false));
                    break;
                case "scroll":
                    var notches = Float(w[2]);
                    At(frame, () =>
                    {
                        PlayerLoopHost.SetScroll(new Vector2(0, 120 * notches));
                        var at = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                        if (OverGame(at)) PlayerLoopHost.QueueScrollWheel(at, new Vector2(0, -3 * notches));
                    });
                    break;
                case "type":
                    var text = line.Substring(line.IndexOf("type", StringComparison.Ordinal) + 4).Trim();
                    At(frame, () => { foreach (var c in text) PlayerLoopHost.QueueKeyEvent(KeyCode.None, c); });
                    break;
                case "tray":
                    var right = w.Length > 2 ? Array.IndexOf(new[] { "left", "right" }, w[2]) : 0;
                    if (right < 0) throw new FormatException("the tray takes left or right");
                    At(frame + 1, () => ClickTray(right == 1));
                    break;
                case "menu":
                    var item = Int(w[2]);
                    At(frame, () => StandInChooseMenuCommand(item));
                    break;
                default:
                    throw new FormatException("unknown step '" + w[1] + "'");
            }
        }

        static void Press(Vector2 at, int button, bool down)
        {
            PlayerLoopHost.SetMousePosition(at);
            PlayerLoopHost.SetMouseButton(button, down);
            if (OverGame(at)) PlayerLoopHost.QueueMouseEvent(down ? EventType.MouseDown : EventType.MouseUp, at, button);
        }

        // The Windows stand-in's own calls, for what the person does outside the game's window.
        [DllImport("user32.dll")] static extern int StandInMouse(int x, int y, int buttons);
        [DllImport("user32.dll")] static extern int StandInPressHotkey(uint modifiers, uint key);
        [DllImport("user32.dll")] static extern void StandInChooseMenuCommand(int command);
        [DllImport("shell32.dll")] static extern uint StandInTrayIcon(out IntPtr window, out uint callback);

        // Tells the Windows stand-in where the mouse is and which buttons are held; true when the
        // game's own window is under it.
        static bool OverGame(Vector2 at)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            var buttons = (mouse.leftButton.isPressed ? 1 : 0) | (mouse.rightButton.isPressed ? 2 : 0) | (mouse.middleButton.isPressed ? 4 : 0);
            return StandInMouse((int)at.x, (int)(Screen.height - at.y), buttons) != 0;
        }

        // RegisterHotKey's combination reaches its window whichever window has the focus. The game's
        // WallpaperHotkey reads the combination, as the pause menu's recorder does; with Win held,
        // or a key it has no code for, no hotkey the game can register matches.
        static void Hotkey(Key key)
        {
            var k = Keyboard.current;
            var name = key.ToString();
            var text = (k.ctrlKey.isPressed ? "Ctrl+" : "") + (k.altKey.isPressed ? "Alt+" : "") + (k.shiftKey.isPressed ? "Shift+" : "")
                + (name.StartsWith("Digit", StringComparison.Ordinal) ? name.Substring(5) : name);
            if (!k.leftMetaKey.isPressed && !k.rightMetaKey.isPressed && WallpaperHotkey.TryParse(text, out var hotkey))
                StandInPressHotkey(hotkey.Modifiers, hotkey.Key);
        }

        // A version 4 icon hears of a click on the button's release: NIN_SELECT for the left button,
        // WM_CONTEXTMENU for the right, its id in lParam's high word.
        static void ClickTray(bool right)
        {
            var id = StandInTrayIcon(out var window, out var callback);
            if (id != 0) NativeDesktop.PostMessage(window, callback, IntPtr.Zero, new IntPtr((right ? NativeDesktop.WM_CONTEXTMENU : NativeDesktop.NIN_SELECT) | id << 16));
        }

        // Top-left pixels to the Input System's bottom-left ones, with the screen height of that frame.
        static Vector2 Pixel(float x, float y) => new(x, Screen.height - y);

        static int Int(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        static float Float(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // The IMGUI key code of an Input System key: most share the name.
        static KeyCode KeyCodeOf(Key key)
        {
            var name = key.ToString();
            if (key == Key.Enter) return KeyCode.Return;
            if (key == Key.LeftCtrl) return KeyCode.LeftControl;
            if (key == Key.RightCtrl) return KeyCode.RightControl;
            if (name.StartsWith("Digit", StringComparison.Ordinal)) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad", StringComparison.Ordinal)) name = "Keypad" + name.Substring(6);
            return Enum.TryParse<KeyCode>(name, out var code) ? code : KeyCode.None;
        }
    }
}
