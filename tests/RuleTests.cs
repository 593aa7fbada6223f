/*
 * Tests the plugin's rules one at a time on hand-built objects rather than the loaded world. The
 * rules covered are how a ZNetView is classified and which views count as building visuals, which
 * materials are solid or tintable, and how colours are assigned per owner and seed. Also covered
 * are owner resolution, reflection binding to a companion TooManyLags API, the per-owner material
 * cache, and putting painted slots back. The OwnerDebugApi declared here stands in the companion's
 * place, so TmlDebug.Bind can be pointed at this assembly. Every GameObject made here is recorded
 * and destroyed on Dispose, because the engine's list of GameObjects is static and shared across
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TooManyLags
{
    // A companion build whose Category has another return type; Phase reads the ZDO's owner.
    public static class OwnerDebugApi
    {
        public static int Phase(ZDO data) { return (int)data.GetOwner(); }
        public static long Category(ZNetView view) { return DebugCategoriesAll; }
        private const long DebugCategoriesAll = 63;
    }
}

namespace BotanicOwnerDebug.Tests
{
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// Destroy skips entries already destroyed along with a destroyed parent, so children in
        /// this list are harmless.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();

        public void Dispose() { foreach (GameObject o in made) UnityEngine.Object.Destroy(o); }

        private GameObject Make(string name, Transform parent = null)
        {
            var o = new GameObject(name);
            made.Add(o);
            o.transform.parent = parent;
            return o;
        }

        private ZNetView View(string name, Transform parent = null)
        {
            var view = Make(name, parent).AddComponent<ZNetView>();
            view.m_persistent = true;
            return view;
        }

        // A loose physics body: one Rigidbody with full sync.
        private GameObject Body()
        {
            var body = View("log").gameObject;
            body.AddComponent<Rigidbody>();
            var sync = body.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = true;
            return body;
        }

        [Theory]
        [InlineData("chest", DebugCategories.Interactive)]
        [InlineData("rock", DebugCategories.Static)]
        [InlineData("log", DebugCategories.Physics)]
        [InlineData("tree", DebugCategories.Physics)]
        [InlineData("tamed", DebugCategories.Tamed)]
        [InlineData("wolf", DebugCategories.Hostile)]
        [InlineData("coins", DebugCategories.Loose)]
        [InlineData("player", 0)]
        [InlineData("distant wolf", 0)]
        [InlineData("arrow", 0)]
        [InlineData("portal", 0)]
        [InlineData("portal with chest", DebugCategories.Interactive)]
        [InlineData("unsynced body", 0)]
        [InlineData("moving wall", 0)]
        [InlineData("rock with chest", 0)]
        public void Classify_gives_each_view_one_category_or_none(string what, int category)
        {
            // The log case needs the Rigidbody and full sync that Body adds, so it starts from
            // Body; every other case starts from a bare persistent view.
            ZNetView view = what == "log" ? Body().GetComponent<ZNetView>() : View(what);
            GameObject o = view.gameObject;
            // Pairs differ by one part. Coins have ItemDrop and a Rigidbody and count as loose,
            // while the arrow's Projectile takes it out. A portal alone gets no category, but with
            // a Container it counts as interactive. A MineRock gets no category when joined by an
            // unsynced Rigidbody or a WearNTear, or when a child view holds a chest.
            switch (what)
            {
                case "chest": o.AddComponent<Container>(); break;
                case "rock": o.AddComponent<MineRock>(); break;
                case "tree":
                    // Felled, the tree leaves a stump that breaks into a log.
                    var stump = Make("stump").AddComponent<Destructible>();
                    stump.m_spawnWhenDestroyed = Body();
                    o.AddComponent<TreeBase>().m_logPrefab = stump.gameObject;
                    break;
                case "tamed": o.AddComponent<Character>().m_tamed = true; break;
                case "wolf": o.AddComponent<Character>(); break;
                case "coins": o.AddComponent<ItemDrop>(); o.AddComponent<Rigidbody>(); break;
                case "player": o.AddComponent<Player>(); break;
                // The same Character as the wolf case, but a distant view gets no category.
                case "distant wolf": o.AddComponent<Character>(); view.m_distant = true; break;
                case "arrow": o.AddComponent<Projectile>(); o.AddComponent<ItemDrop>(); break;
                case "portal": o.AddComponent<Teleport>(); break;
                case "portal with chest": o.AddComponent<Teleport>(); o.AddComponent<Container>(); break;
                case "unsynced body": o.AddComponent<Rigidbody>(); o.AddComponent<MineRock>(); break;
                case "moving wall": o.AddComponent<WearNTear>(); o.AddComponent<MineRock>(); break;
                case "rock with chest": o.AddComponent<MineRock>(); View("chest", o.transform).gameObject.AddComponent<Container>(); break;
            }
            Assert.Equal(category, DebugCategories.Classify(view));
        }

        [Theory]
        [InlineData("piece", true)]
        [InlineData("under player", false)]
        [InlineData("inside item", false)]
        [InlineData("under creature", false)]
        [InlineData("distant piece", false)]
        public void Eligible_takes_only_root_views_of_their_own(string what, bool eligible)
        {
            ZNetView view;
            switch (what)
            {
                // Every case gets a Piece, so only where the view sits decides. It counts only at
                // the root and not under a player, an item or a creature, and only when it is not
                // distant.
                case "under player": view = View("shield", Make("player").AddComponent<Player>().transform); break;
                case "inside item": view = View("gem", View("sword").gameObject.AddComponent<ItemDrop>().transform); break;
                case "under creature": view = View("saddle", View("boar").gameObject.AddComponent<Character>().transform); break;
                default: view = View(what); view.m_distant = what == "distant piece"; break;
            }
            view.gameObject.AddComponent<Piece>();
            Assert.Equal(eligible, BuildingVisuals.Eligible(view));
        }

        [Theory]
        [InlineData("opaque", true, true)]
        [InlineData("no tag", true, true)]
        [InlineData("alpha test", false, false)]
        [InlineData("cutout tag", false, false)]
        [InlineData("mode", false, false)]
        [InlineData("source blend", false, false)]
        [InlineData("destination blend", false, false)]
        [InlineData("effect shader", false, false)]
        [InlineData("no depth write", true, false)]
        [InlineData("zero alpha", true, false)]
        [InlineData("NaN colour", true, false)]
        public void Solid_and_Tintable_take_only_opaque_depth_writing_visible_materials(string what, bool solid, bool tintable)
        {
            // Each case starts from an opaque Standard material with a white colour and changes
            // one property. Solid rejects the cutout tag, the alpha-test queue, _Mode, either
            // blend factor and an effect shader. Tintable also needs depth writing and an alpha
            // that is finite and above zero; a missing RenderType tag passes both.
            var material = new Material(Shader.Find(what == "effect shader" ? "Custom/FogEffect" : "Standard"));
            material.SetColor("_Color", Color.white);
            if (what != "no tag") material.SetOverrideTag("RenderType", what == "cutout tag" ? "TransparentCutout" : "Opaque");
            switch (what)
            {
                case "alpha test": material.renderQueue = 2450; break;
                case "mode": material.SetFloat("_Mode", 1f); break;
                case "source blend": material.SetInt("_SrcBlend", 5); break;
                case "destination blend": material.SetInt("_DstBlend", 10); break;
                case "no depth write": material.SetInt("_ZWrite", 0); break;
                case "zero alpha": material.SetColor("_Color", new Color(1f, 1f, 1f, 0f)); break;
                case "NaN colour": material.SetColor("_Color", new Color(float.NaN, 1f, 1f, 1f)); break;
            }
            Assert.Equal(solid, BuildingVisuals.Solid(material));
            Assert.Equal(tintable, BuildingVisuals.Tintable(material));
        }

        [Fact]
        public void OwnerColour_shuffles_four_colours_then_follows_the_seed()
        {
            // Reset clears earlier assignments, so players 1 to 5 are the first keys coloured.
            OwnerColour.Reset();
            var server = new OwnerKey { Kind = OwnerKind.Server };
            var playback = new OwnerKey { Kind = OwnerKind.Playback };
            var firstFour = new[] { new Rgb(.55f, 0, 1f), new Rgb(0, 1, 0), new Rgb(0, 0, 1), new Rgb(1, 1, 0) };
            var players = Enumerable.Range(1, 5).Select(uid => OwnerColour.Get(new OwnerKey { Kind = OwnerKind.Player, Uid = uid }, 1337)).ToList();
            // The first four players get purple, green, blue and yellow in some order. The sort
            // key R*4+G*2+B is distinct for each (purple 3.2, green 2, blue 1, yellow 6), so
            // sorting compares the two lists as sets.
            Assert.Equal(firstFour.OrderBy(c => c.R * 4 + c.G * 2 + c.B), players.Take(4).OrderBy(c => c.R * 4 + c.G * 2 + c.B));
            // Seed 1337 moves the fifth player one slot on, to cyan.
            Assert.Equal(new Rgb(0, 1, 1), players[4]);
            // Server gets white and playback gets red under seed 7 as well.
            Assert.Equal(new Rgb(1, 1, 1), OwnerColour.Get(server, 7));
            Assert.Equal(new Rgb(1, 0, 0), OwnerColour.Get(playback, 7));
            // A new seed starts over: the fifth player is now the first.
            Assert.Contains(OwnerColour.Get(new OwnerKey { Kind = OwnerKind.Player, Uid = 5 }, 7), firstFour);
        }

        [Theory]
        [InlineData(false, 5, 9, OwnerKind.Unknown)]
        [InlineData(true, 0, 9, OwnerKind.Unowned)]
        [InlineData(true, 9, 9, OwnerKind.Server)]
        [InlineData(true, 5, 9, OwnerKind.Player)]
        [InlineData(true, 0, 0, OwnerKind.Unowned)]
        internal void OwnerKey_resolves_by_owner_and_server(bool known, long owner, long server, OwnerKind kind)
        {
            // An unknown ZDO gives Unknown whatever the numbers are. Owner 0 gives Unowned even
            // when the server ID is 0 too. An owner equal to the server ID gives Server, and any
            // other owner gives Player.
            Assert.Equal(kind, OwnerKey.Resolve(known, owner, server).Kind);
        }

        [Fact]
        public void TmlDebug_binds_only_matching_methods_and_clears_on_null()
        {
            // Through OwnerDebugApi.Phase above, the owner set here is the phase TmlDebug reads.
            var data = new ZDO();
            data.SetOwnerInternal(2);
            // Binds against this test assembly, where the OwnerDebugApi above is declared.
            TmlDebug.Bind(typeof(RuleTests).Assembly);
            Assert.True(TmlDebug.Installed && TmlDebug.Supported);
            // Category returns long, so it stays unbound and the local classification answers.
            Assert.Equal(0, TmlDebug.Category(null));
            // With no MobBridgeVisual, phase 2 and up is presenting.
            Assert.True(TmlDebug.Presenting(data));
            data.SetOwnerInternal(1);
            Assert.False(TmlDebug.Presenting(data));

            // After binding null, Phase gives -1 even though the ZDO's owner is 1, so the answer
            // no longer comes from OwnerDebugApi.
            TmlDebug.Bind(null);
            Assert.False(TmlDebug.Installed || TmlDebug.Supported);
            Assert.Equal(-1, TmlDebug.Phase(data));
        }

        [Fact]
        public void NativeColours_drop_unused_paint_and_recolour_on_a_new_seed_or_strength()
        {
            // Unused is requested only before the loop and kept is requested every frame. So the
            // first Sweep destroys unused, and the third frame's strength of .5 becomes kept's
            // alpha on the same material.
            var colours = new NativeColours();
            var server = new OwnerKey { Kind = OwnerKind.Server };
            var player = new OwnerKey { Kind = OwnerKind.Player, Uid = 5 };
            colours.Configure(1337, 1f);
            Material unused = colours.Get(server, 2), kept = colours.Get(player, 2);
            for (int frame = 0; frame < 3; frame++)
            {
                colours.Configure(1337, frame < 2 ? 1f : .5f);
                colours.Get(player, 2);
                colours.Sweep();
            }
            Assert.False(unused);
            Assert.Equal(.5f, kept.GetColor("_Color").a);
            // A new seed recolours the cached material in place with no further Get: it takes the
            // player's seed-7 colour and keeps alpha .5.
            colours.Configure(7, .5f);
            Rgb rgb = OwnerColour.Get(player, 7);
            Assert.Equal(new Color(rgb.R, rgb.G, rgb.B, .5f), kept.GetColor("_Color"));
        }

        [Fact]
        public void PresentationPaint_restores_only_its_own_slots_and_nothing_once_the_renderer_is_gone()
        {
            var renderer = Make("mob").AddComponent<MeshRenderer>();
            Material skin = new Material(Shader.Find("Standard")), cloth = new Material(Shader.Find("Standard"));
            Material paint = new Material(Shader.Find("Hidden/Internal-Colored")), armour = new Material(Shader.Find("Standard"));
            renderer.sharedMaterials = new[] { skin, cloth };
            // Begin, Slot and Apply write the paint into the chosen slots. Restore puts the
            // original back only where a slot still holds that paint, so the armour the game put
            // into slot 1 stays.
            var presentation = new PresentationPaint(renderer);
            presentation.Begin();
            presentation.Slot(0, paint);
            presentation.Slot(1, paint);
            presentation.Apply();
            // The game puts armour into the second slot while it is painted.
            renderer.sharedMaterials = new[] { paint, armour };
            presentation.Restore();
            Assert.Equal(new[] { skin, armour }, renderer.sharedMaterials);

            presentation.Begin();
            presentation.Slot(0, paint);
            presentation.Apply();
            // Destroying the GameObject destroys the renderer at once, so Restore leaves the slots
            // alone and slot 0 keeps the paint.
            UnityEngine.Object.Destroy(renderer.gameObject);
            presentation.Restore();
            Assert.Same(paint, renderer.sharedMaterials[0]);
        }
    }
}
