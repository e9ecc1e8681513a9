// Stand-in for the game's own classes: the items the player picks up and carries (ShipItem and
// its kin), their physics bodies, crates and the crate window. Plain state, written from the
// plug-in's calls; the methods the plug-in patches are real and are called where the game would.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum TransactionCategory { other, toolsAndSupplies, furniture }

/// <summary>Something the pointer can pick up; held is the pointer holding it.</summary>
public class PickupableItem : GoPointerButton
{
    public GoPointer held;

    /// <summary>Called by the pointer when it lets go of the item.</summary>
    public virtual void OnDrop() { }
}

/// <summary>A trade good: what a crate of goods holds.</summary>
public class Good : MonoBehaviour
{
    public float goodValue;
}

/// <summary>An item of the ship's world: bought in a shop, carried, saved. An item without a
/// Rigidbody of its own gets a separate body (ItemRigidbody) when it wakes; aboard a boat that
/// body rides the boat and the item follows it (ExtraFixedUpdate, each physics step).</summary>
public class ShipItem : PickupableItem
{
    public bool sold;
    public int value;
    public new string name = "";
    public float mass = 1f;
    public float amount = 1f;
    public bool big;
    public TransactionCategory category;
    public bool allowPlacingItems = true;

    public float holdDistance = 1.1f;
    public float holdHeight;
    public float furniturePlaceHeight;
    public float itemClickDistance = 3f;
    public float heldRotationOffset;
    public float inventoryScale = 1f;
    public float inventoryRotation;
    public float inventoryRotationX;
    public float floaterHeight;
    public bool delayLook;
    public bool wallAttachment;

    public Transform currentActualBoat;
    public ShipItem currentCargoCarrier;
    public ItemRigidbody itemRigidbodyC;

    private ShopArea shopArea;
    private Vector3 shopPos;
    private Quaternion shopRot = Quaternion.identity;
    private Collider currentBoatCollider;
    private Transform world;
    private bool nailed;
    private bool riding;
    private Vector3 rideAt, placedAt;
    private Quaternion rideTurn, placedTurn;

    private static readonly List<Collider> _embarkCols = new List<Collider>();
    private static float _embarkColsAt = -1f;

    internal ShopArea Shop { get => shopArea; set => shopArea = value; }

    private void Awake()
    {
        world = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
        // A copy of a live item comes with the original's body: it gets its own.
        if (itemRigidbodyC != null && itemRigidbodyC.GetShipItem() != this) itemRigidbodyC = null;
        if (itemRigidbodyC == null && GetComponent<Rigidbody>() == null) MakeBody();
    }

    private void MakeBody()
    {
        var go = new GameObject(gameObject.name + " body") { layer = gameObject.layer };
        go.transform.SetParent(world, false);
        go.transform.position = transform.position;
        go.transform.rotation = transform.rotation;
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.mass = mass;
        rb.isKinematic = true;
        rb.useGravity = false;
        Collider own = GetComponent<Collider>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        if (own != null)
        {
            Bounds b = own.bounds;
            box.center = transform.InverseTransformPoint(b.center);
            box.size = b.size;
        }
        else box.size = Vector3.one * 0.3f;
        itemRigidbodyC = go.AddComponent<ItemRigidbody>();
        itemRigidbodyC.Init(this, rb);
    }

    private void OnDestroy()
    {
        if (itemRigidbodyC != null && itemRigidbodyC.GetShipItem() == this) Destroy(itemRigidbodyC.gameObject);
    }

    private bool InCrate => transform.parent != null && transform.parent.GetComponent<CrateInventory>() != null;

    private void FixedUpdate()
    {
        // Aboard, she follows her body (or the boat) first: a boat moved since is checked where she now is.
        RideBoat();
        ExtraFixedUpdate();
        if (!InCrate) CheckEmbark();
    }

    /// <summary>An item with a Rigidbody of its own has no separate body to follow: bought and aboard,
    /// loose on deck, it rides the boat from where it was last put on her (a ware keeps to its shop).</summary>
    private void RideBoat()
    {
        Transform boat = currentActualBoat;
        if (boat == null || !sold || itemRigidbodyC != null || held != null || InCrate) { riding = false; return; }
        if (!riding || transform.position != placedAt || transform.rotation != placedTurn)
        {
            rideAt = boat.InverseTransformPoint(transform.position);
            rideTurn = Quaternion.Inverse(boat.rotation) * transform.rotation;
        }
        transform.position = placedAt = boat.TransformPoint(rideAt);
        transform.rotation = placedTurn = boat.rotation * rideTurn;
        riding = true;
    }

