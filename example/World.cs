// The host's part: loads plugins as BepInEx does and builds one small world on the stand-ins,
// this machine a client of a server, with players, a main camera and networked objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    public static class World
    {
        /// <summary>
        /// Local is this machine's session id, given to ZDOMan on connect, and Server is the server
        /// peer's id. Other and Third are the remote players' ids.
        /// </summary>
        public const long Local = 101, Other = 202, Third = 303, Server = 1000;
        /// <summary>
        /// Objects maps names such as "rock" or "rock-2" to GameObjects. roots holds every
        /// GameObject made by New, listed or not, so Unload can destroy it.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static GameObject plugins;

        // Name, position across and ahead of the camera, owner, and what makes it that kind.
        private static readonly (string name, float x, float z, long owner, Action<GameObject> build)[] kinds =
        {
            ("chest", -4f, 12f, Local, o => o.AddComponent<Container>()),
            ("rock", 4f, 15f, Server, o => o.AddComponent<MineRock>()),
            ("tree", 0f, 20f, Other, o => o.AddComponent<TreeBase>().m_logPrefab = Log()),
            ("wolf", -2f, 8f, Third, o => o.AddComponent<Character>().m_tamed = true),
            ("troll", 2f, 10f, Server, o => { o.AddComponent<Character>(); o.AddComponent<BaseAI>(); o.AddComponent<VisEquipment>(); }),
            ("coins", 1f, 6f, 0, o => { o.AddComponent<ItemDrop>(); o.AddComponent<Rigidbody>(); }),
            ("far-rock", 0f, 300f, Server, o => o.AddComponent<MineRock>()),
            ("back-rock", 0f, -10f, Server, o => o.AddComponent<MineRock>()),
            ("glass-rock", -6f, 14f, Local, o => { o.AddComponent<MineRock>(); o.GetComponent<Renderer>().sharedMaterials = new[] { Glass() }; }),
        };

        public static Material Paint() { var m = new Material(Shader.Find("Standard")); m.SetColor("_Color", Color.white); return m; }

        public static Material Glass()
        {
            // Queue 3000 equals RenderQueue.Transparent; with the Transparent RenderType tag it
            // marks the glass-rock's only slot as see-through.
            var m = new Material(Shader.Find("Standard")) { renderQueue = 3000 };
            m.SetOverrideTag("RenderType", "Transparent");
            return m;
        }

        public static T LoadPlugin<T>() where T : BaseUnityPlugin
        {
            // Load must have made the plugins object first. Every plugin sits on that one object,
            // so destroying it in Unload removes them all.
            var plugin = plugins.AddComponent<T>();
            var metadata = typeof(T).GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Instance = plugin };
            return plugin;
        }

        public static void Load(bool tml)
        {
            plugins = New("BepInEx_Manager");
            LoadPlugin<BotanicOwnerDebug.Plugin>();
            if (tml) LoadPlugin<TooManyLags.TooManyLagsPlugin>();
            var ui = New("_GameMain");
            ui.AddComponent<Menu>();
            ui.AddComponent<Chat>();
            ui.AddComponent<InventoryGui>();
            var camera = New("Main Camera");
            camera.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 1.7f, 0f);
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            var player = New("Ada");
            player.AddComponent<PlayerController>();
            Player.m_localPlayer = player.AddComponent<Player>();
            // Each frame is one second, and the mouse wheel turns a notch in every one.
            Time.captureDeltaTime = 1f;
            Input.axes["Mouse ScrollWheel"] = 1f;
            Connect();
            // Connect has already run, so Register finds ZDOMan.instance and ZNetScene.instance.
            // Objects are built in the order of kinds, and the coins are owned by 0.
            foreach (var kind in kinds) Objects[kind.name] = Build(kind.name, kind.x, kind.z, kind.owner, kind.build);
        }

        // A new session: ZNet with the server peer and the player list, ZNetScene and ZDOMan.
        public static void Connect()
        {
            var net = New("_NetScene");
            var znet = net.AddComponent<ZNet>();
            znet.m_serverPeer = new ZNetPeer { m_uid = Server, m_ready = true };
            // A player's character ZDOID takes the player's user id, so Bo's is (202, 1). Dee has
            // ZDOID.None and so no character.
            znet.m_players.Add(new ZNet.PlayerInfo { m_name = "Ada", m_characterID = new ZDOID(Local, 1) });
            znet.m_players.Add(new ZNet.PlayerInfo { m_name = "Bo", m_characterID = new ZDOID(Other, 1) });
            znet.m_players.Add(new ZNet.PlayerInfo { m_name = "Cy", m_characterID = new ZDOID(Third, 1) });
            znet.m_players.Add(new ZNet.PlayerInfo { m_name = "Dee", m_characterID = ZDOID.None });
            net.AddComponent<ZNetScene>();
            // The constructor makes itself ZDOMan.instance with Local as the session id, so later
            // ZDOs get ids (101, 1), (101, 2) and so on.
            new ZDOMan(Local);
        }

        public static GameObject Build(string name, float x, float z, long owner, Action<GameObject> build)
        {
            var o = New(name);
            o.transform.position = new Vector3(x, 0f, z);
            o.AddComponent<ZNetView>().m_persistent = true;
            o.AddComponent<MeshRenderer>().sharedMaterials = new[] { Paint() };
            // build runs before Register, so all of the object's components exist when its view
            // reaches ZNetScene.
            build(o);
            Register(o, owner);
            return o;
        }

        // The game's spawn: a new ZDO for the view, handed to ZNetScene.AddInstance.
        public static void Register(GameObject o, long owner)
        {
            var view = o.GetComponent<ZNetView>();
            // CreateNewZDO sets the owner directly, so a new ZDO starts at OwnerRevision 0. Own to
            // another uid then raises it to 1, while Own to the same uid leaves it.
            view.m_zdo = ZDOMan.instance.CreateNewZDO(owner);
            ZNetScene.instance.AddInstance(view.m_zdo, view);
        }

        // The felled tree's log, a loose physics body.
        private static GameObject Log()
        {
            var log = New("log");
            // The log stays inactive and is kept only as the tree's m_logPrefab. It is in roots
            // but not in Objects, so it never gets a ZDO.
            log.SetActive(false);
            log.AddComponent<ZNetView>().m_persistent = true;
            log.AddComponent<Rigidbody>();
            var sync = log.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = true;
            return log;
        }

        private static GameObject New(string name) { var o = new GameObject(name); roots.Add(o); return o; }

        public static ZDO Zdo(string name) { return Objects[name].GetComponent<ZNetView>().GetZDO(); }

        // An object by its name, or a part of it as object/part.
        public static string Name(Renderer renderer)
        {
            Transform root = renderer.transform.root;
            // A renderer on the root gives the root's name, e.g. "troll". The equipped model, a
            // child named after its joint, gives "troll/RightHand".
            return root == renderer.transform ? root.name : root.name + "/" + renderer.name;
        }

        public static string Hex(Material material) { return ColorUtility.ToHtmlStringRGB(material.GetColor("_Color")); }

        public static void Own(string name, long uid) { Zdo(name).SetOwner(uid); }

        public static void Spawn(string name)
        {
            // Only base kinds spawn. A copy's name such as "rock-2" matches no kind, and First
            // throws.
            var kind = kinds.First(k => k.name == name);
            // The count includes the base and its copies. With "rock" alone it is 2, giving
            // "rock-2" at x 4 + 1.5 = 5.5; the next is "rock-3" at x 7. "far-rock" never counts,
            // as it only ends in "rock".
            int copy = Objects.Keys.Count(k => k == name || k.StartsWith(name + "-")) + 1;
            Objects[name + "-" + copy] = Build(name + "-" + copy, kind.x + 1.5f * (copy - 1), kind.z, kind.owner, kind.build);
        }

        /// <summary>
        /// ZNetScene.Destroy frees the ZDO before the object goes. The name leaves Objects, but the
        /// GameObject stays in roots.
        /// </summary>
        public static void Destroy(string name) { ZNetScene.instance.Destroy(Objects[name]); Objects.Remove(name); }

        /// <summary>
        /// Only the troll has a VisEquipment. The white item shows as a child renderer after the
        /// next frame's Update.
        /// </summary>
        public static void Equip(string name) { Objects[name].GetComponent<VisEquipment>().m_rightItem = Paint(); }

        /// <summary>
        /// Phases are keyed by the ZDO object. After a Reconnect gives every object a new ZDO, they
        /// read -1 again.
        /// </summary>
        public static void Phase(string name, int phase) { TooManyLags.OwnerDebugApi.SetPhase(Zdo(name), phase); }

        // ZNet shuts down; a new session brings the same objects back with new ZDOs.
        public static void Reconnect()
        {
            // Owners are read from the ZDOs the views still hold, before Register replaces each
            // one. Owner revisions are not carried over and restart at 0.
            var owners = Objects.ToDictionary(o => o.Key, o => Zdo(o.Key).GetOwner());
            // Shutdown destroys the _NetScene object with its ZNet and ZNetScene. Connect then
            // builds new ones and a new ZDOMan, whose ids count from 1 again.
            ZNet.instance.Shutdown();
            Connect();
            foreach (var o in Objects) Register(o.Value, owners[o.Key]);
        }

        // The plugins' GameObject goes first, so their OnDestroy runs while the world still stands.
        public static void Unload()
        {
            UnityEngine.Object.Destroy(plugins);
            foreach (var o in roots) UnityEngine.Object.Destroy(o);
            roots.Clear();
            Objects.Clear();
            Chainloader.PluginInfos.Clear();
            ZDOMan.instance = null;
        }
    }
}
