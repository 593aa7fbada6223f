/*
 * Drives the loaded plugin end to end through Host's Load, Frame and Click helpers, then checks
 * three things: the rows GUI.shown received, the renderer-to-colour map from the camera's last
 * render, and plugin state. A frame runs Update, then the camera's render, then OnGUI, and clears
 * clicks and typed text afterwards. Because of that order, a Click's toggle can only change what
 * the next frame renders, so tests run a plain Frame after clicking before reading Drawn. Host's
 * Dispose unloads the world after each test, and a test that reloads partway through calls
 * World.Unload itself first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BotanicOwnerDebug.Tests
{
    public class PluginTests : Host
    {
        [Fact]
        public void Load_binds_defaults_reads_the_cfg_file_and_stays_off_without_a_graphics_device()
        {
            // Load with no cfg text deletes the file, so the file read back here was written from
            // the defaults alone.
            Load();
            string written = File.ReadAllText(Cfg);
            foreach (string line in new[] { "Interactive = False", "ColourSeed = 1337", "ColourStrength = 1", "ShowLegend = True", "EnableLogs = False", "ToggleKey = F10", "MaximumDistance = 200" })
                Assert.Contains(line, written);
            World.Unload();

            // Reloading from the edited text shows the radius is read from the file: the settings
            // window opened by F10 shows 25.5.
            Load(cfg: written.Replace("MaximumDistance = 200", "MaximumDistance = 25.5"));
            Frame(KeyCode.F10);
            Assert.Contains("Radius (metres)  <25.5>", GUI.shown);
            World.Unload();

            // With a Null graphics device the plugin must stay disabled: F10 draws no window and
            // no menu patch is installed. The finally puts back Vulkan, the stub's default, for
            // the tests that follow.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            try
            {
                Load();
                Frame(KeyCode.F10);
                Assert.False(Plugin.Instance.enabled);
                Assert.Empty(GUI.shown);
                Assert.False(Harmony.HasAnyPatches("botanic.owner.debug.menu"));
            }
            finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }
        }

        [Fact]
        public void Window_opens_on_the_hotkey_holds_game_input_and_keeps_escape_from_the_pause_menu()
        {
            Load();
            var controller = Player.m_localPlayer.GetComponent<PlayerController>();
            var camera = Camera.main.GetComponent<GameCamera>();
            // With the window closed, one frame shows the game reads input normally: the player,
            // its controller and the camera scroll all take it.
            Frame();
            Assert.True(Player.m_localPlayer.m_tookInput && controller.m_tookInput && camera.m_scroll != 0f);

            // Opening the window blocks all three readers and frees the cursor; closing it with
            // F10 gives input back to the player.
            Frame(KeyCode.F10);
            Assert.True(Shown("== OwnerDebug settings =="));
            Assert.False(Player.m_localPlayer.m_tookInput || controller.m_tookInput || camera.m_scroll != 0f);
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Frame(KeyCode.F10);
            Assert.False(Shown("== OwnerDebug settings =="));
            Assert.True(Player.m_localPlayer.m_tookInput);

            // Escape while the window is open closes the window without opening the pause menu.
            Frame(KeyCode.F10);
            Frame(KeyCode.Escape);
            Assert.False(Shown("== OwnerDebug settings =="));
            Assert.False(Menu.IsVisible());

            // With the inventory open, the hotkey does not open the window.
            InventoryGui.instance.m_visible = true;
            Frame(KeyCode.F10);
            Assert.False(Shown("== OwnerDebug settings =="));
        }

        [Fact]
        public void Settings_switch_the_overlay_and_take_a_typed_radius()
        {
            Load();
            Frame(KeyCode.F10);
            // One frame after the toggle, the plugin has built its View and the render draws the
            // chest.
            Click("Truly interactive");
            Frame();
            Assert.NotNull(Plugin.Instance.View);
            Assert.Contains("chest", Drawn().Keys);

            // A comma decimal is read as 25.5, as the legend row shows after two frames.
            GUI.typed = "25,5";
            Frame();
            Frame();
            Assert.True(Shown("radius: 25.5 m"));
            // The field shows the new value 5 at once, while the legend row still reads 25.5 m.
            GUI.typed = "5";
            Frame();
            Frame();
            Assert.Contains("Radius (metres)  <5>", GUI.shown);
            Assert.True(Shown("radius: 25.5 m"));

            // With every category off, the plugin drops its View and the next render draws
            // nothing.
            Click("All categories off");
            Frame();
            Assert.Null(Plugin.Instance.View);
            Assert.Empty(Drawn());
        }

        [Fact]
        public void Overlay_draws_the_selected_categories_in_range_in_their_owners_colours()
        {
            Load();
            Frame(KeyCode.F10);
            Click("Truly interactive");
            Click("Static: no destruction physics");
            // Expected colours come from OwnerColour with the default seed 1337, as Host.Colour
            // computes them.
            Frame();
            // Not the mobs, the tree or the coins; not the rock out of range, behind the camera or
            // of glass.
            Assert.Equal(new Dictionary<string, string> { { "chest", Colour(OwnerKind.Player, World.Local) }, { "rock", "FFFFFF" } }, Drawn());
        }

        [Fact]
        public void Legend_lists_players_fixed_owners_and_the_drawn_count()
        {
            Load();
            Frame(KeyCode.F10);
            Click("Loose items");
            Frame();
            // Rows are matched by substring. The first row also checks the local player's colour
            // as a hex prefix. Dee has no owner ID yet, so it shows a placeholder instead of a
            // number. With only loose items on, the count is 1 at the default radius of 200.
            foreach (string row in new[] { "#" + Colour(OwnerKind.Player, World.Local) + " ■  Ada [101]", "■  Bo [202]", "■  Cy [303]",
                "■  Dee (owner ID loading)", "■  Server", "■  Unowned", "■  Unknown owner / missing ZDO", "Drawn: 1 | radius: 200 m" })
                Assert.True(Shown(row), row);
        }

        [Fact]
        public void Hooks_keep_the_overlay_current_with_spawns_owners_equipment_and_sessions()
        {
            Load();
            Frame(KeyCode.F10);
            Click("Truly interactive");
            Click("Hostile / wild mobs");
            // Shorter frames than the legend's one-second refresh, so only the hooks bring news.
            Time.captureDeltaTime = 0.1f;
            // This frame takes in the clicked settings before the world starts changing.
            Frame();

            World.Spawn("chest");
            Frame();
            Assert.Contains("chest-2", Drawn().Keys);
            World.Zdo("chest").SetOwnerInternal(World.Other);
            Frame();
            Assert.Equal(Colour(OwnerKind.Player, World.Other), Drawn()["chest"]);
            World.Equip("troll");
            Frame();
            Assert.Contains("troll/RightHand", Drawn().Keys);
            World.Destroy("chest-2");
            Frame();
            Assert.DoesNotContain("chest-2", Drawn().Keys);

            // After the session ends and a new one starts, the chest is no longer drawn. Only the
            // troll, registered again under the server, and its held item are drawn.
            ZNet.instance.Shutdown();
            World.Connect();
            World.Register(World.Objects["troll"], World.Server);
            Frame();
            Assert.Equal(new[] { "troll", "troll/RightHand" }, Drawn().Keys.OrderBy(k => k));
        }

        [Fact]
        public void Tml_phases_colour_only_mobs_with_a_phase()
        {
            Load(tml: true);
            World.Spawn("wolf");
            World.Spawn("troll");
            World.Phase("wolf", 0);
            World.Phase("wolf-2", 1);
            World.Phase("troll", 2);
            World.Phase("troll-2", 3);
            Frame(KeyCode.F10);
            Click("TML mob debug: ai_test phases only");
            Frame();
            // Wolves with phases 0 and 1 go through the command buffer in the third player's
            // colour. Trolls with phases 2 and 3 are left out of it and are painted into their
            // material slots, as checked below.
            string owner = Colour(OwnerKind.Player, World.Third);
            Assert.Equal(new Dictionary<string, string> { { "wolf", owner }, { "wolf-2", owner } }, Drawn());
            // The paint is in the slots while the camera renders and gone after it.
            var painted = Camera.main.slots.Where(s => s.Value[0] != s.Key.sharedMaterials[0])
                .ToDictionary(s => World.Name(s.Key), s => World.Hex(s.Value[0]));
            Assert.Equal(new Dictionary<string, string> { { "troll", "FF0000" }, { "troll-2", "FFA60D" } }, painted);
            Assert.True(Shown("■  Stretched fake playback") && Shown("■  Final smoothing"));
            World.Unload();

            // Loaded without the TML build, the window still opens but offers no TML option.
            Load();
            Frame(KeyCode.F10);
            Assert.True(Shown("== OwnerDebug settings =="));
            Assert.False(Shown("TML mob debug"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_error_while_drawing_turns_the_overlay_off_until_a_toggle_changes(bool logs)
        {
            // The cfg text sets only EnableLogs; every other key takes its default.
            Load(cfg: "[Debug]\nEnableLogs = " + logs);
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                // With the overlay shader unsupported, drawing fails. After the toggle and two
                // frames the View is gone, and the message reaches the console only when logs are
                // on.
                shader.isSupported = false;
                Frame(KeyCode.F10);
                Click("Truly interactive");
                Frame();
                Frame();
                Assert.Null(Plugin.Instance.View);
                Assert.Equal(logs, output.ToString().Contains("Owner debug disabled"));

                // Once the shader works again, changing another toggle brings the overlay back
                // without any reload.
                shader.isSupported = true;
                Click("Static: no destruction physics");
                Frame();
                Assert.Contains("rock", Drawn().Keys);
            }
            finally { System.Console.SetOut(console); shader.isSupported = true; }
        }
    }
}
