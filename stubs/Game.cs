// Stand-ins for the game's own classes, in the global namespace as the game has them: the network
// session (ZNet, ZNetScene, ZDOMan, ZDO), characters, the component types the plugin classifies,
// the UIs whose focus it reads and the methods it patches. Plain state; no game runs behind them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static readonly ZDOID None = new ZDOID();
    public bool IsNone() { return UserID == 0 && ID == 0; }
}

public class ZDO
{
    public ZDOID m_uid;
    private long owner;
    internal bool valid = true;
    public bool IsValid() { return valid; }
    public long GetOwner() { return owner; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) { owner = uid; }

    public ushort OwnerRevision { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

    // The game's owner change: a new owner also moves the revision on.
    public void SetOwner(long uid) { if (owner == uid) return; SetOwnerInternal(uid); OwnerRevision++; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint next;

    /// <summary>
    /// The session id is passed in by the caller here, whereas the game's ZDOMan makes its own.
    /// </summary>
    public ZDOMan(long sessionID) { ZDOMan.sessionID = sessionID; instance = this; }
    public static long GetSessionID() { return sessionID; }
    public ZDO GetZDO(ZDOID id) { ZDO zdo; objects.TryGetValue(id, out zdo); return zdo; }

    public ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++next) };
        zdo.SetOwnerInternal(owner);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) { objects.Remove(zdo.m_uid); zdo.valid = false; }
}

public class ZNetPeer
{
    public long m_uid;
    public bool m_ready;
    public bool IsReady() { return m_ready; }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }

    public static ZNet instance;
    public bool m_server, m_dedicated;
    public ZNetPeer m_serverPeer;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake() { instance = this; }
    public bool IsServer() { return m_server; }
    public bool IsDedicated() { return m_dedicated; }
    public ZNetPeer GetServerPeer() { return m_serverPeer; }
    public List<PlayerInfo> GetPlayerList() { return m_players; }

    // Leaving the session takes the network objects down with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { Destroy(gameObject); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) { m_instances[zdo] = nview; }

    internal void RemoveInstance(ZNetView nview) { foreach (ZDO zdo in m_instances.Where(i => i.Value == nview).Select(i => i.Key).ToList()) m_instances.Remove(zdo); }

    // The game's network destroy: the view lets go of its ZDO, the ZDO is removed, then the object.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        ZDO zdo = nview.GetZDO();
        nview.ResetZDO();
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_distant;
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() { m_zdo = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(this); }
}

public interface Interactable { }
public interface IDestructible { }

public class Character : MonoBehaviour, IDestructible
{
    public bool m_tamed;
    public bool IsTamed() { return m_tamed; }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_tookInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_tookInput = TakeInput(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return PlayerController.InputFree(); }
}

public class PlayerController : MonoBehaviour
{
    public bool m_tookInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_tookInput = TakeInput(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() { return InputFree(); }

    internal static bool InputFree()
    {
        return !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
    }
}

// A game UI with one shown flag, reachable through its instance.
public abstract class Panel<T> : MonoBehaviour where T : Panel<T>
{
    public static T instance;
    public bool m_visible;
    protected void Awake() { instance = (T)this; }
    public static bool IsVisible() { return instance && instance.m_visible; }
}

/// <summary>
/// In this stub the chat has focus whenever it is shown; the game's Chat.HasFocus also needs its
/// input field to be focused.
/// </summary>
public class Chat : Panel<Chat> { public bool HasFocus() { return m_visible; } }
public class Console : Panel<Console> { }
public class TextInput : Panel<TextInput> { }
public class InventoryGui : Panel<InventoryGui> { }

public class Menu : Panel<Menu>
{
    // Escape opens and closes the pause menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { if (Input.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() { return Input.GetAxis("Mouse ScrollWheel"); }
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool Visible;
    public static void Show() { Visible = true; }
    public static void Hide() { Visible = false; }
}

public class GameCamera : MonoBehaviour
{
    public float m_scroll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_scroll = ZInput.GetMouseScrollWheel(); UpdateMouseCapture(); }

