/*
 * Decides which networked objects, and which of their materials, qualify for visual treatment,
 * using only static, stateless checks. Eligible filters a ZNetView by persistence, by whether a
 * player, item or character owns it, and by whether it is destructible, physical, or a nearby
 * piece or interactive object. Interactive is also used by DebugCategories.Classify. Solid and
 * Tintable read a material's render queue, RenderType tag, blend properties and shader name so
 * that only opaque, non-effect materials pass, and Tintable adds depth-write and colour checks on
 * top.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BotanicOwnerDebug
{
    internal static class BuildingVisuals
    {
        /// <summary>
        /// A view nested under an ItemDrop passes only if it is that item's own view. Characters
        /// pass only when not distant, and other views nested inside a character always fail.
        /// </summary>
        internal static bool Eligible(ZNetView view)
        {
            if (!view || !view.m_persistent || view.GetComponentInParent<Player>())
            {
                return false;
            }

            ItemDrop item = view.GetComponentInParent<ItemDrop>();
            if (item && item.GetComponent<ZNetView>() != view)
            {
                return false;
            }

            if (view.GetComponent<Character>())
            {
                return !view.m_distant;
            }

            if (view.GetComponentInParent<Character>())
            {
                return false;
            }

            bool destructible = view.GetComponent<IDestructible>() != null;
            bool physics = view.GetComponent<Rigidbody>();
            // Because && binds tighter than ||, destructible or Rigidbody objects pass at any
            // distance, while pieces, WearNTear objects and interactive objects must also be
            // non-distant.
            return destructible || physics || !view.m_distant &&
                (view.GetComponent<Piece>() || view.GetComponent<WearNTear>() || Interactive(view));
        }

        /// <summary>
        /// An Interactable counts only when its owning view is this one. A component under a nested
        /// ZNetView belongs to that nested view instead.
        /// </summary>
        internal static bool Interactive(ZNetView view)
        {
            if (view.GetComponent<ItemDrop>())
            {
                return true;
            }

            foreach (MonoBehaviour component in view.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component || !(component is Interactable))
                {
                    continue;
                }

                Container container = component as Container;
                // A Container with m_rootObjectOverride set is credited to the override's view, so
                // a redirected container makes its override root interactive rather than its
                // parent.
                ZNetView owner = container && container.m_rootObjectOverride
                    ? container.m_rootObjectOverride
                    : component.GetComponentInParent<ZNetView>(true);
                if (owner == view)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects a material as soon as any opaque-looking signal fails. A render queue at or
        /// above AlphaTest excludes alpha-tested and transparent materials, and a missing
        /// RenderType tag is accepted.
        /// </summary>
        internal static bool Solid(Material source)
        {
            if (!source || !source.shader || source.renderQueue >= (int)RenderQueue.AlphaTest)
            {
                return false;
            }

            string tag = source.GetTag("RenderType", false, string.Empty);
            if (!string.IsNullOrEmpty(tag) && !string.Equals(tag, "Opaque", System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (source.HasProperty("_Mode") && source.GetFloat("_Mode") != 0f)
            {
                return false;
            }

            // Blend factors One and Zero are the opaque pair, so any other source or destination
            // factor marks the material as blended.
            if (source.HasProperty("_SrcBlend") && source.GetInt("_SrcBlend") != (int)BlendMode.One)
            {
                return false;
            }

            if (source.HasProperty("_DstBlend") && source.GetInt("_DstBlend") != (int)BlendMode.Zero)
            {
                return false;
            }

            return !EffectShader(source.shader.name);
        }

        /// <summary>
        /// The comparison is case-insensitive and uses prefixes and substrings. For example, a
        /// shader named "Custom/FireFlame" matches "flame" and is treated as an effect.
        /// </summary>
        private static bool EffectShader(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // A null or empty shader name counts as an effect, so Solid rejects that material.
                return true;
            }

            return name.StartsWith("Hidden/", System.StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("UI/", System.StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Skybox/", System.StringComparison.OrdinalIgnoreCase) ||
                Contains(name, "particle") || Contains(name, "effect") || Contains(name, "vfx") ||
                Contains(name, "billboard") || Contains(name, "distort") || Contains(name, "glow") ||
                Contains(name, "halo") || Contains(name, "flare") || Contains(name, "TextMeshPro") ||
                Contains(name, "smoke") || Contains(name, "fog") || Contains(name, "cloud") ||
                Contains(name, "beam") || Contains(name, "flame") || Contains(name, "depthonly") ||
                Contains(name, "invisible");
        }

        private static bool Contains(string value, string token)
        {
            return value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Requires Solid, then rejects materials whose _ZWrite is 0. Materials without _Color are
        /// accepted.
        /// </summary>
        internal static bool Tintable(Material source)
        {
            if (!Solid(source))
            {
                return false;
            }

            if (source.HasProperty("_ZWrite") && source.GetInt("_ZWrite") == 0)
            {
                return false;
            }

            if (!source.HasProperty("_Color"))
            {
                return true;
            }

            Color color = source.GetColor("_Color");
            // A NaN alpha fails the a > 0f test, so the colour must have a positive finite alpha
            // and finite, non-NaN RGB channels.
            return color.a > 0f && !float.IsInfinity(color.a) && !float.IsNaN(color.r) &&
                !float.IsNaN(color.g) && !float.IsNaN(color.b) && !float.IsInfinity(color.r) &&
                !float.IsInfinity(color.g) && !float.IsInfinity(color.b);
        }
    }
}
