// Stands in for the game's world pieces around the chests: wards (PrivateArea), build pieces
// (Piece, WearNTear), doors, ships, the zone grid (ZoneSystem with its global keys), the game
// session (Game with the player profile and stats), the input reader ZInput, the open-window
// checks (Menu, TextInput, Chat, Minimap, Hud, StoreGui, FejdStartup), the save counter
// SaveSystem, the add-on list DLCMan and Utils.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys { NoPortals, TeleportAll }
public enum PlayerStatType { DoorsOpened, DoorsClosed, PlaceStacks, Stacking }

// A ward: inside its radius only permitted players may open things.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public Piece m_piece;
    public ZNetView m_nview;
    public bool m_enabled = true;

    void Awake() { m_allAreas.Add(this); m_piece = GetComponent<Piece>(); m_nview = GetComponent<ZNetView>(); }
    void OnDestroy() => m_allAreas.Remove(this);

    bool Permits(long playerID) => m_piece != null && m_piece.GetCreator() == playerID || IsPermitted(playerID);
    public bool IsPermitted(long playerID) => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_permitted, 0L) == playerID;
    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    // False when an enabled ward covering point keeps the local player out.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
            if (area && area.IsEnabled() && area.IsInside(point, radius) && !area.Permits(me)) return false;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    // The creator stands in the ZDO, so every peer's copy of the piece knows it.
    void Awake() => m_creator = GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        GetComponent<ZNetView>()?.GetZDO()?.Set(ZDOVars.s_creator, uid);
    }
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;
}

// A built piece's wear: when it breaks, what it holds is told (a chest spills) and the piece goes,
// its ZDO with it.
public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}
public class Ship : MonoBehaviour { }

// A door opens and shuts on use; a locked one needs its key item.
public class Door : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_checkGuardStone = true;
    public ItemDrop m_keyItem;
    public float m_hoverOffset;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    // A locked door may be opened but, once open, not shut again.
    public bool CanInteract() => (m_keyItem == null || m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0) && m_nview.IsValid();

    // A locked door opens for a character holding its key, which the lock uses up.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract() || m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        if (m_keyItem != null)
        {
            var key = character.GetInventory().GetAllItems().Find(i => i.m_shared.m_name == m_keyItem.m_itemData.m_shared.m_name);
            if (key == null) { character.Message(MessageHud.MessageType.Center, "$msg_door_needkey"); return false; }
            return UseItem(character, key);
        }
        Open((character.transform.position - transform.position).normalized);
        return true;
    }

    // A matching key opens the lock and is used up.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_keyItem == null || item.m_shared.m_name != m_keyItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item);
        Open((user.transform.position - transform.position).normalized);
        return true;
    }

    public void Open(Vector3 userDir) => m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, userDir) < 0f);

    // state 0 is shut, 1 open forwards, -1 open backwards.
    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        bool open = zdo.GetInt(ZDOVars.s_state, 0) == 0;
        zdo.Set(ZDOVars.s_state, open ? (forward ? 1 : -1) : 0);
        Game.instance?.IncrementPlayerStat(open ? PlayerStatType.DoorsOpened : PlayerStatType.DoorsClosed, 1f);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public struct SectorIndex { public int x, y; public SectorIndex(int x, int y) { this.x = x; this.y = y; } }

    void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s((int)System.MathF.Floor((point.x + 32f) / 64f), (int)System.MathF.Floor((point.z + 32f) / 64f));

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool classic)
        => System.Math.Abs(a.x - b.x) <= radius && System.Math.Abs(a.y - b.y) <= radius;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

// The running game: the player profile and its stats.
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public GameObject m_playerPrefab;

    void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.m_playerStats[stat] = m_playerProfile.m_playerStats.GetValueOrDefault(stat) + amount;

    public void SavePlayerProfile(bool setLogoutPoint, bool saveToCloud = false)
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }
}

// The saved character: the player's data as a ZPackage, and stats.
public class PlayerProfile
{
    public long m_playerID;
    public byte[] m_playerData;
    public bool m_saved;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        m_playerID = player.GetPlayerID();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    // Saving writes the profile's file (kept here as bytes): the player id, then the player data.
    public byte[] m_savedData;
    public bool Save()
    {
        if (m_playerData == null) return m_saved = false;
        var file = new ZPackage();
        file.Write(m_playerID);
        file.Write(m_playerData);
        m_savedData = file.GetArray();
        return m_saved = true;
    }

    // Loading reads the profile's file back.
    public bool Load()
    {
        if (m_savedData == null) return false;
        var file = new ZPackage(m_savedData);
        m_playerID = file.ReadLong();
        m_playerData = file.ReadByteArray();
        return true;
    }

    public ZPackage LoadPlayerDataFromDisk() => m_savedData != null ? new ZPackage(m_savedData) : null;
}

// The world's saves, counted.
public static class SaveSystem
{
    public static uint s_saveNumber;
    public static uint GetSaveNumber() => s_saveNumber;
}

// The add-ons installed with the game.
public class DLCMan
{
    public static readonly DLCMan instance = new DLCMan();
    public readonly HashSet<string> m_installed = new HashSet<string>();
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

// The host's input: keys and buttons held or pressed this frame.
public static class ZInput
{
    public static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    public static readonly HashSet<string> s_buttons = new HashSet<string>(), s_buttonsDown = new HashSet<string>();
    public static bool s_gamepad, s_touch;
    public static Vector2 pointerPosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keys.Contains(key);
    public static bool GetButton(string name) => s_buttons.Contains(name);
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsExclusiveGamepadActive() => s_gamepad && !s_touch;
    public static bool IsTouchActive() => s_touch;
}

public class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
public class FejdStartup : MonoBehaviour { public static FejdStartup instance; void Awake() => instance = this; }

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    void Awake() => instance = this;
    public bool HasFocus() => m_focus;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelection, m_radial;
    public GameObject m_rootObject;
    public TMPro.TMP_Text m_hoverName;
    void Awake() => instance = this;
    void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    // The crosshair's hover text names what the player looks at.
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_hoverName == null) return;
        var hover = player != null ? player.GetHoverObject() : null;
        var chest = hover != null ? hover.GetComponentInParent<Container>() : null;
        m_hoverName.text = chest != null ? chest.GetHoverText() : "";
    }
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelection;
    public static bool InRadial() => instance != null && instance.m_radial;
}

public static class Utils
{
    // The prefab's name: the object name less any "(Clone)" suffix.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf('('); return (i >= 0 ? name.Substring(0, i) : name).Trim(); }
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float x = v1.x - v0.x, z = v1.z - v0.z; return System.MathF.Sqrt(x * x + z * z); }
}

// The game's camera; the plug-in reads its facing.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
}

// The game's save format versions; inventories are written at Item version 110.
public static class Version
{
    public enum Item { Current = 110 }
}
