/*
 * A BepInEx plugin that binds its settings, patches menu input and, in Update, decides each frame
 * whether a DebugView should exist. A change of ZNet instance stops the view, resets player colour
 * slots and rebinds the optional debug bridge. The view is created when a category or the
 * supported test mode is on and the scene and ZDO manager exist. A failure sets rejected, which
 * blocks recreation until a setting changes. Render draws through the view, and OnGUI shows the
 * settings window and the legend.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BotanicOwnerDebug
{
    // Local owner-colour overlay with a settings window and a colour legend.
    [BepInPlugin(Id, "BotanicOwnerDebug", "1.0.12")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Id = "botanic.owner.debug";
        internal static Plugin Instance;
        internal DebugView View;
        private ConfigEntry<bool>[] categories;
        private ConfigEntry<bool> legend, logs, test;
        private ConfigEntry<KeyboardShortcut> hotkey;
        private ConfigEntry<int> seed;
        private ConfigEntry<float> opacity, distance;
        /// <summary>
        /// rejected is set by Error so that a failing view is not rebuilt every frame.
        /// </summary>
        private bool rejected, menuOpen;
        /// <summary>
        /// Compared by reference with ZNet.instance to detect a connection starting or ending.
        /// </summary>
        private ZNet colourNetwork;
        private Harmony menuHooks;
        /// <summary>
        /// Text of the radius box, kept apart from distance so that partial input such as "1" or ""
        /// survives between frames.
        /// </summary>
        private string radius;
        private Rect window = new Rect(100f, 100f, 470f, 440f);
        /// <summary>
        /// Frame on which Escape closed the window. MenuEscapeHooks skips the game menu on that
        /// frame.
        /// </summary>
        internal static int ClosedOnFrame = -1;

        internal static bool MenuOpen
        {
            get { return Instance && Instance.menuOpen; }
        }

        /// <summary>
        /// Bit i is set when category i is enabled. With Interactive (bit 0) and TamedMobs (bit 3)
        /// on, the mask is 1 | 8 = 9.
        /// </summary>
        private int Mask
        {
            get
            {
                int r = 0;
                for (int i = 0; i < categories.Length; i++)
                    if (categories[i].Value) r |= 1 << i;
                return r;
            }
        }

        private void Awake()
        {
            Instance = this;
            // keys and labels are parallel arrays indexed by category bit.
            categories = new ConfigEntry<bool>[keys.Length];
            for (int i = 0; i < keys.Length; i++)
                categories[i] = Config.Bind("Categories", keys[i], false, labels[i] + ": local owner overlay. Independent category switch.");
            test = Config.Bind("Debug", "TmlMobTestPhases", false, "Only ai_test mobs: old/new owner use normal assigned owner colours; red=stretched fake playback, orange=final smoothing. Requires compatible TooManyLags debug build.");
            hotkey = Config.Bind("Debug", "ToggleKey", new KeyboardShortcut(KeyCode.F10), "Open/close settings menu; does not enable colouring. Escape closes menu.");
            legend = Config.Bind("Debug", "ShowLegend", true, "Show owner or test-phase colour legend.");
            seed = Config.Bind("Debug", "ColourSeed", 1337, "Mixes the connection-local player shuffle. First four players randomly receive purple, green, blue and yellow without repetition; assignments stay stable for the connection. No effect on red/orange test phases.");
            opacity = Config.Bind("Debug", "ColourStrength", 1f, new ConfigDescription("Owner colour strength. Native materials unchanged.", new AcceptableValueRange<float>(0.15f, 1f)));
            distance = Config.Bind("Debug", "MaximumDistance", 200f, new ConfigDescription("Radius from camera in metres; changes apply immediately.", new AcceptableValueRange<float>(10f, 1000f)));
            logs = Config.Bind("Debug", "EnableLogs", false, "Log optional debug errors.");
            // With no graphics device, the component disables itself after binding the config and
            // before patching, so no hooks are installed.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { enabled = false; return; }
            menuHooks = new Harmony("botanic.owner.debug.menu");
            menuHooks.CreateClassProcessor(typeof(MenuInputHooks)).Patch();
            menuHooks.CreateClassProcessor(typeof(MenuControllerHooks)).Patch();
            menuHooks.CreateClassProcessor(typeof(MenuCursorHooks)).Patch();
            menuHooks.CreateClassProcessor(typeof(MenuScrollHooks)).Patch();
            menuHooks.CreateClassProcessor(typeof(MenuEscapeHooks)).Patch();
        }

        private void BindTml()
        {
            PluginInfo info;
            // Passes the companion plugin's assembly only when it is loaded and has a live
            // instance. Otherwise null clears every bridge delegate.
            TmlDebug.Bind(Chainloader.PluginInfos.TryGetValue("botanic.toomanylags.fgnaddon", out info) && info.Instance ? info.Instance.GetType().Assembly : null);
        }

        private void Update()
        {
            // Both joining and leaving count here: ZNet.instance becoming null is also a change.
            if (!ReferenceEquals(colourNetwork, ZNet.instance))
            {
                Stop();
                OwnerColour.Reset();
                colourNetwork = ZNet.instance;
                BindTml();
                menuOpen = false;
            }
            // With no local player, or when running as a dedicated server, there is nothing to
            // draw and no window.
            if (!Player.m_localPlayer || (ZNet.instance && ZNet.instance.IsDedicated()))
            {
                menuOpen = false;
                Stop(); return;}
            // The hotkey can always close the window, but it only opens it when no chat, console,
            // text input, menu or inventory is showing.
            if (hotkey.Value.IsDown() && (menuOpen || !InputBlocked()))
            {
                menuOpen = !menuOpen;
                // Rebinding on open picks up a bridge that loaded late. The radius text is
                // refreshed from the stored value, so 150 becomes "150".
                if (menuOpen) { BindTml(); radius = distance.Value.ToString("0.#", CultureInfo.InvariantCulture); }
            }
            if (menuOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                menuOpen = false;
                ClosedOnFrame = Time.frameCount;
            }
            // If another game window opens while the menu is up, the menu closes rather than
            // competing with it for input.
            if (menuOpen && InputBlocked()) menuOpen = false;
            bool tml = test.Value && TmlDebug.Supported;
            // Returning here also clears rejected, so turning everything off and on again retries
            // a view that failed.
            if ((Mask == 0 && !tml) || !ZNetScene.instance || ZDOMan.instance == null)
            { Stop(); rejected = false; return; }
            if (rejected || View != null) return;
            try { View = new DebugView(); } catch (Exception error) { Error(error); }
        }

        private static bool InputBlocked()
        {
            return (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.instance && TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();
        }

        internal void Render(Camera camera)
        {
            if (View == null) return;
            // Drawing errors go to Error, which disables the overlay instead of passing the
            // exception to the caller.
            try { View.Draw(seed.Value, opacity.Value, distance.Value, false, false, camera, Mask, test.Value && TmlDebug.Supported); }
            catch (Exception error) { Error(error); }
        }
        private void OnGUI()
        {
            if (menuOpen)
            {
                // Size is capped by the screen and position is clamped so the window stays fully
                // visible after a resolution change. Max(0, ...) keeps the clamp range valid when
                // the window is as large as the screen.
                window.width = Mathf.Min(470, Screen.width);
                window.height = Mathf.Min(TmlDebug.Installed ? 465 : 410, Screen.height);
                window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
                window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
                window = GUI.Window(731029, window, Settings, "OwnerDebug settings");
            }
            if (View == null || !legend.Value) return;
            Color previous = GUI.color;
            try
            {
                bool tml = test.Value && TmlDebug.Supported;
                List<KeyValuePair<OwnerKey, string>> entries = View.Legend;
                // The box grows by 22 pixels per legend row. With test mode off and three entries,
                // its height is 85 + 66 = 151.
                GUI.Box(new Rect(12f, 50f, 370f, (tml ? 150 : 85) + entries.Count * 22), "OwnerDebug - " + hotkey.Value + " settings");
                int y = 78;
                foreach (KeyValuePair<OwnerKey, string> entry in entries) { LegendRow(entry.Key, entry.Value, y, previous); y += 22; }
                if (tml)
                {
                    GUI.Label(new Rect(22f, y, 350f, 22f), "Old/new owner: assigned owner colour");
                    y += 22;
                    LegendRow(new OwnerKey { Kind = OwnerKind.Playback }, "Stretched fake playback", y, previous);
                    y += 22;
                    LegendRow(new OwnerKey { Kind = OwnerKind.Correction }, "Final smoothing", y, previous);
                    y += 22;
                }
                GUI.Label(new Rect(22f, y + 4, 350f, 24f), "Drawn: " + View.PaintedCount + " | radius: " + distance.Value.ToString("0.#") + " m");
            }
            finally { GUI.color = previous; }
        }

        private void LegendRow(OwnerKey key, string label, int y, Color previous)
        {
            Rgb rgb = OwnerColour.Get(key, seed.Value);
            GUI.color = new Color(rgb.R, rgb.G, rgb.B, 1f);
            GUI.Label(new Rect(23f, y, 22f, 22f), "■");
            GUI.color = previous;
            GUI.Label(new Rect(49f, y, 320f, 22f), label);
        }

        private void Settings(int id)
        {
            int y = 32;
            // Rows are 31 pixels apart, so six categories put the radius row at y = 32 + 6 × 31 =
            // 218.
            for (int i = 0; i < categories.Length; i++, y += 31)
            {
                bool value = GUI.Toggle(new Rect(20f, y, 420f, 26f), categories[i].Value, labels[i]);
                // Any change clears rejected, so a view that failed gets another try.
                if (value != categories[i].Value) { categories[i].Value = value; rejected = false; }
            }
            GUI.Label(new Rect(20f, y, 150f, 24f), "Radius (metres)");
            // Input is capped at 8 characters. "200" is shown only if no radius text has been set
            // yet.
            string typed = GUI.TextField(new Rect(180f, y, 90f, 24f), radius ?? "200", 8);
            if (typed != radius)
            {
                radius = typed;
                float parsed;
                // A comma is accepted as the decimal separator, so "12,5" stores 12.5. Values
                // outside 10..1000 leave the stored radius unchanged while the typed text stays.
                if (float.TryParse(radius.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                    && !float.IsNaN(parsed) && !float.IsInfinity(parsed) && parsed >= 10f && parsed <= 1000f)
                    distance.Value = parsed;
            }
            y += 32;
            float requestedDistance = GUI.HorizontalSlider(new Rect(20f, y, 420f, 20f), distance.Value, 10f, 1000f);
            // A slider that was not moved returns the stored value, so the text box is overwritten
            // only when the slider actually moves by more than 0.01.
            if (Math.Abs(requestedDistance - distance.Value) > 0.01f)
            { distance.Value = requestedDistance; radius = requestedDistance.ToString("0.#", CultureInfo.InvariantCulture); }
            y += 27;
            if (TmlDebug.Installed)
            {
                bool enabled = GUI.enabled;
                // The test toggle is drawn disabled when the bridge lacks the phase method. The
                // previous GUI.enabled is restored afterwards.
                GUI.enabled = enabled && TmlDebug.Supported;
                bool value = GUI.Toggle(new Rect(20f, y, 420f, 26f), test.Value, "TML mob debug: ai_test phases only");
                if (value != test.Value) { test.Value = value; rejected = false; }
                GUI.enabled = enabled;
                y += 28;
                GUI.Label(new Rect(20f, y, 420f, 24f), TmlDebug.Supported ? "Overrides category filters while enabled." : "Update TooManyLags to enable phase diagnostics.");
                y += 27;
            }
            if (GUI.Button(new Rect(20f, y, 200f, 28f), "All categories off"))
            { for (int i = 0; i < categories.Length; i++) categories[i].Value = false; }
            if (GUI.Button(new Rect(240f, y, 200f, 28f), "Close")) menuOpen = false;
            // Only the 28-pixel title strip drags the window.
            GUI.DragWindow(new Rect(0f, 0f, window.width, 28f));
        }

        private void Error(Exception error)
        {
            rejected = true; Stop();
            if (logs.Value) Logger.LogWarning("Owner debug disabled: " + error.Message);
        }
        private void Stop()
        {
            // View is cleared before Dispose so that Render sees null rather than a view being
            // torn down.
            DebugView view = View; View = null; if (view != null) view.Dispose();
        }
        private void OnDestroy()
        {
            Stop(); if (menuHooks != null) menuHooks.UnpatchSelf(); if (Instance == this) Instance = null;
        }
        private void OnDisable()
        { menuOpen = false; Stop(); }

        private static readonly string[] labels = {
            "Truly interactive", "Static: no destruction physics", "Static: destruction physics",
            "Tamed mobs", "Hostile / wild mobs", "Loose items" };
        private static readonly string[] keys = { "Interactive", "Static", "DestructionPhysics", "TamedMobs", "HostileMobs", "LooseItems" };
    }
}
