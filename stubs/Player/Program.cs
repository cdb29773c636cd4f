// Stand-in for the Unity player executable: runs the game's [RuntimeInitializeOnLoadMethod] start, then frames
// on the real clock (about 60 a second) until Application.Quit; console keys become brief key presses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Program
{
    const double FrameSeconds = 1.0 / 60.0;
    const float KeyHoldSeconds = 0.15f;

    static volatile bool s_cancel;
    static readonly Dictionary<KeyCode, double> s_heldUntil = new();
    static bool s_keys;

    static int Main()
    {
        // The game reads its flags from Environment.GetCommandLineArgs(): the arguments after `--` arrive there as they are.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            s_cancel = true;
        };
        s_keys = !Console.IsInputRedirected;

        PlayerLoop.RunStartup(Assembly.Load("WeTank"));
        var clock = Stopwatch.StartNew();
        double last = clock.Elapsed.TotalSeconds - FrameSeconds;
        while (!Application.QuitRequested)
        {
            if (s_cancel)
            {
                Application.Quit();
                // Unlike Unity, where a wantsToQuit handler that returns false keeps the player
                // running, a console interrupt here ends the frames even when a handler refused
                // the quit.
                Application.QuitRequested = true;
                break;
            }
            double now = clock.Elapsed.TotalSeconds;
            PollKeys(now);
            PlayerLoop.Frame((float)(now - last));
            last = now;
            double rest = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (rest > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }
        Application.Shutdown();
        return 0;
    }

    /// <summary>A console only reports presses: each press holds its key down briefly.</summary>
    static void PollKeys(double now)
    {
        foreach (var kv in new List<KeyValuePair<KeyCode, double>>(s_heldUntil))
        {
            if (now >= kv.Value)
            {
                Input.SetKey(kv.Key, false);
                s_heldUntil.Remove(kv.Key);
            }
        }
        try
        {
            while (s_keys && Console.KeyAvailable)
            {
                var info = Console.ReadKey(true);
                Press(Map(info.Key), now);
                if ((info.Modifiers & ConsoleModifiers.Shift) != 0)
                {
                    Press(KeyCode.LeftShift, now);
                }
            }
        }
        catch (InvalidOperationException)
        {
            s_keys = false;
        }
    }

    static void Press(KeyCode key, double now)
    {
        if (key != KeyCode.None)
        {
            Input.SetKey(key, true);
            s_heldUntil[key] = now + KeyHoldSeconds;
        }
    }

    /// <summary>
    /// Only letters, digits, space, enter, escape, tab and arrows map; any other key gives
    /// KeyCode.None and is dropped, unlike Unity, which reports every key.
    /// </summary>
    static KeyCode Map(ConsoleKey k) => k switch
    {
        >= ConsoleKey.A and <= ConsoleKey.Z => KeyCode.A + (k - ConsoleKey.A),
        >= ConsoleKey.D0 and <= ConsoleKey.D9 => KeyCode.Alpha0 + (k - ConsoleKey.D0),
        ConsoleKey.Spacebar => KeyCode.Space,
        ConsoleKey.Enter => KeyCode.Return,
        ConsoleKey.Escape => KeyCode.Escape,
        ConsoleKey.Tab => KeyCode.Tab,
        ConsoleKey.UpArrow => KeyCode.UpArrow,
        ConsoleKey.DownArrow => KeyCode.DownArrow,
        ConsoleKey.LeftArrow => KeyCode.LeftArrow,
        ConsoleKey.RightArrow => KeyCode.RightArrow,
        _ => KeyCode.None,
    };
}
