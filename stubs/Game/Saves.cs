// Stand-in for the game's own classes: the save (the table of saveable scene objects and the list
// of saveable prefab copies, written to and read from a file per slot) and the prefab directory
// the save makes items from. Plain, written from the plug-in's calls; SaveGame, LoadGame and
// PopulateShipItems are real methods, patched by the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>A scene object the save keeps (its pose), at slot sceneIndex of the save table.</summary>
public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;

    private void Start()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.AddObject(this);
    }
}

/// <summary>A copy of a directory prefab the save keeps: made again from directory[prefabIndex]
/// on load. Bought and owned items register themselves.</summary>
public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    /// <summary>The crate the item lies in (0 for none).</summary>
    public int currentCrateId;

    private void Start()
    {
        ShipItem item = GetComponent<ShipItem>();
        if (item == null || item.sold) RegisterToSave();
    }

    private void OnDestroy() => Unregister();

    public void RegisterToSave()
    {
        if (SaveLoadManager.instance != null && !SaveLoadManager.instance.currentPrefabs.Contains(this))
            SaveLoadManager.instance.currentPrefabs.Add(this);
    }

    internal void Unregister()
    {
        if (SaveLoadManager.instance != null) SaveLoadManager.instance.currentPrefabs.Remove(this);
    }

    /// <summary>The save-table slot of the boat the item rides, or -1.</summary>
    public int GetParentObject()
    {
        ShipItem item = GetComponent<ShipItem>();
        Transform boat = item != null ? item.currentActualBoat : null;
        SaveableObject so = boat != null ? boat.GetComponentInChildren<SaveableObject>(true) : null;
        if (so == null && boat != null) so = boat.GetComponentInParent<SaveableObject>();
        return so != null ? so.sceneIndex : -1;
    }
}

