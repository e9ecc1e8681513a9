// Stand-in for the game's own classes: the global game state, the sun's clock, the wind and the
// storms, the player's purses, the notification line, the save slot, the floating origin, and
// the ports, regions and islands of the world. Plain state, written from the plug-in's calls.
using System;
using UnityEngine;

public static class GameState
{
    public static bool playing;
    public static bool justStarted;
    public static bool sleeping;
    public static bool indoors;
    public static bool loadingScenes;
    public static bool currentlyLoading;
    public static bool loadingBoatLocalItems;
    /// <summary>The boat the player stands on (its root under the shifting world), or null.</summary>
    public static Transform currentBoat;
    public static Transform lastBoat;
    public static Transform lastOwnedBoat;
    /// <summary>Metres from the player to the nearest island.</summary>
    public static float distanceToLand;
}

/// <summary>The sun and the world's clock: localTime runs from 0 to 24, one game hour per
/// secondsPerHour of game time.</summary>
public class Sun : MonoBehaviour
{
    public static Sun sun;
    public float localTime = 12f;
    private float secondsPerHour = 60f;

    private void Awake() => sun = this;
    private void Update()
    {
        if (secondsPerHour > 0f) localTime += Time.deltaTime / secondsPerHour;
        if (localTime >= 24f) localTime -= 24f;
    }

    /// <summary>0 by day, 1 by night, ramping over dawn (5-6) and dusk (20-21).</summary>
    public float GetNightLerp()
    {
        float t = localTime;
        if (t >= 6f && t <= 20f) return 0f;
        if (t > 20f && t < 21f) return t - 20f;
        if (t > 5f && t < 6f) return 6f - t;
        return 1f;
    }
}

/// <summary>The wind: currentWind is its vector, its magnitude read as knots; the world lets it
/// blow between minimumMagnitude and maximumMagnitude.</summary>
public class Wind : MonoBehaviour
{
    public static Wind instance;
    public static Vector3 currentWind;
    private float minimumMagnitude = 4f;
    private float maximumMagnitude = 22f;

    private void Awake() => instance = this;
}

/// <summary>The storms: a storm is a place with a radius; GetNormalizedDistance is 0 at its centre
/// and 1 at or beyond its edge.</summary>
public class WeatherStorms : MonoBehaviour
{
    public static WeatherStorms instance;
    private Transform currentStorm;
    private float stormRadius = 3000f;

    private void Awake() => instance = this;

    /// <summary>The weather makes up a storm centred on <paramref name="storm"/> (null: none).</summary>
    public void SetStorm(Transform storm) => currentStorm = storm;

    public float GetNormalizedDistance()
    {
        Transform player = PlayerControllerMirror.instance != null ? PlayerControllerMirror.instance.transform : null;
        Vector3 at = player != null ? player.position : GameState.currentBoat.position;
        Vector3 d = at - currentStorm.position;
        d.y = 0f;
        return Mathf.Clamp01(d.magnitude / stormRadius);
    }
}

/// <summary>The player's money: one purse per currency, indexed like PortRegion.</summary>
public static class PlayerGold
{
    public static int[] currency = new int[4];

    public static string GetCurrencyName(int index) =>
        index >= 0 && index < (int)PortRegion.none ? ((PortRegion)index) + " coin" : "gold";
}

/// <summary>The exchange: a price in gold, as coin of the region.</summary>
public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;
    private float[] goldRates = { 1f, 1f, 1f, 1f };

    private void Awake() => instance = this;

    public float GetBuyPriceInCurrency(PortRegion region, float goldPrice, bool round)
    {
        float p = goldPrice * goldRates[(int)region];
        return round ? Mathf.Round(p) : p;
    }
}

/// <summary>The interface's sounds: the last one asked for is kept.</summary>
public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    internal string lastSound;

    private void Awake() => instance = this;
    public void PlayGoldSound() => lastSound = "gold";
}

/// <summary>The money line on the screen: the last change of a purse shown.</summary>
public class MoneyNotification : MonoBehaviour
{
    public static MoneyNotification instance;
    internal int lastAmount, lastCurrency;

    private void Awake() => instance = this;
    public void PlayNotif(int amount, int currencyIndex)
    {
        lastAmount = amount;
        lastCurrency = currencyIndex;
        Console.Out.WriteLine("[Money] " + (amount >= 0 ? "+" : "") + amount + " " + PlayerGold.GetCurrencyName(currencyIndex));
    }
}

/// <summary>The notification line: one text shown for a time (written to standard output, the
/// host's screen).</summary>
public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    internal string text = "";
    internal float until;

    private void Awake() => instance = this;
    private void Update() { if (text.Length > 0 && Time.time >= until) text = ""; }

    public void ShowNotification(string message, float seconds)
    {
        text = message ?? "";
        until = Time.time + seconds;
        Console.Out.WriteLine("[Notification] " + text.Replace("\n", " | "));
    }
}

public static class SaveSlots
{
    public static int currentSlot;
}

/// <summary>The floating origin: the world ("_shifting world") is moved back under the player when
/// he strays more than shiftDistance from the origin, and the total shift is kept.</summary>
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;
    private float shiftDistance = 2000f;
    private Vector3 totalShift;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        PlayerControllerMirror player = PlayerControllerMirror.instance;
        if (player == null) return;
        Vector3 p = player.transform.position;
        p.y = 0f;
        if (p.magnitude <= shiftDistance) return;
        totalShift += p;
        transform.position -= p;
        if (!player.transform.IsChildOf(transform)) player.transform.position -= p;
    }

    public Vector3 ShiftingPosToRealPos(Vector3 shifting) => shifting + totalShift;
}

/// <summary>Scene-wide references: the islands, by index.</summary>
public static class Refs
{
    public static Transform[] islands = new Transform[0];
}

public enum PortRegion { Alankh, Emerald, Medi, none }

/// <summary>A port: registered in Port.ports at its portIndex when it starts.</summary>
public class Port : MonoBehaviour
{
    public static Port[] ports = new Port[0];
    public int portIndex;
    public string portName = "";
    public PortRegion region = PortRegion.none;
    public IslandEconomy island;

    private void Start()
    {
        if (portIndex >= ports.Length) Array.Resize(ref ports, portIndex + 1);
        ports[portIndex] = this;
    }

    public string GetPortName() => portName;

    /// <summary>The port's man: the shopkeeper standing nearest the port.</summary>
    public Shopkeeper GetDude()
    {
        Shopkeeper best = null;
        float bestD = float.MaxValue;
        foreach (Shopkeeper k in FindObjectsOfType<Shopkeeper>())
        {
            float d = Vector3.Distance(k.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = k; }
        }
        return best;
    }
}

/// <summary>A region of the world, and the port region (currency, law) it belongs to.</summary>
public class Region : MonoBehaviour
{
    public PortRegion portRegion = PortRegion.none;
}

/// <summary>An island's economy.</summary>
public class IslandEconomy : MonoBehaviour
{
}

/// <summary>An island's scenery: the island it belongs to, as an index into Refs.islands.</summary>
public class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
}

/// <summary>An island as seen from afar; it carries the island's economy.</summary>
public class IslandHorizon : MonoBehaviour
{
    public IslandEconomy economy;
}