    // The cursor is captured while no UI needs it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool capture = PlayerController.InputFree();
        ZCursor.LockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        if (capture) ZCursor.Hide(); else ZCursor.Show();
    }
}

// Worn items; a changed slot attaches its model, one child renderer, on the next frame.
public class VisEquipment : MonoBehaviour
{
    /// <summary>
    /// Items are materials here, and each model is one renderer in that material. The game's
    /// VisEquipment names items by string and instantiates their prefabs.
    /// </summary>
    public Material m_rightItem, m_chestItem, m_backItem;
    private Material right, chest, back;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_rightItem != right) SetRightItemVisual(right = m_rightItem);
        if (m_chestItem != chest) AttachArmor(chest = m_chestItem);
        if (m_backItem != back) AttachBackItem(back = m_backItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetRightItemVisual(Material item) { AttachItem(item, "RightHand"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AttachArmor(Material item) { AttachItem(item, "Chest"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AttachBackItem(Material item) { AttachItem(item, "Back"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(Material item, string joint)
    {
        var model = new GameObject(joint);
        model.transform.parent = transform;
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { item };
        return model;
    }
}

public class BaseAI : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { }
public class Projectile : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class SpawnSystem : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { public bool m_syncPosition, m_syncRotation, m_syncBodyVelocity; }
public class WearNTear : MonoBehaviour, IDestructible { public bool m_staticPosition; }
public class Destructible : MonoBehaviour, IDestructible { public float m_ttl; public GameObject m_spawnWhenDestroyed; }
public class TreeBase : MonoBehaviour, IDestructible { public GameObject m_logPrefab; }
public class TreeLog : MonoBehaviour, IDestructible { }
public class MineRock : MonoBehaviour, IDestructible { }
public class MineRock5 : MonoBehaviour, IDestructible { }

// Interactive stations.
public class Container : MonoBehaviour, Interactable { public ZNetView m_rootObjectOverride; }
public class Teleport : MonoBehaviour, Interactable { }
public class Vegvisir : MonoBehaviour, Interactable { }
public class Door : MonoBehaviour, Interactable { }
public class Chair : MonoBehaviour, Interactable { }
public class Barber : MonoBehaviour, Interactable { }
public class Bed : MonoBehaviour, Interactable { }
public class CraftingStation : MonoBehaviour, Interactable { }
public class StationExtension : MonoBehaviour, Interactable { }
public class Smelter : MonoBehaviour, Interactable { }
public class CookingStation : MonoBehaviour, Interactable { }
public class Fireplace : MonoBehaviour, Interactable { }
public class Beehive : MonoBehaviour, Interactable { }
public class SapCollector : MonoBehaviour, Interactable { }
public class PrivateArea : MonoBehaviour, Interactable { }
public class MapTable : MonoBehaviour, Interactable { }
public class WispSpawner : MonoBehaviour, Interactable { }
public class ItemStand : MonoBehaviour, Interactable { }
public class ArmorStand : MonoBehaviour, Interactable { }
public class Sign : MonoBehaviour, Interactable { }
public class TeleportWorld : MonoBehaviour, Interactable { }
public class Fermenter : MonoBehaviour, Interactable { }
public class Incinerator : MonoBehaviour, Interactable { }
public class Trap : MonoBehaviour, Interactable { }
public class Turret : MonoBehaviour, Interactable { }
public class ShieldGenerator : MonoBehaviour, Interactable { }
public class Pickable : MonoBehaviour, Interactable { }
public class PickableItem : MonoBehaviour, Interactable { }
public class Feast : MonoBehaviour, Interactable { }
public class OfferingBowl : MonoBehaviour, Interactable { }
public class Vagon : MonoBehaviour, Interactable { }
public class ShipControlls : MonoBehaviour, Interactable { }
