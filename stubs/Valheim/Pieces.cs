// Stand-in for the game Valheim (assembly_valheim): build pieces, crafting stations, chests, wards.
// Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Only this file's DropTable, TombStone, Vagon and Ship are bare classes; CraftingStation and
/// PrivateArea add themselves to a static list in Awake and leave it in OnDestroy, and Piece,
/// Container and PrivateArea keep creator, in-use and enabled values in the ZDO of their ZNetView.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public PieceCategory m_category;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsCreator() => Player.m_localPlayer != null && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Crafting (level 1) costs m_amount; each upgrade to a higher level costs m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> stations)
    {
        foreach (CraftingStation s in m_allStations)
        {
            if (s.m_name == name && Vector3.Distance(s.transform.position, point) <= range) stations.Add(s);
        }
    }
}

/// <summary>
/// DropTable is empty in this stub, unlike the game's DropTable, which holds the drop entries it
/// rolls from.
/// </summary>
[Serializable]
public class DropTable
{
}

/// <summary>
/// TombStone, Vagon and Ship have empty bodies here, unlike the game's classes, which carry their
/// own fields and behaviour.
/// </summary>
public class TombStone : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private, Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public Vagon m_wagon;
    public ZNetView m_rootObjectOverride;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // Private: the creator alone.
    private bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Public) return true;
        return m_piece != null && m_piece.GetCreator() == playerID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}

// A ward: inside its radius, only permitted players may act.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    private ZNetView m_nview;
    private readonly List<KeyValuePair<long, string>> m_permitted = new List<KeyValuePair<long, string>>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 p = transform.position;
        float dx = point.x - p.x, dz = point.z - p.z;
        return Mathf.Sqrt(dx * dx + dz * dz) <= m_radius + radius;
    }

    private bool IsPermitted(long playerID) => m_permitted.Exists(p => p.Key == playerID);

    // Host API.
    public void SetEnabled(bool enabled) => m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    public void AddPermitted(long playerID, string name) => m_permitted.Add(new KeyValuePair<long, string>(playerID, name));
}
