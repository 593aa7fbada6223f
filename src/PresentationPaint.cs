/*
 * Calls go in order: Begin, then Slot for each material index to paint, then Apply, then Restore
 * or Dispose. Begin first restores any earlier paint. It then copies the current shared materials
 * into original and painted. Slot overwrites entries of painted, and Apply assigns painted to the
 * renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BotanicOwnerDebug
{
    // Swaps a renderer's shared materials for paint materials and puts the
    // originals back afterwards. Only slots that still hold the painted
    // material are restored; if the renderer went away, nothing is written back.
    internal sealed class PresentationPaint : IDisposable
    {
        private readonly Renderer renderer;
        private Material[] original, painted;
        private bool applied;
        private readonly List<Material> current = new List<Material>();

        internal PresentationPaint(Renderer renderer) { this.renderer = renderer; }

        internal void Begin()
        {
            Restore();
            current.Clear();
            renderer.GetSharedMaterials(current);
            // The arrays are reused as long as the material count stays the same.
            if (original == null || original.Length != current.Count) { original = new Material[current.Count]; painted = new Material[current.Count]; }
            current.CopyTo(original);
            current.CopyTo(painted);
        }

        internal void Slot(int index, Material colour) { if (index >= 0 && index < painted.Length) painted[index] = colour; }

        internal void Apply() { applied = true; renderer.sharedMaterials = painted; }

        internal void Restore()
        {
            if (!applied) return;
            applied = false;
            if (!renderer) return;
            current.Clear();
            renderer.GetSharedMaterials(current);
            bool changed = false;
            // If the material count changed while painted, the loop stops at the shorter of the
            // current and painted lengths.
            for (int i = 0; i < current.Count && i < painted.Length; i++)
            {
                // Slots the game reassigned while painted are left alone.
                if (!ReferenceEquals(original[i], painted[i]) && ReferenceEquals(current[i], painted[i])) { current[i] = original[i]; changed = true; }
            }
            if (changed)
            {
                // When sizes match, original is reused as the write buffer instead of allocating a
                // new array. It is cleared just below anyway.
                if (current.Count == original.Length) { current.CopyTo(original); renderer.sharedMaterials = original; }
                else renderer.sharedMaterials = current.ToArray();
            }
            current.Clear();
            // Clearing drops the material references until the next Begin.
            Array.Clear(original, 0, original.Length);
            Array.Clear(painted, 0, painted.Length);
        }

        public void Dispose() { Restore(); current.Clear(); original = painted = null; }
    }
}
