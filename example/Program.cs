// Starts the plugin on the stand-ins and runs the world one frame per line of standard input,
// printing what the screen shows after each frame. "tml" as an argument loads the TooManyLags
// stand-in too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // World.Load gets true only when some argument is exactly "tml"; the match is whole
            // and case-sensitive, so "TML" leaves the companion out.
            World.Load(args.Contains("tml"));
            string line;
            // One input line is one frame, counted from 1. A blank line still runs a frame, and
            // the end of input ends the loop.
            for (int frame = 1; (line = System.Console.ReadLine()) != null; frame++)
            {
                var keys = new List<KeyCode>();
                foreach (string word in Words(line))
                {
                    // Colon-separated parts carry the arguments: "own:chest:202" gives part[1]
                    // "chest" and part[2] "202". A word with no colon is its own part[0].
                    string[] part = word.Split(':');
                    switch (part[0])
                    {
                        // "click:" and "type:" are cut by length rather than split, so a label or
                        // typed text keeps its own colons and spaces: "click:Show all" sets "Show
                        // all".
                        case "click": GUI.click = word.Substring(6); break;
                        case "type": GUI.typed = word.Substring(5); break;
                        case "slide": GUI.slide = float.Parse(part[1], CultureInfo.InvariantCulture); break;
                        case "chat": Chat.instance.m_visible = !Chat.instance.m_visible; break;
                        case "inventory": InventoryGui.instance.m_visible = !InventoryGui.instance.m_visible; break;
                        case "own": World.Own(part[1], long.Parse(part[2])); break;
                        case "spawn": World.Spawn(part[1]); break;
                        case "destroy": World.Destroy(part[1]); break;
                        case "equip": World.Equip(part[1]); break;
                        case "phase": World.Phase(part[1], int.Parse(part[2])); break;
                        case "reconnect": World.Reconnect(); break;
                        default:
                            KeyCode key;
                            // Any other word is tried as a KeyCode name, ignoring case, so
                            // "escape" presses Escape. Enum.TryParse also accepts a number as a
                            // KeyCode value.
                            if (Enum.TryParse(word, true, out key)) keys.Add(key);
                            else System.Console.WriteLine("unknown word: " + word);
                            break;
                    }
                }
                PlayerLoop.Frame(keys.ToArray());
                Print(frame);
            }
            World.Unload();
            return 0;
        }

        // Words are split at spaces; a click takes the rest of the line, as labels hold spaces.
        private static IEnumerable<string> Words(string line)
        {
            // Only the first "click:" counts. The text before it splits on spaces with empty
            // pieces dropped, so runs of spaces make no words.
            int click = line.IndexOf("click:", StringComparison.Ordinal);
            string rest = click < 0 ? line : line.Substring(0, click);
            foreach (string word in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)) yield return word;
            // The click is yielded last: "f1  click:Open log " gives "f1", then "click:Open log"
            // with its trailing space trimmed.
            if (click >= 0) yield return line.Substring(click).TrimEnd();
        }

        private static void Print(int frame)
        {
            System.Console.WriteLine("-- frame " + frame);
            foreach (string row in GUI.shown) System.Console.WriteLine("  " + row);
            Camera camera = Camera.main;
            // The paint held in a renderer's slots during the render, and put back after it.
            var painted = camera.slots.SelectMany(s => s.Value.Zip(s.Key.sharedMaterials).Where(m => m.First != m.Second).Select(m => World.Name(s.Key) + " #" + World.Hex(m.First) + " painted"));
            // Distinct drops repeats, so a renderer drawn twice in one colour prints once, e.g.
            // "troll/RightHand #FFFFFF".
            var coloured = camera.drawn.Select(d => World.Name(d.renderer) + " #" + World.Hex(d.material)).Concat(painted).Distinct().ToList();
            System.Console.WriteLine("  overlay: " + (coloured.Count > 0 ? string.Join(", ", coloured) : "nothing"));
            // The wheel counts as through when GameCamera kept a nonzero value, and World sets the
            // axis to 1 for every frame.
            System.Console.WriteLine("  player input " + (Player.m_localPlayer.m_tookInput ? "through" : "held")
                + ", scroll wheel " + (camera.GetComponent<GameCamera>().m_scroll != 0f ? "through" : "held")
                + ", pause menu " + (Menu.IsVisible() ? "open" : "shut"));
        }
    }
}
