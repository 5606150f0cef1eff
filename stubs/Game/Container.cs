// Stand-in for the game's Container (a chest with its inventory and lid), TombStone, Piece and PrivateArea (a ward) (no game here).
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    // The lid: one child shown while the chest is open, the other while it is shut.
    public GameObject m_open;
    public GameObject m_closed;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_open = Lid("Open");
        m_closed = Lid("Closed");
        UpdateUseVisual();
    }

    private GameObject Lid(string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
    }

    private void UpdateUseVisual()
    {
        bool open = m_nview.IsOwner() ? m_inUse : m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        m_open.SetActive(open);
        m_closed.SetActive(!open);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name) + "\n[E] Open";
    }

    // Opens the chest window when the user may: not somebody else's private chest, not inside a ward, not in use
    // by another (the owner refuses other clients only, as the game's open request does).
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (m_privacy == PrivacySetting.Private && m_piece.GetCreator() != ((Player)character).GetPlayerID())
        {
            Say("You can't open this");
            return true;
        }
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            Say("This area is protected");
            return true;
        }
        if (!m_nview.IsOwner() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
        {
            Say("It's in use");
            return true;
        }
        m_nview.ClaimOwnership();
        InventoryGui.instance.Show(this);
        return true;
    }

    private static void Say(string text)
    {
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }
}

// Marks a grave.
public class TombStone : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    private long m_creator;

    public long GetCreator()
    {
        return m_creator;
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    // False inside any active ward (measured across the ground, as wards reach all the way up).
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        foreach (PrivateArea area in Object.FindObjectsOfType<PrivateArea>())
        {
            Vector3 d = area.transform.position - point;
            if (new Vector2(d.x, d.z).magnitude < area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}
