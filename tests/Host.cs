using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

// Harmony's patches, Plugin.Instance and the stand-ins' statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotanicOwnerDebug.Tests
{
    // Loads the plugin as the host does, into the example's world, from a fresh cfg file.
    public abstract class Host : IDisposable
    {
        protected const string Cfg = "BepInEx/config/botanic.owner.debug.cfg";

        protected static void Load(bool tml = false, string cfg = null)
        {
            Directory.CreateDirectory("BepInEx/config");
            if (cfg != null) File.WriteAllText(Cfg, cfg);
            else File.Delete(Cfg);
            World.Load(tml);
        }

        public void Dispose() { World.Unload(); }

        protected static void Frame(params KeyCode[] keys) { PlayerLoop.Frame(keys); }

        protected static void Click(string label) { GUI.click = label; PlayerLoop.Frame(); }

        protected static bool Shown(string text) { return GUI.shown.Any(row => row.Contains(text)); }

        // What the last render drew through the command buffer: object, or object/part, to colour.
        protected static Dictionary<string, string> Drawn()
        {
            return Camera.main.drawn.ToDictionary(d => World.Name(d.renderer), d => World.Hex(d.material));
        }

        private protected static string Colour(OwnerKind kind, long uid = 0)
        {
            Rgb rgb = OwnerColour.Get(new OwnerKey { Kind = kind, Uid = uid }, 1337);
            return ColorUtility.ToHtmlStringRGB(new Color(rgb.R, rgb.G, rgb.B, 1f));
        }
    }
}
