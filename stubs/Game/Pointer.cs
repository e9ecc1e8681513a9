// Stand-in for the game's own classes: the player's pointer and the buttons it clicks, and the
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

/// <summary>The player's pointer.</summary>
public class GoPointer : MonoBehaviour
{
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