/// <summary>The save: slot N is the file "slotN.save" under Application.persistentDataPath.</summary>
public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    private SaveableObject[] currentObjects = new SaveableObject[0];
    internal readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private void Awake() => instance = this;

    public SaveableObject[] GetCurrentObjects() => currentObjects;
    public List<SaveablePrefab> GetCurrentPrefabs() => currentPrefabs;
    public SaveableObject GetObject(int index) => index >= 0 && index < currentObjects.Length ? currentObjects[index] : null;

    public void AddObject(SaveableObject obj)
    {
        if (obj.sceneIndex >= currentObjects.Length) Array.Resize(ref currentObjects, obj.sceneIndex + 1);
        currentObjects[obj.sceneIndex] = obj;
    }

    internal static string SlotPath(int slot) => Path.Combine(Application.persistentDataPath, "slot" + slot + ".save");

    private static Vector3 Origin() =>
        FloatingOriginManager.instance != null ? FloatingOriginManager.instance.ShiftingPosToRealPos(Vector3.zero) : Vector3.zero;

    private static string V(Vector3 v) => v.x.ToString("R", Inv) + " " + v.y.ToString("R", Inv) + " " + v.z.ToString("R", Inv);
    private static string Q(Quaternion q) => q.x.ToString("R", Inv) + " " + q.y.ToString("R", Inv) + " " + q.z.ToString("R", Inv) + " " + q.w.ToString("R", Inv);
    private static float F(string s) => float.Parse(s, Inv);

    /// <summary>Writes every object of the table (slot, real position, rotation) and every
    /// registered prefab copy (index, the boat it rides, pose, state) to the slot's file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        var sb = new StringBuilder();
        Vector3 origin = Origin();
        for (int i = 0; i < currentObjects.Length; i++)
        {
            SaveableObject o = currentObjects[i];
            if (o == null) continue;
            sb.Append("OBJ ").Append(i).Append(' ').Append(V(o.transform.position + origin)).Append(' ').Append(Q(o.transform.rotation)).Append('\n');
        }
        foreach (SaveablePrefab p in currentPrefabs.ToArray())
        {
            if (p == null || p.currentCrateId != 0) continue;
            ShipItem item = p.GetComponent<ShipItem>();
            int slot = item != null ? item.GetCurrentInventorySlot() : -1;
            int parent = p.GetParentObject();
            SaveableObject boat = GetObject(parent);
            Vector3 pos = boat != null ? boat.transform.InverseTransformPoint(p.transform.position) : p.transform.position + origin;
            Quaternion rot = boat != null ? Quaternion.Inverse(boat.transform.rotation) * p.transform.rotation : p.transform.rotation;
            sb.Append("PREFAB ").Append(p.prefabIndex).Append(' ').Append(parent).Append(' ').Append(V(pos)).Append(' ').Append(Q(rot));
            if (item != null)
                sb.Append(' ').Append(item.sold ? 1 : 0).Append(' ').Append(item.amount.ToString("R", Inv)).Append(' ').Append(item.value).Append(' ').Append(slot);
            sb.Append('\n');
        }
        string path = SlotPath(SaveSlots.currentSlot);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, sb.ToString());
        Debug.Log("Game saved to " + path + ".");
    }

    /// <summary>Reads the slot's file: puts the table's objects where they were, and makes every
    /// saved prefab copy again (the copies alive now are removed first).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        string path = SlotPath(SaveSlots.currentSlot);
        if (!File.Exists(path)) { Debug.LogWarning("No save in slot " + SaveSlots.currentSlot + "."); return; }
        GameState.currentlyLoading = true;
        try
        {
            Vector3 origin = Origin();
            foreach (SaveablePrefab p in currentPrefabs.ToArray())
            {
                if (p == null) continue;
                ShipItem old = p.GetComponent<ShipItem>();
                if (old != null) old.DestroyItem(); else Destroy(p.gameObject);
            }
            currentPrefabs.Clear();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(' ');
                if (f[0] == "OBJ")
                {
                    SaveableObject o = GetObject(int.Parse(f[1], Inv));
                    if (o == null) continue;
                    o.transform.position = new Vector3(F(f[2]), F(f[3]), F(f[4])) - origin;
                    o.transform.rotation = new Quaternion(F(f[5]), F(f[6]), F(f[7]), F(f[8]));
                }
                else if (f[0] == "PREFAB") Remake(f, origin);
            }
        }
        finally { GameState.currentlyLoading = false; }
        GameState.playing = true;
        Debug.Log("Game loaded from " + path + ".");
    }

    private void Remake(string[] f, Vector3 origin)
    {
        int index = int.Parse(f[1], Inv);
        PrefabsDirectory dir = PrefabsDirectory.instance;
        GameObject prefab = dir != null && index >= 0 && index < dir.directory.Length ? dir.directory[index] : null;
        if (prefab == null) { Debug.LogWarning("Save: no prefab at directory index " + index + "."); return; }
        SaveableObject boat = GetObject(int.Parse(f[2], Inv));
        Vector3 pos = new Vector3(F(f[3]), F(f[4]), F(f[5]));
        Quaternion rot = new Quaternion(F(f[6]), F(f[7]), F(f[8]), F(f[9]));
        Transform world = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
        GameObject copy = Instantiate(prefab, world);
        copy.SetActive(true);
        copy.transform.position = boat != null ? boat.transform.TransformPoint(pos) : pos - origin;
        copy.transform.rotation = boat != null ? boat.transform.rotation * rot : rot;
        ShipItem item = copy.GetComponent<ShipItem>();
        if (item != null && f.Length > 12)
        {
            item.sold = f[10] == "1";
            item.amount = F(f[11]);
            item.value = int.Parse(f[12], Inv);
        }
        SaveablePrefab sp = copy.GetComponent<SaveablePrefab>();
        if (sp != null) { sp.prefabIndex = index; sp.RegisterToSave(); }
        if (item != null) item.OnLoad();
    }
}

/// <summary>Every item and boat prefab the game can make, by index (the save stores the index),
/// and the sails.</summary>
public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory = new GameObject[0];
    public GameObject[] sails = new GameObject[0];
    private readonly List<ShipItem> shipItems = new List<ShipItem>();

    private void Awake() => instance = this;
    private void Start() => PopulateShipItems();

    /// <summary>Walks the directory: each item prefab learns its own index, and the item list is
    /// made again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateShipItems()
    {
        shipItems.Clear();
        for (int i = 0; i < directory.Length; i++)
        {
            GameObject p = directory[i];
            if (p == null) continue;
            SaveablePrefab sp = p.GetComponent<SaveablePrefab>();
            if (sp != null) sp.prefabIndex = i;
            ShipItem item = p.GetComponent<ShipItem>();
            if (item != null) shipItems.Add(item);
        }
    }
}
