// Stand-in for the game's own classes: the player, his pointer and the buttons it clicks, and the
// boat's trapdoor button.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something the player's pointer can click: OnActivate runs on the click.</summary>
public class GoPointerButton : MonoBehaviour
{
    public string lookText = "";
    public string description = "";
    public bool useAltIcons;

    public virtual void OnActivate(GoPointer pointer) { }
}

/// <summary>The player's pointer, on the camera: it looks along the main camera, shows what it
/// points at, and on a left click activates the button, picks up the item, serves the held item
/// to the item pointed at, or buys the held shop item; a right click lets go of the held item.
/// A held item is carried in front of the camera. Its ray leaves out Ignore Raycast (2) and the walk
/// layer (13) the boats' walk colliders lie on.</summary>
public class GoPointer : MonoBehaviour
{
    public PickupableItem heldItem;
    internal GoPointerButton pointedAt;
    private float reach = 4f;
    private const int Mask = ~(Physics.IgnoreRaycastLayer | (1 << 13));

    /// <summary>What the pointer shows on screen: the look text of what it points at.</summary>
    public string Shown => pointedAt != null ? pointedAt.lookText : "";

    private void Update()
    {
        if (heldItem != null && heldItem.held != this) heldItem = null;
        pointedAt = Look();
        if (pointedAt is ShipItem looked) looked.UpdateLookText();
        if (Input.GetMouseButtonDown(0)) Click();
        else if (Input.GetMouseButtonDown(1) && heldItem != null) DropItem();
    }

    private GoPointerButton Look()
    {
        Camera cam = Camera.main;
        if (cam == null) return null;
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, reach, Mask);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            ItemRigidbody body = hit.collider.GetComponentInParent<ItemRigidbody>();
            GoPointerButton b = body != null ? body.GetShipItem() : hit.collider.GetComponentInParent<GoPointerButton>();
            if (heldItem != null && (b == heldItem || hit.collider.transform.IsChildOf(heldItem.transform))) continue;
            if (b == null) return null;
            if (b is ShipItem item && hit.distance > item.itemClickDistance) return null;
            return b;
        }
        return null;
    }

    private void Click()
    {
        if (heldItem != null)
        {
            if (pointedAt is ShipItem target && target.OnItemClick(heldItem)) return;
            if (pointedAt != null && !(pointedAt is PickupableItem)) { pointedAt.OnActivate(this); return; }
            if (heldItem is ShipItem ware && !ware.sold && ware.Shop != null) ware.Shop.Buy(ware);
            return;
        }
        if (pointedAt is PickupableItem p) PickUp(p);
        else if (pointedAt != null) pointedAt.OnActivate(this);
    }

    public void PickUp(PickupableItem item)
    {
        if (item.held != null) return;
        heldItem = item;
        item.held = this;
    }

    private void LateUpdate()
    {
        if (heldItem == null) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        ShipItem si = heldItem as ShipItem;
        Transform c = cam.transform;
        heldItem.transform.position = c.position + c.forward * (si != null ? si.holdDistance : 1f) + c.up * (si != null ? si.holdHeight : 0f);
        heldItem.transform.rotation = Quaternion.Euler(0f, c.eulerAngles.y + (si != null ? si.heldRotationOffset : 0f), 0f);
    }

    /// <summary>Lets go of the held item where it is.</summary>
    public void DropItem()
    {
        PickupableItem item = heldItem;
        heldItem = null;
        if (item == null) return;
        item.held = null;
        item.OnDrop();
    }
}

/// <summary>The player: his position counts for the boat he stands on and his distance to land.</summary>
public class PlayerControllerMirror : MonoBehaviour
{
    internal static PlayerControllerMirror instance;

    private void Awake() => instance = this;

    private void Update()
    {
        float best = float.MaxValue;
        foreach (Transform island in Refs.islands)
        {
            if (island == null) continue;
            Vector3 d = island.position - transform.position;
            d.y = 0f;
            best = Mathf.Min(best, d.magnitude);
        }
        if (best < float.MaxValue) GameState.distanceToLand = best;
    }
}

/// <summary>A hatch on a boat. On waking it finds its boat (the top of its tree below the shifting
/// world) and its walk collider:
/// the object of the same name elsewhere in the boat that carries a BoxCollider.</summary>
public class GPButtonTrapdoor : GoPointerButton
{
    private Transform importedActualBoat;
    private Transform walkCol;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        importedActualBoat = transform;
        while (importedActualBoat.parent != null && importedActualBoat.parent.name != "_shifting world")
            importedActualBoat = importedActualBoat.parent;
        foreach (BoxCollider box in importedActualBoat.GetComponentsInChildren<BoxCollider>(true))
            if (box.gameObject != gameObject && box.name == name) { walkCol = box.transform; break; }
    }
}
