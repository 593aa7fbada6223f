/*
 * Keeps a colour overlay of networked objects, tinted by owner, over the main camera's image.
 * Harmony hooks report new instances, destroyed or reset views, owner changes, equipment changes
 * and shutdown. Add and Remove then keep entries, and the renderers each entry owns, up to date,
 * and queue ids in the changed and models sets. On each pre-render, Draw drains those queues and
 * rebuilds the legend at most once a second. It then tints each eligible renderer in one of two
 * ways: through a command buffer, or by swapping a presenting mob's material slots until the
 * post-render hook or the next Draw restores them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BotanicOwnerDebug
{
    internal sealed class DebugView : IDisposable
    {
        /// <summary>
        /// UnpatchSelf removes only the patches registered under this id, both when the constructor
        /// fails and in Dispose.
        /// </summary>
        private readonly Harmony hooks = new Harmony("botanic.owner.debug");
        /// <summary>
        /// Entries are keyed by ZDO id, and byView maps back from the view so Remove can find an
        /// entry when a hook hands it only the view.
        /// </summary>
        private readonly Dictionary<ZDOID, Entry> entries = new Dictionary<ZDOID, Entry>();
        private readonly Dictionary<ZNetView, ZDOID> byView = new Dictionary<ZNetView, ZDOID>();
        /// <summary>
        /// Every tracked renderer is in parts. interactiveParts holds the subset belonging to mobs
        /// or interactive objects, and mobParts holds mobs only. Draw iterates one of the three,
        /// and ReleasePart removes a renderer from all of them.
        /// </summary>
        private readonly Dictionary<Renderer, Part> parts = new Dictionary<Renderer, Part>();
        private readonly Dictionary<Renderer, Part> interactiveParts = new Dictionary<Renderer, Part>();
        private readonly Dictionary<Renderer, Part> mobParts = new Dictionary<Renderer, Part>();
        /// <summary>
        /// Reads the scene's private instance registry through the dynamic method built in the
        /// constructor.
        /// </summary>
        private readonly Func<ZNetScene, Dictionary<ZDO, ZNetView>> instances;
        private ZDOMan world;
        private ZNetScene scene;
        private ZNet network;
        private Camera camera;
        private CommandBuffer commands;
        private bool interactiveOnly;
        private bool mobsOnly;
        private bool testMode;
        /// <summary>
        /// A value of -1 means no category filter. Any value of zero or more is a bit mask that is
        /// ANDed with Entry.Category.
        /// </summary>
        private int categories = -1;
        /// <summary>
        /// Paints applied during the current frame. RestorePresentation reverts and empties this
        /// list.
        /// </summary>
        private readonly List<PresentationPaint> presentationPaint = new List<PresentationPaint>();
        /// <summary>
        /// Ids whose owner must be resolved again. Add and the owner hooks fill it, UpdateEntries
        /// drains it, and Context refills it with every id when the server id changes.
        /// </summary>
        private readonly HashSet<ZDOID> changed = new HashSet<ZDOID>();
        /// <summary>
        /// Ids whose renderers must be rescanned, filled by Add and ModelsChanged and drained by
        /// UpdateEntries.
        /// </summary>
        private readonly HashSet<ZDOID> models = new HashSet<ZDOID>();
        /// <summary>
        /// Scratch collections reused across calls; each is cleared after use and again by Clear.
        /// </summary>
        private readonly List<ZDOID> retiredEntries = new List<ZDOID>();
        private readonly List<Renderer> retiredParts = new List<Renderer>();
        private readonly HashSet<Renderer> seen = new HashSet<Renderer>();
        private readonly List<Material> sourceMaterials = new List<Material>();
        private readonly List<Surface> surfaces = new List<Surface>();
        private readonly Dictionary<long, string> names = new Dictionary<long, string>();
        private readonly NativeColours colours = new NativeColours();
        /// <summary>
        /// Unscaled time at which Refresh runs next. Setting it to 0 forces a refresh on the next
        /// Draw.
        /// </summary>
        private float nextRefresh;
        private float maxSqrDistance;
        /// <summary>
        /// The owner id treated as the server: this session's id when hosting, the ready server
        /// peer's uid as a client, otherwise 0.
        /// </summary>
        private long server;
        /// <summary>
        /// Advanced once per Draw and compared with Entry.CheckedFrame, so an object with several
        /// renderers is validated only once per frame.
        /// </summary>
        private int frame;
        internal readonly List<KeyValuePair<OwnerKey, string>> Legend =
            new List<KeyValuePair<OwnerKey, string>>();
        internal readonly string Note = "Players, effects and clusters excluded";
        internal string ModeLabel
        {
            get
            {
                return mobsOnly
                    ? "Mobs only"
                    : interactiveOnly
                        ? "Mobs + interactive objects"
                        : "All objects and mobs";
            }
        }
        /// <summary>
        /// Counts renderers rather than objects, taken from the map matching the current mode.
        /// </summary>
        internal int TrackedCount
        {
            get
            {
                return mobsOnly
                    ? mobParts.Count
                    : interactiveOnly
                        ? interactiveParts.Count
                        : parts.Count;
            }
        }
        /// <summary>
        /// Number of renderers tinted in the latest Draw; it is reset to 0 before the context
        /// checks.
        /// </summary>
        internal int PaintedCount { get; private set; }
        private readonly Plane[] planes = new Plane[6];

        /// <summary>
        /// One record per renderer. Surfaces lists the material slots to tint, and Paint is created
        /// only when the owning mob is presenting.
        /// </summary>
        private sealed class Part
        {
            internal Renderer Renderer;
            internal Entry Entry;
            internal Surface[] Surfaces;
            internal PresentationPaint Paint;
        }

        /// <summary>
        /// One record per networked object. Live, CheckedFrame, Phase and Presenting are refreshed
        /// at most once per frame in Draw, and Parts holds the renderers this object owns.
        /// </summary>
        private sealed class Entry
        {
            internal ZDO Data;
            internal ZNetView View;
            internal OwnerKey Owner;
            internal bool Mob;
            internal bool Interactive;
            internal bool Live;
            internal int CheckedFrame;
            internal int Category;
            internal int Phase;
            internal Character Actor;
            internal bool Presenting;
            internal readonly HashSet<Renderer> Parts = new HashSet<Renderer>();
        }

        /// <summary>
        /// A material slot index paired with a cull mode clamped to 0–2, which is passed to
        /// colours.Get with the owner key.
        /// </summary>
        private struct Surface
        {
            internal int Index;
            internal int Cull;
        }

        /// <summary>
        /// Emits IL that loads the private m_instances field from its ZNetScene argument. It throws
        /// NotSupportedException if that field is absent or has another type. If any of the three
        /// hook classes fails to patch, every patch under this id is removed before the exception
        /// is rethrown.
        /// </summary>
        internal DebugView()
        {
            var field = typeof(ZNetScene).GetField("m_instances", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null || field.FieldType != typeof(Dictionary<ZDO, ZNetView>))
                throw new NotSupportedException("Native instance registry changed.");
            var method = new DynamicMethod("BotanicDebugInstances", field.FieldType,
                new[] { typeof(ZNetScene) }, typeof(DebugView).Module, true);
            var generator = method.GetILGenerator();
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Ldfld, field);
            generator.Emit(OpCodes.Ret);
            instances = (Func<ZNetScene, Dictionary<ZDO, ZNetView>>)method
                .CreateDelegate(typeof(Func<ZNetScene, Dictionary<ZDO, ZNetView>>));
            try
            {
                hooks.CreateClassProcessor(typeof(DebugHooks)).Patch();
                hooks.CreateClassProcessor(typeof(RenderHooks)).Patch();
                hooks.CreateClassProcessor(typeof(RenderRestoreHooks)).Patch();
            }
            catch { hooks.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Returns false while there is no client-side session: no ZNet, a dedicated server, or no
        /// scene or ZDOMan. When any of the three singletons is a new instance, all state is
        /// cleared and every instance already in the scene registry is added again. A change of
        /// server id queues every entry for owner resolution and forces a legend refresh.
        /// </summary>
        private bool Context()
        {
            if (!ZNet.instance || ZNet.instance.IsDedicated()
                || !ZNetScene.instance || ZDOMan.instance == null) return false;
            if (!ReferenceEquals(world, ZDOMan.instance)
                || !ReferenceEquals(scene, ZNetScene.instance)
                || !ReferenceEquals(network, ZNet.instance))
            {
                Clear();
                world = ZDOMan.instance;
                scene = ZNetScene.instance;
                network = ZNet.instance;
                foreach (var item in instances(scene)) Add(item.Key, item.Value);
            }
            var peer = network.GetServerPeer();
            long id = network.IsServer() ? ZDOMan.GetSessionID() : peer != null && peer.IsReady() ? peer.m_uid : 0;
            if (server != id)
            {
                server = id;
                foreach (var zdo in entries.Keys) changed.Add(zdo);
                nextRefresh = 0f;
            }
            return true;
        }

        /// <summary>
        /// Rejects null data, invalid or ineligible views, views bound to another ZDO, and ids that
        /// are none. If the view was mapped to a different id, that mapping is dropped first. A
        /// tracked id with the same data and view is a no-op; otherwise the old entry is replaced.
        /// The new id is queued in both changed and models, so the next UpdateEntries resolves its
        /// owner and scans its renderers.
        /// </summary>
        internal void Add(ZDO data, ZNetView view)
        {
            if (data == null || !BuildingVisuals.Eligible(view) || !view.IsValid()
                || !ReferenceEquals(view.GetZDO(), data) || data.m_uid.IsNone()) return;
            ZDOID mapped;
            if (byView.TryGetValue(view, out mapped) && !mapped.Equals(data.m_uid)) Remove(view);
            Entry entry;
            if (entries.TryGetValue(data.m_uid, out entry))
            {
                if (ReferenceEquals(entry.Data, data) && ReferenceEquals(entry.View, view)) return;
                Remove(entry.View);
            }
            entries.Add(data.m_uid, new Entry { Data = data, View = view, Mob = view.GetComponent<Character>() != null });
            byView[view] = data.m_uid;
            changed.Add(data.m_uid);
            models.Add(data.m_uid);
        }

        /// <summary>
        /// Both queues always drop the id. The entry and its renderers are released only while the
        /// entry still points at this view, so a stale view cannot delete a newer entry with the
        /// same id.
        /// </summary>
        internal void Remove(ZNetView view)
        {
            ZDOID id;
            if (!byView.TryGetValue(view, out id)) return;
            byView.Remove(view);
            changed.Remove(id);
            models.Remove(id);
            Entry entry;
            if (entries.TryGetValue(id, out entry) && ReferenceEquals(entry.View, view))
            {
                foreach (var renderer in entry.Parts) ReleasePart(renderer);
                entries.Remove(id);
            }
        }

        /// <summary>
        /// Disposes any presentation paint and removes the renderer from all three maps. Removing
        /// it from the entry's Parts is left to the caller.
        /// </summary>
        private void ReleasePart(Renderer renderer)
        {
            Part part;
            if (parts.TryGetValue(renderer, out part) && part.Paint != null) part.Paint.Dispose();
            parts.Remove(renderer);
            interactiveParts.Remove(renderer);
            mobParts.Remove(renderer);
        }

        /// <summary>
        /// Queues only ids that are tracked while world is still the current ZDOMan, so ZDOs from
        /// an ended session are ignored.
        /// </summary>
        internal void Changed(ZDO data)
        {
            if (data != null && world != null && ReferenceEquals(world, ZDOMan.instance)
                && entries.ContainsKey(data.m_uid)) changed.Add(data.m_uid);
        }

        /// <summary>
        /// Finds the nearest ZNetView above the component and queues its id for a rescan if that
        /// view is tracked.
        /// </summary>
        internal void ModelsChanged(Component source)
        {
            if (!source) return;
            var view = source.GetComponentInParent<ZNetView>();
            ZDOID id;
            if (view && byView.TryGetValue(view, out id)) models.Add(id);
        }

        /// <summary>
        /// An entry counts as live only if its view exists and is valid, is still bound to the same
        /// ZDO, that ZDO is valid, and the world returns that exact instance for the id.
        /// </summary>
        private bool Valid(ZDOID id, Entry entry)
        {
            return entry.View && entry.View.IsValid()
                && ReferenceEquals(entry.View.GetZDO(), entry.Data) && entry.Data.IsValid()
                && ReferenceEquals(world.GetZDO(id), entry.Data);
        }

        /// <summary>
        /// Refreshes the entry's category, actor and interactive flag, then walks all child
        /// renderers, including inactive ones. It keeps only mesh and skinned mesh renderers whose
        /// nearest ZNetView is this entry's. Renderers found earlier but missing from this pass are
        /// released at the end.
        /// </summary>
        private void Scan(Entry entry)
        {
            entry.Category = TmlDebug.Category(entry.View);
            entry.Actor = entry.View.GetComponent<Character>();
            entry.Interactive = !entry.Mob && BuildingVisuals.Interactive(entry.View);
            seen.Clear();
            var ownItem = entry.View.GetComponent<ItemDrop>();
            foreach (var renderer in entry.View.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                    || renderer.GetComponentInParent<ZNetView>() != entry.View) continue;
                var item = renderer.GetComponentInParent<ItemDrop>();
                var actor = renderer.GetComponentInParent<Character>();
                // Because && binds tighter than ||, a renderer is skipped if it sits under a
                // different ItemDrop than the object's own, under any Player, or under a Character
                // other than the entry's actor.
                if (item && item != ownItem || actor is Player || actor && !ReferenceEquals(actor, entry.Actor)) continue;
                seen.Add(renderer);
                entry.Parts.Add(renderer);
                sourceMaterials.Clear();
                renderer.GetSharedMaterials(sourceMaterials);
                surfaces.Clear();
                for (int i = 0; i < sourceMaterials.Count; i++)
                {
                    var material = sourceMaterials[i];
                    if (!BuildingVisuals.Tintable(material)) continue;
                    // Materials without _Cull default to 2, and values outside 0–2 are forced to
                    // 2. For example, _Cull 5 becomes 2.
                    int cull = material.HasProperty("_Cull") ? material.GetInt("_Cull") : 2;
                    if (cull < 0 || cull > 2) cull = 2;
                    surfaces.Add(new Surface { Index = i, Cull = cull });
                }
                sourceMaterials.Clear();
                Part part;
                if (!parts.TryGetValue(renderer, out part))
                {
                    part = new Part { Renderer = renderer, Entry = entry };
                    parts.Add(renderer, part);
                }
                // The existing array is kept when every slot index and cull value match in order.
                // For example, old [0/2, 2/0] against new [0/2, 2/0] allocates nothing.
                bool unchanged = part.Surfaces != null && part.Surfaces.Length == surfaces.Count;
                for (int i = 0; unchanged && i < surfaces.Count; i++)
                    unchanged = part.Surfaces[i].Index == surfaces[i].Index
                        && part.Surfaces[i].Cull == surfaces[i].Cull;
                if (!unchanged) part.Surfaces = surfaces.ToArray();
                // Mode membership is rewritten on every scan, so it follows the current
                // Interactive and Mob flags.
                if (entry.Mob || entry.Interactive) interactiveParts[renderer] = part;
                else interactiveParts.Remove(renderer);
                if (entry.Mob) mobParts[renderer] = part;
                else mobParts.Remove(renderer);
            }
            // Unseen renderers are collected first because entry.Parts cannot change while it is
            // being enumerated.
            retiredParts.Clear();
            foreach (var renderer in entry.Parts) if (!seen.Contains(renderer)) retiredParts.Add(renderer);
            foreach (var renderer in retiredParts) { ReleasePart(renderer); entry.Parts.Remove(renderer); }
            seen.Clear();
            retiredParts.Clear();
            surfaces.Clear();
        }

        /// <summary>
        /// Passes OwnerKey.Resolve three things: whether the ZDO is valid and is the world's
        /// current instance, its owner (0 for null), and the server id.
        /// </summary>
        private OwnerKey Resolve(ZDO data)
        {
            return OwnerKey.Resolve(data != null && data.IsValid()
                && ReferenceEquals(world.GetZDO(data.m_uid), data),
                data == null ? 0 : data.GetOwner(), server);
        }

        /// <summary>
        /// Rebuilds the player name map and the legend. A player whose character id has not arrived
        /// gets a legend row under the unresolved key. The server, owner-0 and unresolved keys are
        /// always listed. Entries that fail Valid are removed. Outside test mode, owners of entries
        /// passing the current filter are listed, and mob entries are rescanned on every refresh.
        /// </summary>
        private void Refresh(int seed)
        {
            names.Clear();
            Legend.Clear();
            var visible = new HashSet<OwnerKey>();
            foreach (var info in network.GetPlayerList())
            {
                string name = string.IsNullOrEmpty(info.m_name) ? "Player" : info.m_name;
                if (info.m_characterID.IsNone() || info.m_characterID.UserID == 0)
                {
                    Legend.Add(new KeyValuePair<OwnerKey, string>(
                        OwnerKey.Resolve(false, 0, server), name + " (owner ID loading)"));
                    continue;
                }
                long uid = info.m_characterID.UserID;
                names[uid] = name;
                var key = OwnerKey.Resolve(true, uid, server);
                OwnerColour.Get(key, seed);
                visible.Add(key);
            }
            visible.Add(OwnerKey.Resolve(true, server, server));
            visible.Add(OwnerKey.Resolve(true, 0, server));
            visible.Add(OwnerKey.Resolve(false, 0, server));
            retiredEntries.Clear();
            foreach (var item in entries)
            {
                var entry = item.Value;
                if (!Valid(item.Key, entry)) { retiredEntries.Add(item.Key); continue; }
                // The category mask wins when one is set. Otherwise mobs-only mode requires a mob,
                // interactive mode requires a mob or interactive object, and the default mode
                // accepts everything.
                if (!testMode && (categories >= 0 ? (entry.Category & categories) != 0
                    : mobsOnly ? entry.Mob : !interactiveOnly || entry.Mob || entry.Interactive))
                    visible.Add(entry.Owner);
                if (entry.Mob) Scan(entry);
            }
            // Removal is deferred because entries cannot change during enumeration.
            foreach (var id in retiredEntries) Remove(entries[id].View);
            retiredEntries.Clear();
            foreach (var key in visible)
            {
                string label;
                if (key.Kind == OwnerKind.Server) label = "Server";
                else if (key.Kind == OwnerKind.Unowned) label = "Unowned";
                else if (key.Kind == OwnerKind.Unknown) label = "Unknown owner / missing ZDO";
                else label = (names.TryGetValue(key.Uid, out string found) ? found : "Owner") + " [" + key.Uid + "]";
                Legend.Add(new KeyValuePair<OwnerKey, string>(key, label));
            }
            Legend.Sort(CompareOwners);
            nextRefresh = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Drains changed first, re-resolving owners of live entries and removing dead ones. It
        /// then drains models, rescanning only entries that are still tracked and valid; removed
        /// ids were already dropped from models by Remove.
        /// </summary>
        private void UpdateEntries()
        {
            retiredEntries.Clear();
            foreach (var id in changed)
            {
                Entry entry;
                if (!entries.TryGetValue(id, out entry)) continue;
                if (!Valid(id, entry)) retiredEntries.Add(id);
                else entry.Owner = Resolve(entry.Data);
            }
            foreach (var id in retiredEntries) Remove(entries[id].View);
            retiredEntries.Clear();
            changed.Clear();
            Entry model;
            foreach (var id in models) if (entries.TryGetValue(id, out model) && Valid(id, model)) Scan(model);
            models.Clear();
        }

        /// <summary>
        /// Sorts by owner kind, then uid, then label using ordinal comparison, so rows with the
        /// same key stay in a stable order.
        /// </summary>
        private static int CompareOwners(KeyValuePair<OwnerKey, string> left, KeyValuePair<OwnerKey, string> right)
        {
            int kind = left.Key.Kind.CompareTo(right.Key.Kind);
            if (kind != 0) return kind;
            int value = left.Key.Uid.CompareTo(right.Key.Uid);
            return value == 0 ? StringComparer.Ordinal.Compare(left.Value, right.Value) : value;
        }

        /// <summary>
        /// Does nothing when already attached to this camera. Otherwise it drops the old buffer and
        /// adds a fresh one at BeforeImageEffects.
        /// </summary>
        private void Attach(Camera next)
        {
            if (ReferenceEquals(camera, next) && commands != null) return;
            Detach();
            camera = next;
            commands = new CommandBuffer { name = "BotanicOwnerDebugOnly" };
            camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, commands);
        }

        /// <summary>
        /// The field is cleared before removal. Even if RemoveCommandBuffer throws, the camera is
        /// forgotten and the buffer released.
        /// </summary>
        private void Detach()
        {
            var buffer = commands;
            commands = null;
            try
            {
                if (camera && buffer != null) camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, buffer);
            }
            finally { camera = null; if (buffer != null) buffer.Release(); }
        }
        /// <summary>
        /// Runs for every camera's pre-render. It first reverts the previous frame's material
        /// swaps, then ignores any camera that is not Camera.main, detaching if the buffer lived on
        /// that camera. Changes to the category, test or mode settings force a legend refresh. The
        /// buffer is cleared every frame, so only this frame's draws remain in it.
        /// </summary>
        internal void Draw(int seed, float strength, float distance, bool onlyInteractive = false, bool onlyMobs = false, Camera renderingCamera = null, int selectedCategories = -1, bool test = false)
        {
            RestorePresentation();
            Camera displayCamera = Camera.main;
            if (renderingCamera && !ReferenceEquals(renderingCamera, displayCamera))
            {
                if (ReferenceEquals(renderingCamera, camera)) Detach();
                return;
            }
            PaintedCount = 0;
            // Without a session, all tracked state is dropped.
            if (!Context()) { Clear(); return; }
            if (!displayCamera) { Detach(); return; }
            if (categories != selectedCategories || testMode != test)
            {
                categories = selectedCategories;
                testMode = test;
                nextRefresh = 0f;
            }
            if (interactiveOnly != onlyInteractive || mobsOnly != onlyMobs)
            {
                interactiveOnly = onlyInteractive;
                mobsOnly = onlyMobs;
                nextRefresh = 0f;
            }
            Attach(displayCamera);
            commands.Clear();
            // Distance is compared squared: 50 becomes 2500.
            maxSqrDistance = distance * distance;
            colours.Configure(seed, strength);
            frame++;
            UpdateEntries();
            if (Time.unscaledTime >= nextRefresh) Refresh(seed);
            GeometryUtility.CalculateFrustumPlanes(camera, planes);
            Vector3 cameraPosition = camera.transform.position;
            // Test mode always iterates mobParts, whatever the display mode.
            foreach (var item in testMode || mobsOnly ? mobParts
                : interactiveOnly ? interactiveParts : parts)
            {
                var part = item.Value;
                // Non-mob parts are filtered by their scanned category here. Mob categories are
                // checked after the per-frame update below, because that update can change them.
                if (!testMode && categories >= 0 && !part.Entry.Mob && (part.Entry.Category & categories) == 0)
                    continue;
                var renderer = part.Renderer;
                // Skips disabled renderers, renderers with no tintable slot, forced-off, inactive
                // or not-visible renderers, and shadow-only renderers.
                if (!renderer || !renderer.enabled || part.Surfaces.Length == 0
                    || renderer.forceRenderingOff) continue;
                if (!renderer.gameObject.activeInHierarchy || !renderer.isVisible
                    || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                var bounds = renderer.bounds;
                int layer = renderer.gameObject.layer;
                // The camera's culling mask must include the renderer's layer.
                if ((camera.cullingMask & (1 << layer)) == 0) continue;
                if ((bounds.center - cameraPosition).sqrMagnitude > maxSqrDistance) continue;
                if (!GeometryUtility.TestPlanesAABB(planes, bounds)) continue;
                var entry = part.Entry;
                // These checks run once per entry per frame, however many of its renderers pass
                // the filters.
                if (entry.CheckedFrame != frame)
                {
                    entry.Live = Valid(entry.Data.m_uid, entry);
                    entry.CheckedFrame = frame;
                    // While filtering by category, an actor's category becomes Tamed or Hostile
                    // depending on IsTamed.
                    if (categories >= 0 && entry.Actor)
                        entry.Category = entry.Actor.IsTamed() ? DebugCategories.Tamed : DebugCategories.Hostile;
                    // Phase is -1 outside test mode and for non-mobs, and test mode skips entries
                    // with a negative phase.
                    entry.Phase = testMode && entry.Mob ? TmlDebug.Phase(entry.Data) : -1;
                    entry.Presenting = entry.Mob && TmlDebug.Presenting(entry.Data);
                }
                if (!entry.Live || (testMode ? entry.Phase < 0
                    : categories >= 0 && (entry.Category & categories) == 0)) continue;
                // Phases 2 and above map onto owner kinds from OldOwner + phase, so phase 2 uses
                // Playback.
                var key = testMode && entry.Phase >= 2
                    ? new OwnerKey { Kind = OwnerKind.OldOwner + entry.Phase }
                    : entry.Owner;
                // A presenting mob is tinted through its own material slots. Its paint is recorded
                // so RestorePresentation can revert it after the render. All other renderers get
                // an extra DrawRenderer per tinted slot, using shader pass 0, in the command
                // buffer.
                if (entry.Presenting)
                {
                    if (part.Paint == null) part.Paint = new PresentationPaint(renderer);
                    presentationPaint.Add(part.Paint);
                    part.Paint.Begin();
                    foreach (var surface in part.Surfaces)
                        part.Paint.Slot(surface.Index, colours.Get(key, surface.Cull));
                    part.Paint.Apply();
                }
                else foreach (var surface in part.Surfaces)
                    commands.DrawRenderer(renderer, colours.Get(key, surface.Cull), surface.Index, 0);
                PaintedCount++;
            }
            // Called once, after every colour for this frame has been requested.
            colours.Sweep();
        }

        /// <summary>
        /// Reverts and disposes every paint, detaches the buffer, and forgets the session
        /// singletons. The next successful Context then re-adds every scene instance.
        /// </summary>
        internal void Clear()
        {
            RestorePresentation();
            foreach (var item in parts.Values) if (item.Paint != null) item.Paint.Dispose();
            Detach();
            colours.Clear();
            entries.Clear();
            byView.Clear();
            parts.Clear();
            interactiveParts.Clear();
            mobParts.Clear();
            changed.Clear();
            models.Clear();
            retiredEntries.Clear();
            retiredParts.Clear();
            seen.Clear();
            sourceMaterials.Clear();
            surfaces.Clear();
            names.Clear();
            Legend.Clear();
            world = null;
            scene = null;
            network = null;
            server = 0;
            nextRefresh = 0;
            PaintedCount = 0;
        }

        /// <summary>
        /// Unpatching comes first so no hook re-adds state after Clear, and Clear still runs if
        /// unpatching throws.
        /// </summary>
        public void Dispose()
        {
            try { hooks.UnpatchSelf(); }
            finally { Clear(); }
        }

        /// <summary>
        /// The list is emptied in finally, so a paint whose Restore throws is not attempted again.
        /// </summary>
        internal void RestorePresentation()
        {
            try
            {
                foreach (var paint in presentationPaint) paint.Restore();
            }
            finally { presentationPaint.Clear(); }
        }
    }

    /// <summary>
    /// Runs after every other postfix on pre-render and hands the rendering camera to the plugin.
    /// </summary>
    [HarmonyPatch(typeof(Camera), "FireOnPreRender")]
    internal static class RenderHooks
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void After(Camera __0)
        {
            var plugin = Plugin.Instance;
            if (!ReferenceEquals(plugin, null)) plugin.Render(__0);
        }
    }

    /// <summary>
    /// Runs before other prefixes on post-render, so the material swaps last only for this camera's
    /// render.
    /// </summary>
    [HarmonyPatch(typeof(Camera), "FireOnPostRender")]
    internal static class RenderRestoreHooks
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Before()
        {
            var plugin = Plugin.Instance;
            if (!ReferenceEquals(plugin, null) && plugin.View != null) plugin.View.RestorePresentation();
        }
    }

    [HarmonyPatch]
    internal static class DebugHooks
    {
        /// <summary>
        /// The six core targets are always yielded. Equipment methods are yielded only when they
        /// are found.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZNetScene), "AddInstance");
            yield return AccessTools.Method(typeof(ZNetView), "ResetZDO");
            yield return AccessTools.Method(typeof(ZNetView), "OnDestroy");
            yield return AccessTools.Method(typeof(ZDO), "SetOwnerInternal");
            yield return AccessTools.PropertySetter(typeof(ZDO), "OwnerRevision");
            yield return AccessTools.Method(typeof(ZNet), "Shutdown");
            foreach (string name in new[] { "AttachItem", "AttachArmor", "AttachBackItem", "SetRightItemVisual" })
            {
                var method = AccessTools.Method(typeof(VisEquipment), name);
                if (method != null) yield return method;
            }
        }

        /// <summary>
        /// Runs before the original. ResetZDO and OnDestroy remove their view while it still maps
        /// to its id, and ZNet.Shutdown clears all state. Exceptions are swallowed so the game
        /// method still runs.
        /// </summary>
        [HarmonyPrefix]
        private static void Before(object __instance, MethodBase __originalMethod)
        {
            var view = Plugin.Instance ? Plugin.Instance.View : null;
            if (view == null) return;
            try
            {
                if (__instance is ZNetView) view.Remove((ZNetView)__instance);
                else if (__originalMethod.Name == "Shutdown") view.Clear();
            }
            catch { }
        }

        /// <summary>
        /// AddInstance registers the view it was given, an owner change queues its ZDO, and an
        /// equipment change rescans the models. Exceptions are swallowed as in the prefix.
        /// </summary>
        [HarmonyPostfix]
        private static void After(object __instance, object[] __args)
        {
            var view = Plugin.Instance ? Plugin.Instance.View : null;
            if (view == null) return;
            try
            {
                // AddInstance takes the ZDO first and the view second. An argument of any other
                // type becomes null, and Add rejects it.
                if (__instance is ZNetScene) view.Add(__args[0] as ZDO, __args[1] as ZNetView);
                else if (__instance is ZDO) view.Changed((ZDO)__instance);
                else if (__instance is VisEquipment) view.ModelsChanged((VisEquipment)__instance);
            }
            catch { }
        }
    }
}
