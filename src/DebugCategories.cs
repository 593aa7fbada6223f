/*
 * Assigns each persistent network view exactly one debug category flag, or 0 when it fits none.
 * Classify tests in a fixed order, and the first match returns: loose items, characters,
 * interactive objects, physics bodies, then fixed world objects. A physics body can be the view
 * itself or whatever a tree or destructible leaves behind. A static set of function types decides
 * whether an interactive object counts. Successor follows log and spawn-on-destroy prefabs
 * recursively up to a bounded depth.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BotanicOwnerDebug
{
    internal static class DebugCategories
    {
        /// <summary>
        /// Each flag is a distinct power of two so callers can OR them into a mask, and All is
        /// 1+2+4+8+16+32.
        /// </summary>
        internal const int Interactive = 1;
        internal const int Static = 2;
        internal const int Physics = 4;
        internal const int Tamed = 8;
        internal const int Hostile = 16;
        internal const int Loose = 32;
        internal const int All = 63;

        /// <summary>
        /// Looked up for each type in a component's base-type chain, so subclasses of these types
        /// also match.
        /// </summary>
        private static readonly HashSet<Type> functions;

        static DebugCategories()
        {
            functions = new HashSet<Type>
            {
                typeof(Door), typeof(Chair), typeof(Barber), typeof(Bed), typeof(CraftingStation),
                typeof(StationExtension), typeof(Smelter), typeof(CookingStation), typeof(Fireplace),
                typeof(Beehive), typeof(SapCollector), typeof(PrivateArea), typeof(MapTable),
                typeof(WispSpawner), typeof(Container), typeof(ItemStand), typeof(ArmorStand),
                typeof(Sign), typeof(TeleportWorld), typeof(Fermenter), typeof(Incinerator),
                typeof(Trap), typeof(Turret), typeof(ShieldGenerator), typeof(Pickable),
                typeof(PickableItem), typeof(Feast), typeof(OfferingBowl), typeof(Vagon), typeof(ShipControlls)
            };
        }

        internal static int Classify(ZNetView view)
        {
            if (!view || !view.m_persistent || view.GetComponent<Projectile>())
            {
                return 0;
            }

            if (view.GetComponent<ItemDrop>())
            {
                return Loose;
            }

            Character character = view.GetComponent<Character>();
            if (character)
            {
                // Players and distant characters get 0, tamed characters get Tamed, and all others
                // get Hostile.
                return character is Player || view.m_distant ? 0 : character.IsTamed() ? Tamed : Hostile;
            }

            if (BuildingVisuals.Interactive(view))
            {
                // Interactive objects never fall through to the Physics or Static tests. They get
                // 0 if distant or if Function rejects them.
                return view.m_distant ? 0 : Function(view) ? Interactive : 0;
            }

            GameObject root = view.gameObject;
            if (BodyRoot(root) || FixedSource(root))
            {
                return Physics;
            }

            // Any other object with a Rigidbody, such as one with several bodies or a joint, gets
            // 0.
            if (root.GetComponentsInChildren<Rigidbody>(true).Length > 0)
            {
                return 0;
            }

            WearNTear wear = root.GetComponent<WearNTear>();
            Destructible destructible = root.GetComponent<Destructible>();
            // The object must be a static-position WearNTear, a tree, a mine rock, or a
            // destructible with no positive time-to-live. Even then, a WearNTear without
            // m_staticPosition gets 0.
            bool fixedSource = wear && wear.m_staticPosition || root.GetComponent<TreeBase>() ||
                root.GetComponent<MineRock>() || root.GetComponent<MineRock5>() ||
                destructible && destructible.m_ttl <= 0f;
            if (!fixedSource || wear && !wear.m_staticPosition)
            {
                return 0;
            }

            // Every component, including those on inactive children, must belong to this view and
            // must not be interactive, animate, spawning, synced, timed or a nested view,
            // otherwise the object is not Static.
            foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component || component is Interactable || component is Character || component is BaseAI ||
                    component is ItemDrop || component is Container || component is ZSyncTransform ||
                    component is TreeLog || component is SpawnArea || component is CreatureSpawner ||
                    component is SpawnSystem || (component is Destructible d && d.m_ttl > 0f) ||
                    (component is ZNetView childView && childView != view) ||
                    component.GetComponentInParent<ZNetView>(true) != view)
                {
                    return 0;
                }
            }

            return Static;
        }

        /// <summary>
        /// Returns false only when a component owned by this view is a Teleport or Vegvisir and no
        /// owned component's type or base type is in functions. For example, Vegvisir alone gives
        /// false, but Vegvisir plus Container gives true. Objects with neither component always
        /// pass.
        /// </summary>
        private static bool Function(ZNetView view)
        {
            bool functionRoot = false;
            bool disqualified = false;
            foreach (MonoBehaviour component in view.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component)
                {
                    continue;
                }

                Container container = component as Container;
                ZNetView owner = container && container.m_rootObjectOverride
                    ? container.m_rootObjectOverride
                    : component.GetComponentInParent<ZNetView>(true);
                if (owner != view)
                {
                    continue;
                }

                functionRoot |= component is Teleport || component is Vegvisir;
                // Stops walking base types once a match is found.
                for (Type type = component.GetType(); type != null && !disqualified; type = type.BaseType)
                {
                    disqualified |= functions.Contains(type);
                }
            }

            return !functionRoot || disqualified;
        }

        /// <summary>
        /// Requires a persistent, non-distant root that is not a projectile, item, character, Ship
        /// or Vagon. It must have exactly one Rigidbody in its hierarchy, sitting on the root and
        /// synced for position, rotation and velocity, with no Joint and no other ZNetView beneath
        /// it.
        /// </summary>
        private static bool BodyRoot(GameObject root)
        {
            if (!root || root.GetComponent<Projectile>() || root.GetComponent<ItemDrop>() ||
                root.GetComponent<Character>() || root.GetComponent<Ship>() || root.GetComponent<Vagon>())
            {
                return false;
            }

            ZNetView view = root.GetComponent<ZNetView>();
            if (!view || !view.m_persistent || view.m_distant)
            {
                return false;
            }

            Rigidbody body = root.GetComponent<Rigidbody>();
            ZSyncTransform sync = root.GetComponent<ZSyncTransform>();
            if (!body || !sync || !sync.m_syncPosition || !sync.m_syncRotation || !sync.m_syncBodyVelocity ||
                root.GetComponentsInChildren<Rigidbody>(true).Length != 1 ||
                root.GetComponentInChildren<Joint>(true))
            {
                return false;
            }

            foreach (ZNetView child in root.GetComponentsInChildren<ZNetView>(true))
            {
                if (child != view)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Depths 0 through 8 are explored, so a chain of at most nine prefabs is followed.
        /// Self-references are skipped, and a null prefab returns false.
        /// </summary>
        private static bool Successor(GameObject root, int depth)
        {
            if (!root || depth > 8 || root.GetComponent<Projectile>() || root.GetComponent<ItemDrop>() ||
                root.GetComponent<Character>())
            {
                return false;
            }

            if (BodyRoot(root))
            {
                return true;
            }

            TreeBase tree = root.GetComponent<TreeBase>();
            if (tree && tree.m_logPrefab && !object.ReferenceEquals(tree.m_logPrefab, root) &&
                Successor(tree.m_logPrefab, depth + 1))
            {
                return true;
            }

            Destructible destructible = root.GetComponent<Destructible>();
            return destructible && destructible.m_ttl <= 0f && destructible.m_spawnWhenDestroyed &&
                !object.ReferenceEquals(destructible.m_spawnWhenDestroyed, root) &&
                Successor(destructible.m_spawnWhenDestroyed, depth + 1);
        }

        /// <summary>
        /// Applies only when the object itself has no Rigidbody. It returns true when a tree's log
        /// prefab, or a non-timed destructible's spawn prefab, eventually leads to a body root, so
        /// such sources are classed as Physics.
        /// </summary>
        private static bool FixedSource(GameObject root)
        {
            if (root.GetComponentInChildren<Rigidbody>(true))
            {
                return false;
            }

            TreeBase tree = root.GetComponent<TreeBase>();
            Destructible destructible = root.GetComponent<Destructible>();
            return tree && Successor(tree.m_logPrefab, 0) ||
                destructible && destructible.m_ttl <= 0f && Successor(destructible.m_spawnWhenDestroyed, 0);
        }
    }
}
