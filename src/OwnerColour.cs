using System;
using System.Collections.Generic;

namespace BotanicOwnerDebug
{
    // RGB 0..1 only, free of Unity types.
    internal struct Rgb { internal float R, G, B; internal Rgb(float r, float g, float b) { R = r; G = g; B = b; } }
    /// <summary>
    /// Slot assignments are static and stay fixed until Reset is called or a different seed is
    /// passed.
    /// </summary>
    internal static class OwnerColour
    {
        // Player palette. Phase, server, unowned and unknown colours are fixed.
        private static readonly Rgb[] palette = {
            new Rgb(.55f,0,1f),new Rgb(0,1,0),new Rgb(0,0,1),new Rgb(1,1,0),new Rgb(1,0,0),
            new Rgb(0,1,1),new Rgb(1,.45f,0),new Rgb(.55f,1,0),new Rgb(0,1,.45f),
            new Rgb(0,.55f,1),new Rgb(1,0,1),new Rgb(1,0,.45f) };
        private static int paletteSeed;
        private static readonly Dictionary<long, int> slots = new Dictionary<long, int>();
        private static readonly int[] first = new int[4];
        private static bool shuffled;

        internal static Rgb Get(OwnerKey key, int seed)
        {
            if (key.Kind == OwnerKind.OldOwner) return new Rgb(.2f, .55f, 1f);
            if (key.Kind == OwnerKind.NewOwner) return new Rgb(.15f, 1f, .25f);
            if (key.Kind == OwnerKind.Playback) return new Rgb(1, 0, 0);
            if (key.Kind == OwnerKind.Correction) return new Rgb(1, .65f, .05f);
            if (key.Kind == OwnerKind.Server) return new Rgb(1, 1, 1);
            if (key.Kind == OwnerKind.Unowned) return new Rgb(.18f, .18f, .18f);
            if (key.Kind == OwnerKind.Unknown) return new Rgb(.22f, .3f, .4f);
            // A new seed drops all slots and forces a new shuffle.
            if (paletteSeed != seed) { Reset(); paletteSeed = seed; }
            if (!shuffled)
            {
                // Shuffle the first four palette colours once per reset so the
                // first four players do not always get them in the same order.
                for (int i = 0; i < first.Length; i++) first[i] = i;
                // Mixing in a new Guid means the same seed still gives a different order after
                // each reset. The loop is a Fisher-Yates shuffle over four entries.
                Random shuffle = new Random(Guid.NewGuid().GetHashCode() ^ seed);
                for (int i = first.Length - 1; i > 0; i--)
                {
                    int swap = shuffle.Next(i + 1);
                    int value = first[i]; first[i] = first[swap]; first[swap] = value;
                }
                shuffled = true;
            }
            int slot;
            // Slots follow first-seen order. The 13th player wraps back to slot 0 and repeats the
            // first player's colour.
            if (!slots.TryGetValue(key.Uid, out slot)) { slot = slots.Count % palette.Length; slots.Add(key.Uid, slot); }

            // Players 1-4 use the shuffled first four colours; later players
            // rotate through the remaining eight, offset by the seed.
            int offset = (int)((uint)seed % 8u);
            // The uint cast keeps negative seeds in 0..7, so -1 gives 7. With seed 1337 the offset
            // is 1, and slot 4 maps to palette index 5.
            return palette[slot < 4 ? first[slot] : 4 + ((slot - 4 + offset) % 8)];
        }

        internal static void Reset() { slots.Clear(); shuffled = false; }
    }
}
