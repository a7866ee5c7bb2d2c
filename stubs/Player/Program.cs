// The Unity player's part (not Unity, not game code): starts the game in MENU, prints the screen, then plays the
// typed commands from standard input, one a line, and prints the screen after each.
using System;
using System.Globalization;
using UnityEngine;

public static class Program
{
    const string Help = "commands: key <K[+K]>, hold <K>, release <K>, type <text>, click <name or text>, mouse <x> <y>, " +
        "scroll <n>, frames <n>, wait <seconds>, screen, view, sounds, log, quit" +
        "; in Operator: trailer (the trailer's boot sequence on the PC's screen)";

    public static void Main()
    {
        Placements.Boot("MENU");
        Host.Frame(5);
        PrintScreen();
        int logged = 0, heard = 0;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            int space = line.IndexOf(' ');
            string command = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string argument = space < 0 ? "" : line.Substring(space + 1).Trim();
            Console.WriteLine("> " + line);
            try
            {
                switch (command)
                {
                    case "quit": case "exit": return;
                    case "key": Host.Key(argument); break;
                    case "hold": Host.Press(argument); Host.Frame(1); break;
                    case "release": Host.Release(argument); Host.Frame(1); break;
                    case "type": Host.Type(argument); break;
                    case "click": if (!Host.Click(argument)) Console.WriteLine("(nothing to click named '" + argument + "')"); break;
                    case "mouse":
                        var xy = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        Host.MoveMouse(Number(xy[0]), Number(xy[1]));
                        Host.Frame(1);
                        break;
                    case "scroll": Host.Scroll(Number(argument)); Host.Frame(1); break;
                    case "frames": Host.Frame((int)Number(argument)); break;
                    case "wait": Host.Wait(Number(argument)); break;
                    case "trailer":
                        var trailer = UnityEngine.Object.FindAnyObjectByType<MoonThemedGame.Computer.TrailerBootSequence>();
                        if (!trailer) { Console.WriteLine("(no trailer monitor in this scene)"); continue; }
                        trailer.enabled = true;
                        Host.Frame(1);
                        break;
                    case "screen": break;
                    case "view": Console.WriteLine(Host.View()); continue;
                    case "sounds":
                        if (heard == Host.Sounds.Count) Console.WriteLine("(nothing heard)");
                        for (; heard < Host.Sounds.Count; heard++) Console.WriteLine(Host.Sounds[heard]);
                        continue;
                    case "log":
                        for (; logged < Host.Log.Count; logged++) Console.WriteLine(Host.Log[logged]);
                        continue;
                    default: Console.WriteLine(Help); continue;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine(e.Message);
                continue;
            }
            PrintScreen();
            if (Host.QuitRequested) return;
        }
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    static void PrintScreen()
    {
        Console.WriteLine("---- screen (" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ") ----");
        Console.WriteLine(Host.ScreenText());
        Console.WriteLine("----");
    }
}