    private void BodyToItem()
    {
        if (itemRigidbodyC == null) return;
        itemRigidbodyC.transform.position = transform.position;
        itemRigidbodyC.transform.rotation = transform.rotation;
    }

    /// <summary>Plays the part of the boat's embark trigger: the item is inside an "EmbarkCol"
    /// collider's bounds, or has left it.</summary>
    private void CheckEmbark()
    {
        if (_embarkColsAt != Time.fixedTime)
        {
            _embarkColsAt = Time.fixedTime;
            _embarkCols.Clear();
            foreach (Collider c in FindObjectsOfType<Collider>())
                if (c.enabled && c.CompareTag("EmbarkCol")) _embarkCols.Add(c);
        }
        Vector3 p = transform.position;
        if (currentBoatCollider != null && currentBoatCollider.enabled && currentBoatCollider.bounds.Contains(p)) return;
        foreach (Collider c in _embarkCols)
            if (c != null && c.bounds.Contains(p)) { EnterBoat(c); return; }
        if (currentBoatCollider != null || currentActualBoat != null) ExitBoat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterBoat(Collider embarkCol)
    {
        currentBoatCollider = embarkCol;
        BoatEmbarkCollider embark = embarkCol.GetComponent<BoatEmbarkCollider>();
        currentActualBoat = embark.BoatRoot;
        if (itemRigidbodyC == null) return;
        BodyToItem();
        itemRigidbodyC.transform.SetParent(currentActualBoat, true);
        BoatMass boatMass = currentActualBoat.GetComponentInChildren<BoatMass>(true);
        if (boatMass != null) boatMass.AddItem(itemRigidbodyC);
    }

    private void ExitBoat()
    {
        if (itemRigidbodyC != null && currentActualBoat != null)
        {
            BoatMass boatMass = currentActualBoat.GetComponentInChildren<BoatMass>(true);
            if (boatMass != null) boatMass.RemoveItem(itemRigidbodyC);
            itemRigidbodyC.transform.SetParent(world, true);
        }
        currentBoatCollider = null;
        currentActualBoat = null;
    }

    /// <summary>Aboard, the item rides its body (which rides the boat); in hand or in a crate, the
    /// body follows the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ExtraFixedUpdate()
    {
        if (currentActualBoat == null) return;
        Transform body = itemRigidbodyC.transform;
        if (held != null || InCrate)
        {
            body.position = transform.position;
            body.rotation = transform.rotation;
        }
        else
        {
            transform.position = body.position;
            transform.rotation = body.rotation;
        }
    }

    /// <summary>The player's inventory slot the item is in, -1 for none: a carried-in item is in
    /// none, otherwise its body knows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetCurrentInventorySlot()
    {
        if (currentCargoCarrier != null) return -1;
        return itemRigidbodyC.inventorySlot;
    }

    /// <summary>Let go of: re-homed under the world, dropped into the sea when off any boat with nothing
    /// above the sea under it to land on (ashore, let go of part-way into the ground, it rests on top of it),
    /// and sent back to its shelf unless bought.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDrop()
    {
        if (transform.parent == null && world != null) transform.SetParent(world, true);
        Vector3 p = transform.position;
        float sea = OceanHeight.SeaLevel(p);
        bool landsOn = currentActualBoat != null;
        Collider own = GetComponent<Collider>();
        Vector3 top = own != null && own.bounds.max.y > p.y ? new Vector3(p.x, own.bounds.max.y, p.z) : p;
        float rest = p.y;
        foreach (RaycastHit h in Physics.RaycastAll(top, Vector3.down, 100f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
            if (h.point.y > sea && !h.collider.transform.IsChildOf(transform) && (itemRigidbodyC == null || !h.collider.transform.IsChildOf(itemRigidbodyC.transform)))
            { landsOn = true; rest = Mathf.Max(rest, h.point.y); }
        if (!landsOn) transform.position = new Vector3(p.x, Mathf.Min(p.y, sea), p.z);
        else if (currentActualBoat == null) transform.position = new Vector3(p.x, rest, p.z);
        BodyToItem();
        if (!sold) ReturnToShopPos();
    }

    /// <summary>Back to its place in the shop (out of the hand first).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnToShopPos()
    {
        if (held != null)
        {
            if (held.heldItem == this) held.heldItem = null;
            held = null;
        }
        transform.position = shopArea != null ? shopArea.transform.TransformPoint(shopPos) : shopPos;
        transform.rotation = shopRot;
        BodyToItem();
    }

    /// <summary>Called by the save when the item has been made again from the save.</summary>
    public virtual void OnLoad() { }

    public void AddToShop(ShopArea area)
    {
        shopArea = area;
        if (area.itemsForSale == null) area.itemsForSale = new List<ShipItem>();
        if (!area.itemsForSale.Contains(this)) area.itemsForSale.Add(this);
        shopPos = area.transform.InverseTransformPoint(transform.position);
        shopRot = transform.rotation;
    }

    /// <summary>The price in the shop's coin: value times the spawner's price factor, through the
    /// exchange when there is one.</summary>
    internal int GetPrice()
    {
        ShopItemSpawner spawner = transform.parent != null ? transform.parent.GetComponent<ShopItemSpawner>() : null;
        float gold = value * (spawner != null ? spawner.priceMult : 1f);
        int region = shopArea.RegionIndex();
        if (CurrencyMarket.instance != null && region >= 0 && region < (int)PortRegion.none)
            return Mathf.RoundToInt(CurrencyMarket.instance.GetBuyPriceInCurrency((PortRegion)region, gold, true));
        return Mathf.RoundToInt(gold);
    }

    public string GetSellPriceString() => GetPrice() + " " + PlayerGold.GetCurrencyName(shopArea.RegionIndex());

    internal string PriceLine() =>
        !sold && shopArea != null && shopArea.RegionIndex() >= 0 ? "\nbuy: " + GetSellPriceString() : "";

    public virtual void UpdateLookText() => lookText = name + PriceLine();

    /// <summary>Clicked while the pointer holds another item; true when the click was used.</summary>
    public virtual bool OnItemClick(PickupableItem heldItem) => false;

    public void DestroyItem()
    {
        SaveablePrefab sp = GetComponent<SaveablePrefab>();
        if (sp != null) sp.Unregister();
        if (held != null && held.heldItem == this) held.heldItem = null;
        if (shopArea != null && shopArea.itemsForSale != null) shopArea.itemsForSale.Remove(this);
        if (itemRigidbodyC != null) Destroy(itemRigidbodyC.gameObject);
        Destroy(gameObject);
    }
}

/// <summary>The physics body of an item, a separate object; it counts in its boat's mass.</summary>
public class ItemRigidbody : MonoBehaviour
{
    private ShipItem shipItem;
    private Rigidbody body;
    internal int inventorySlot = -1;

    internal void Init(ShipItem item, Rigidbody rb) { shipItem = item; body = rb; }
    public ShipItem GetShipItem() => shipItem;
    public Rigidbody GetBody() => body;
}

/// <summary>A crate: amount is how many of containedPrefab are in it. Its contents are made when
/// it is first opened, and held by its CrateInventory.</summary>
public class ShipItemCrate : ShipItem
{
    public GameObject containedPrefab;
    public Good goodC;
    public CrateInventory crateInventory;

    /// <summary>The crate's worth from what it holds.</summary>
    internal void SetValueFromContents()
    {
        ShipItem one = containedPrefab != null ? containedPrefab.GetComponent<ShipItem>() : null;
        float each = goodC != null ? goodC.goodValue : one != null ? one.value : 0f;
        value = Mathf.RoundToInt(each * amount);
    }

    /// <summary>A crate made again from the save is priced again from its contents.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad() => SetValueFromContents();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateLookText() =>
        lookText = (amount > 0f ? name + "\n" + amount + " inside" : "crate") + PriceLine();

    /// <summary>The crate's goods made as items and put in its inventory, once.</summary>
    internal void Fill()
    {
        if (crateInventory == null) crateInventory = GetComponent<CrateInventory>();
        if (crateInventory == null || containedPrefab == null || crateInventory.containedItems.Count > 0) return;
        for (int i = 0; i < (int)amount; i++)
        {
            GameObject g = Instantiate(containedPrefab, transform);
            g.transform.localPosition = Vector3.zero;
            ShipItem it = g.GetComponent<ShipItem>();
            if (it == null) { Destroy(g); continue; }
            it.sold = sold;
            crateInventory.Put(it);
        }
    }
}

/// <summary>What a crate holds; the items are laid in rows inside it every frame.</summary>
public class CrateInventory : MonoBehaviour
{
    private static int _nextId;
    public List<ShipItem> containedItems = new List<ShipItem>();
    internal int crateId;

    private void Awake() => crateId = ++_nextId;

    internal void Put(ShipItem item)
    {
        containedItems.Add(item);
        SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
        if (sp != null) sp.currentCrateId = crateId;
        item.transform.SetParent(transform, true);
    }

    public void WithdrawItem(ShipItem item)
    {
        if (!containedItems.Remove(item)) return;
        SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
        if (sp != null) sp.currentCrateId = 0;
        ShipItemCrate crate = GetComponent<ShipItemCrate>();
        if (crate != null) crate.amount = Mathf.Max(0f, crate.amount - 1f);
        Transform world = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
        item.transform.SetParent(world, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        containedItems.RemoveAll(i => i == null);
        ShipItem crate = GetComponent<ShipItem>();
        CrateInventoryUI window = CrateInventoryUI.instance;
        bool open = window != null && window.showingUI && window.currentCrate == this;
        for (int i = 0; i < containedItems.Count; i++)
        {
            ShipItem it = containedItems[i];
            if (!open || !window.Lay(it, i))
            {
                it.transform.position = transform.TransformPoint(new Vector3((i % 6 - 2.5f) * 0.08f, 0.1f, (i / 6 % 5 - 2f) * 0.08f));
                it.transform.rotation = transform.rotation;
            }
            if (crate != null) { it.currentActualBoat = crate.currentActualBoat; it.sold = crate.sold; }
        }
    }
}

/// <summary>Prices a crate from its contents when it starts.</summary>
public class CrateValueSetter : MonoBehaviour
{
    private void Start()
    {
        ShipItemCrate crate = GetComponentInParent<ShipItemCrate>();
        if (crate != null) crate.SetValueFromContents();
    }
}

/// <summary>The crate window: one crate open at a time, its grid sized by the crate's mesh; the crate's items
/// are laid in the grid's cells in front of the camera, one a cell, turned as each shows in an inventory.</summary>
public class CrateInventoryUI : MonoBehaviour
{
    public static CrateInventoryUI instance;
    public bool showingUI;
    public CrateInventory currentCrate;
    public Mesh[] containerMeshes = new Mesh[0];
    public Vector2 grid;

    private void Awake() => instance = this;

    /// <summary>Host: the player opens the crate's window.</summary>
    public void OpenCrate(CrateInventory crate)
    {
        currentCrate = crate;
        showingUI = true;
        ShipItemCrate sic = crate.GetComponent<ShipItemCrate>();
        if (sic != null) sic.Fill();
        grid = GetCrateDimensions();
    }

    /// <summary>Lays the open crate's item <paramref name="i"/> in its cell, row by row; false when the grid has no cell for it.</summary>
    internal bool Lay(ShipItem item, int i)
    {
        int cols = (int)grid.x, rows = (int)grid.y;
        Camera cam = Camera.main;
        if (i >= cols * rows || cam == null) return false;
        Transform c = cam.transform;
        item.transform.position = c.position + c.forward * 0.6f + c.right * ((i % cols - (cols - 1) * 0.5f) * 0.08f)
            + c.up * (((rows - 1) * 0.5f - i / cols) * 0.08f);
        item.transform.rotation = Quaternion.Euler(item.inventoryRotationX, c.eulerAngles.y + item.inventoryRotation, 0f);
        return true;
    }

    public void CloseCrate()
    {
        showingUI = false;
        currentCrate = null;
    }

    /// <summary>Columns by rows of the open crate's grid, by which container mesh the crate wears.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetCrateDimensions()
    {
        MeshFilter mf = currentCrate.GetComponent<MeshFilter>();
        int index = mf != null ? System.Array.IndexOf(containerMeshes, mf.sharedMesh) : -1;
        switch (index)
        {
            case 0: return new Vector2(4, 3);
            case 1: return new Vector2(5, 4);
            case 3: return new Vector2(4, 2);
            default: return new Vector2(5, 4);
        }
    }
}
