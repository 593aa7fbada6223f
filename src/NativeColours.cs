/*
 * Builds and caches one transparent, always-on-top flat-colour material per owner key and cull
 * mode, for use in place of native materials. Configure advances a frame counter and, when the
 * seed or strength changes, recolours every cached material. Get stamps each material it returns
 * with the current frame. Sweep destroys materials whose stamp is more than two frames old, and
 * Clear destroys all of them and forgets the shader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BotanicOwnerDebug
{
    // Temporary flat colour materials used only by the local presenter, cached
    // by owner and culling mode. Materials not requested for a few frames are
    // destroyed by Sweep.
    internal sealed class NativeColours
    {
        private static readonly int colour = Shader.PropertyToID("_Color");
        /// <summary>
        /// The hash multiplies the cull value, so the same owner with different cull modes usually
        /// falls into different buckets.
        /// </summary>
        private struct Key : IEquatable<Key> { internal OwnerKey Owner; internal int Cull; public bool Equals(Key other) { return Owner.Equals(other.Owner) && Cull == other.Cull; } public override bool Equals(object other) { return other is Key && Equals((Key)other); } public override int GetHashCode() { return Owner.GetHashCode() ^ Cull * 397; } }
        private sealed class Paint { internal Material Material; internal int Frame; }
        private readonly Dictionary<Key, Paint> cache = new Dictionary<Key, Paint>();
        private readonly List<Key> retired = new List<Key>();
        private Shader shader;
        private int seed, frame;
        private float strength;
        private bool configured;

        internal void Configure(int nextSeed, float nextStrength)
        {
            ++frame;
            nextStrength = Mathf.Clamp01(nextStrength);
            // Strength is clamped before the comparison, so 1.2 and 1.0 count as the same setting
            // and cause no recolouring. The first call always colours, because configured starts
            // false.
            if (configured && seed == nextSeed && strength == nextStrength) return;
            seed = nextSeed;
            strength = nextStrength;
            configured = true;
            foreach (KeyValuePair<Key, Paint> paint in cache) SetColour(paint.Key.Owner, paint.Value.Material);
        }

        private void SetColour(OwnerKey owner, Material material)
        {
            Rgb rgb = OwnerColour.Get(owner, seed);
            // Strength goes into alpha, which the SrcAlpha and OneMinusSrcAlpha blend set up in
            // Get uses as opacity.
            material.SetColor(colour, new Color(rgb.R, rgb.G, rgb.B, strength));
        }

        internal Material Get(OwnerKey owner, int cull)
        {
            Key key = new Key { Owner = owner, Cull = cull };
            Paint paint;
            if (!cache.TryGetValue(key, out paint))
            {
                if (!shader) shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader || !shader.isSupported) throw new NotSupportedException("PUP-style flat shader unavailable.");
                Material material = new Material(shader) { name = "BotanicOwnerDebugPaint", hideFlags = HideFlags.HideAndDontSave, enableInstancing = false };
                paint = new Paint { Material = material };
                cache.Add(key, paint);
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // With no depth writes and an Always depth test, the paint stays visible through
                // walls and other geometry.
                material.SetInt("_ZWrite", 0);
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                material.SetInt("_Cull", cull);
                SetColour(owner, material);
            }
            paint.Frame = frame;
            return paint.Material;
        }

        internal void Sweep()
        {
            retired.Clear();
            // With frame at 10, a material last stamped at 7 is retired and one stamped at 8
            // survives. Keys are gathered first because the dictionary cannot be modified while it
            // is enumerated.
            foreach (KeyValuePair<Key, Paint> item in cache) if (item.Value.Frame < frame - 2) retired.Add(item.Key);
            foreach (Key key in retired) { UnityEngine.Object.Destroy(cache[key].Material); cache.Remove(key); }
            retired.Clear();
        }

        internal void Clear()
        {
            foreach (Paint paint in cache.Values) if (paint.Material) UnityEngine.Object.Destroy(paint.Material);
            cache.Clear();
            retired.Clear();
            shader = null;
        }
    }
}
