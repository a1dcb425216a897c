// Stand-in for the game's building (Piece, PieceTable, CraftingStation, WearNTear, Container,
// PrivateArea) and the local Player's placement: not the game. The player makes a ghost of the
// selected piece, the host moves it where the player aims, UpdatePlacementGhost judges it and
// TryPlacePiece builds a copy of the piece under a valid ghost.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
    }

    public string m_name = "";
    public PieceCategory m_category;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece;
    public bool m_waterPiece;
    public bool m_noInWater;
    public bool m_invalidPlacementHeightlight;

    public void SetInvalidPlacementHeightlight(bool enabled) => m_invalidPlacementHeightlight = enabled;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public HashSet<Piece> m_enabledPieces = new();
    public HashSet<Piece> m_availablePieces = new();
    public List<List<Piece>> m_availablePiecesByCategory = new();

    /// <summary>Rebuilds what the build menu offers: every enabled piece, also listed by its category.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable()
    {
        m_enabledPieces = m_pieces.Select(go => go.GetComponent<Piece>()).Where(p => p != null && p.m_enabled).ToHashSet();
        m_availablePieces = new HashSet<Piece>(m_enabledPieces);
        m_availablePiecesByCategory = System.Enum.GetValues<Piece.PieceCategory>()
            .Select(category => m_enabledPieces.Where(p => p.m_category == category).ToList())
            .ToList();
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    /// <summary>A piece standing below the water level is wet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWet() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel;
}

public class Container : MonoBehaviour
{
    public string m_name = "$piece_container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
}

/// <summary>A ward: inside its radius only permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_permitted;

    private void Awake() => m_allAreas.Add(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(area => area && !area.m_permitted && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2,
    }
}

public class Player : MonoBehaviour
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
    }

    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public string m_lastMessage;

    /// <summary>Makes the ghost of the selected piece; a ghost's network view gets no ZDO.</summary>
    public void SetupPlacementGhost(Piece selected)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(selected.gameObject, transform.position, Quaternion.identity);
        ZNetView.m_forceDisableInit = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        m_placementStatus = PlacementStatus.Valid;
        m_placementGhost.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (!m_placementGhost || m_placementStatus != PlacementStatus.Valid) return false;
        Instantiate(piece.gameObject, m_placementGhost.transform.position, Quaternion.identity);
        return true;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = msg;
        Debug.Log($"[{type}] {msg}");
    }
}
