// Stand-in for the game's own classes: shopkeepers, the shop areas they sell from and the
// spawners that stock the shelves. Plain, written from the plug-in's calls; Shopkeeper.Start is
// a real method, patched by the plug-in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A shopkeeper: belongs to an island's economy and a region (the coin he takes), stands
/// at his shop by day and at home by night.</summary>
public class Shopkeeper : MonoBehaviour
{
    private IslandEconomy economy;
    private Region parentRegion;
    private Transform homePos;
    private Vector3 homeLocalPos;
    private Vector3 shopLocalPos;
    private Quaternion shopRotation = Quaternion.identity;
    private ShopArea shop;
    private bool started;

    internal Region ParentRegion => parentRegion;

    /// <summary>Learns his island (from the island scenery he stands under), his region, his shop
    /// pose and his home.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        IslandSceneryScene scenery = transform.parent.GetComponent<IslandSceneryScene>();
        economy = Refs.islands[scenery.parentIslandIndex].GetComponent<IslandHorizon>().economy;
        if (parentRegion == null) parentRegion = GetComponentInParent<Region>();
        shopLocalPos = transform.localPosition;
        shopRotation = transform.rotation;
        if (homePos != null) homeLocalPos = transform.parent.InverseTransformPoint(homePos.position);
        else homeLocalPos = shopLocalPos;
        started = true;
    }

    private void Update()
    {
        if (!started || transform.parent == null) return;
        bool night = Sun.sun != null && Sun.sun.GetNightLerp() > 0.5f;
        transform.localPosition = night ? homeLocalPos : shopLocalPos;
        if (!night) transform.rotation = shopRotation;
    }

    public void RegisterShop(ShopArea area)
    {
        shop = area;
        if (area.keeper == null) area.keeper = this;
    }
}

/// <summary>A shop: the items for sale in it, the keeper who sells them. Open by day while its
/// keeper is to be seen, or at night too when openAtNight.</summary>
public class ShopArea : MonoBehaviour
{
    public Shopkeeper keeper;
    public Renderer keeperRenderer;
    public List<ShipItem> itemsForSale = new List<ShipItem>();
    public bool openAtNight;

    /// <summary>The purse the shop takes: its keeper's region, -1 when he has none.</summary>
    internal int RegionIndex() =>
        keeper != null && keeper.ParentRegion != null ? (int)keeper.ParentRegion.portRegion : -1;

    internal bool IsOpen()
    {
        if (keeperRenderer == null || !keeperRenderer.enabled || !keeperRenderer.gameObject.activeInHierarchy) return openAtNight;
        return openAtNight || Sun.sun == null || Sun.sun.GetNightLerp() < 0.5f;
    }

    /// <summary>The player buys the item: its price leaves his purse for the shop's region.</summary>
    internal bool Buy(ShipItem item)
    {
        if (!IsOpen()) { Notify("The shop is closed."); return false; }
        int region = RegionIndex();
        if (region < 0) { Notify("Nobody here to sell you that."); return false; }
        int price = item.GetPrice();
        if (PlayerGold.currency[region] < price) { Notify("You cannot afford that (" + item.GetSellPriceString() + ")."); return false; }
        PlayerGold.currency[region] -= price;
        if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayGoldSound();
        if (MoneyNotification.instance != null) MoneyNotification.instance.PlayNotif(-price, region);
        item.sold = true;
        itemsForSale.Remove(item);
        item.Shop = null;
        SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
        if (sp != null) sp.RegisterToSave();
        return true;
    }

    private static void Notify(string text)
    {
        if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(text, 3f);
    }
}

/// <summary>A shelf spot: keeps one itemPrefab for sale on it, and puts a fresh one there a while
/// after the last was bought or taken away (not at night unless availableAtNight).</summary>
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public bool availableAtNight;
    public float priceMult = 1f;
    private ShipItem current;
    private float restockAt;
    private float restockSeconds = 60f;

    private void Start() => Stock();

    private void Update()
    {
        if (current != null && !current.sold && current.transform.parent == transform) return;
        if (current != null) { current = null; restockAt = Time.time + restockSeconds; }
        if (Time.time < restockAt) return;
        if (!availableAtNight && Sun.sun != null && Sun.sun.GetNightLerp() > 0.5f) return;
        Stock();
    }

    private void Stock()
    {
        if (itemPrefab == null || current != null) return;
        GameObject g = Instantiate(itemPrefab, transform.position, transform.rotation, transform);
        g.SetActive(true);
        current = g.GetComponent<ShipItem>();
        if (current == null) return;
        current.sold = false;
        foreach (ShopArea area in FindObjectsOfType<ShopArea>())
        {
            Collider c = area.GetComponent<Collider>();
            if (c != null && c.bounds.Contains(transform.position)) { current.AddToShop(area); break; }
        }
    }
}
