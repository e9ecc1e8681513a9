// Stand-in for the game's own classes: boats and their parts - the embark trigger, the shipyard's
// parts, damage and bilge, keel, mass, buoyancy, masts and sails and the ropes that work them,
// rudder and wheel, mooring, and the parts that carry the boat's sounds. Plain, written from the
// plug-in's calls; BoatEmbarkCollider.Awake is a real method, patched by the plug-in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

internal static class BoatTree
{
    /// <summary>The boat's root: the top of its tree below the shifting world.</summary>
    internal static Transform RootOf(Transform t)
    {
        Transform world = FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
        while (t.parent != null && t.parent != world && t.parent.name != "_shifting world") t = t.parent;
        return t;
    }

    internal static Vector3 PointVelocity(Rigidbody rb, Vector3 p) =>
        rb.velocity + Vector3.Cross(rb.angularVelocity, p - rb.worldCenterOfMass);
}

/// <summary>The boat's embark trigger (its collider, tagged "EmbarkCol"): the player standing in
/// it is aboard (GameState.currentBoat is the boat's root); items in it enter the boat.
/// walkCollider is the boat's walk space.</summary>
public class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
    private Transform boat;
    private Collider trigger;
    private bool playerIn;

    internal Transform BoatRoot => boat != null ? boat : BoatTree.RootOf(transform);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        boat = BoatTree.RootOf(transform);
        trigger = GetComponent<Collider>();
    }

    private void Update()
    {
        PlayerControllerMirror player = PlayerControllerMirror.instance;
        if (trigger == null) trigger = GetComponent<Collider>();
        if (boat == null) boat = BoatTree.RootOf(transform);
        if (player == null || trigger == null) return;
        bool inside = trigger.enabled && trigger.bounds.Contains(player.transform.position);
        if (inside && (!playerIn || GameState.currentBoat == null))
        {
            GameState.currentBoat = boat;
            GameState.lastBoat = boat;
        }
        else if (!inside && playerIn && GameState.currentBoat == boat) GameState.currentBoat = null;
        playerIn = inside;
    }
}

/// <summary>The shipyard's parts of a boat: each part shows its active option and hides the rest.</summary>
public class BoatCustomParts : MonoBehaviour
{
    public List<BoatPart> availableParts = new List<BoatPart>();

    private void Start() => Rebuild();

    public void Rebuild()
    {
        foreach (BoatPart part in availableParts)
            for (int i = 0; i < part.partOptions.Count; i++)
            {
                BoatPartOption o = part.partOptions[i];
                if (o == null) continue;
                bool on = i == part.activeOption;
                foreach (BoatPartOption r in o.requires) if (r != null && !r.gameObject.activeSelf) on = false;
                foreach (BoatPartOption r in o.requiresDisabled) if (r != null && r.gameObject.activeSelf) on = false;
                o.gameObject.SetActive(on);
                if (o.walkColObject != null && o.walkColObject != o.gameObject) o.walkColObject.SetActive(on);
                foreach (GameObject child in o.childOptions) if (child != null) child.SetActive(on);
            }
    }
}

/// <summary>One part of the shipyard's list: its options, and which one is fitted.</summary>
public class BoatPart
{
    public int category;
    public int activeOption;
    public List<BoatPartOption> partOptions = new List<BoatPartOption>();
}

/// <summary>One option of a part: its name, price, fitting cost and mass, its object in the walk
/// space, the options it needs on or off, and the objects that come with it.</summary>
public class BoatPartOption : MonoBehaviour
{
    public string optionName = "";
    public int basePrice;
    public int installCost;
    public float mass;
    public GameObject walkColObject;
    public List<BoatPartOption> requires = new List<BoatPartOption>();
    public List<BoatPartOption> requiresDisabled = new List<BoatPartOption>();
    public GameObject[] childOptions = new GameObject[0];
}

/// <summary>Hull damage (0-1) lets water in, up to waterUnitsCapacity; waterLevel is the bilge's
/// fill (0-1), drained at waterDrainRate; a full bilge sinks her.</summary>
public class BoatDamage : MonoBehaviour
{
    public float waterLevel;
    public float hullDamage;
    public float waterUnitsCapacity = 100f;
    public float waterIntakeRate = 0.5f;
    public float waterDrainRate = 0.05f;
    public float oakum;
    public float waterIntakeChunk = 1f;
    public bool sunk;

    private void FixedUpdate()
    {
        if (sunk || waterUnitsCapacity <= 0f) return;
        float dt = Time.fixedDeltaTime;
        float units = waterLevel * waterUnitsCapacity + (hullDamage * waterIntakeRate - waterDrainRate) * dt;
        waterLevel = Mathf.Clamp01(units / waterUnitsCapacity);
        if (waterLevel >= 1f) sunk = true;
    }
}

/// <summary>The keel: sets the boat's centre of mass, and resists her sliding sideways.</summary>
public class BoatKeel : MonoBehaviour
{
    public Vector3 centerOfMass;
    private float lateralResistance = 2f;

    private void FixedUpdate()
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (rb == null || rb.isKinematic) return;
        rb.centerOfMass = centerOfMass;
        Vector3 side = transform.right;
        float slip = Vector3.Dot(rb.velocity, side);
        rb.AddForce(-side * slip * lateralResistance * rb.mass);
    }
}

/// <summary>The boat's mass: her own, plus the bodies of the items aboard.</summary>
public class BoatMass : MonoBehaviour
{
    private List<ItemRigidbody> itemsOnBoat = new List<ItemRigidbody>();
    private float selfMass = -1f;

    private void Start()
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (selfMass < 0f) selfMass = rb != null ? rb.mass : 0f;
    }

    internal void AddItem(ItemRigidbody item) { if (!itemsOnBoat.Contains(item)) itemsOnBoat.Add(item); }
    internal void RemoveItem(ItemRigidbody item) => itemsOnBoat.Remove(item);

    private void FixedUpdate()
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (rb == null || selfMass < 0f) return;
        itemsOnBoat.RemoveAll(i => i == null);
        float m = selfMass;
        foreach (ItemRigidbody i in itemsOnBoat) if (i.GetBody() != null) m += i.GetBody().mass;
        rb.mass = m;
    }
}

/// <summary>A float point: below the sea it lifts the boat with an upward acceleration of
/// magnitude (m/s²) per metre of depth (times her BoatProbes' force multiplier), less the share of
/// her bilge that is full, damped by dampCoeff times the point's vertical speed.</summary>
public class Buoyancy : MonoBehaviour
{
    public float magnitude = 1f;
    public float dampCoeff = 0.1f;
    private readonly Crest.SampleHeightHelper sea = new Crest.SampleHeightHelper();

    private void FixedUpdate()
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (rb == null || rb.isKinematic) return;
        Vector3 p = transform.position;
        sea.Init(p, 0f, false, this);
        if (!sea.Sample(out float level)) return;
        float depth = level - p.y;
        if (depth <= 0f) return;
        BoatDamage damage = GetComponentInParent<BoatDamage>();
        float flooded = damage != null ? damage.waterLevel : 0f;
        Crest.BoatProbes probes = GetComponentInParent<Crest.BoatProbes>();
        float up = magnitude * depth * (probes != null ? probes._forceMultiplier : 1f) * (1f - flooded) - dampCoeff * BoatTree.PointVelocity(rb, p).y;
        rb.AddForceAtPosition(Vector3.up * up * rb.mass, p);
    }
}

/// <summary>The boat's mooring ropes.</summary>
public class BoatMooringRopes : MonoBehaviour
{
    public PickupableBoatMooringRope[] ropes = new PickupableBoatMooringRope[0];
}

/// <summary>A mooring rope: tied to a cleat, it holds its boat to the cleat by the cleat's spring.</summary>
public class PickupableBoatMooringRope : PickupableItem
{
    private GPButtonDockMooring mooredTo;
    private Vector3 stowedLocalPos;
    private Quaternion stowedLocalRot;
    private float ropeLength = 6f;

    private void Awake()
    {
        stowedLocalPos = transform.localPosition;
        stowedLocalRot = transform.localRotation;
    }

    public void MoorTo(GPButtonDockMooring cleat)
    {
        if (cleat.spring == null) cleat.spring = cleat.gameObject.AddComponent<SpringJoint>();
        cleat.spring.connectedBody = GetComponentInParent<Rigidbody>();
        cleat.spring.maxDistance = ropeLength;
        mooredTo = cleat;
        transform.position = cleat.transform.position;
    }

    public bool IsMoored() => mooredTo != null;

    public void Unmoor()
    {
        if (mooredTo != null && mooredTo.spring != null) mooredTo.spring.connectedBody = null;
        mooredTo = null;
    }

    public void ResetRopePos()
    {
        transform.localPosition = stowedLocalPos;
        transform.localRotation = stowedLocalRot;
    }
}

/// <summary>A cleat: clicked with a mooring rope in hand, it takes the rope.</summary>
public class GPButtonDockMooring : GoPointerButton
{
    public SpringJoint spring;

    private void Awake() { if (spring == null) spring = GetComponent<SpringJoint>(); }

    public override void OnActivate(GoPointer pointer)
    {
        if (!(pointer.heldItem is PickupableBoatMooringRope rope)) return;
        pointer.DropItem();
        rope.MoorTo(this);
    }
}

/// <summary>The boat's references: its masts.</summary>
public class BoatRefs : MonoBehaviour
{
    public Mast[] masts = new Mast[0];
}

/// <summary>A mast: the boat's body its sails push, its sails, the winches that work them, its
/// rope attachment points and colliders, and the sails it starts with.</summary>
public class Mast : MonoBehaviour
{
    public Rigidbody shipRigidbody;
    public List<GameObject> sails = new List<GameObject>();
    public GPButtonRopeWinch[] leftAngleWinch = new GPButtonRopeWinch[0];
    public GPButtonRopeWinch[] rightAngleWinch = new GPButtonRopeWinch[0];
    public GPButtonRopeWinch[] midAngleWinch = new GPButtonRopeWinch[0];
    public GPButtonRopeWinch[] reefWinch = new GPButtonRopeWinch[0];
    public Transform[] midRopeAtt = new Transform[0];
    public Transform[] mastReefAtt = new Transform[0];
    public Transform[] mastReefAttExtension = new Transform[0];
    public Transform walkColMast;
    public CapsuleCollider[] mastCols = new CapsuleCollider[0];
    public GameObject startSailPrefab;
    public GameObject[] startSailPrefabs = new GameObject[0];
    public float[] startSailsHeightOffsets = new float[0];
    public float startSailHeightOffset;
    public float mastHeight = 10f;
    public Color startingSailColor = Color.white;

    private void Start()
    {
        if (shipRigidbody == null) shipRigidbody = GetComponentInParent<Rigidbody>();
        if (sails.Count > 0) return;
        if (startSailPrefab != null) AttachInitialSail(startSailPrefab, startSailHeightOffset);
        for (int i = 0; i < startSailPrefabs.Length; i++)
            if (startSailPrefabs[i] != null)
                AttachInitialSail(startSailPrefabs[i], i < startSailsHeightOffsets.Length ? startSailsHeightOffsets[i] : startSailHeightOffset);
    }

    private void AttachInitialSail(GameObject prefab, float height)
    {
        GameObject sailObj = Instantiate(prefab, transform.position, transform.rotation);
        sailObj.SetActive(true);
        Sail sail = sailObj.GetComponent<Sail>();
        if (sail != null) sail.ChangeInstallHeight(height - sail.GetCurrentInstallHeight());
        AttachSailToMast(sailObj);
        if (sail != null) sail.ChangeSailColor(startingSailColor);
    }

    /// <summary>The sail goes up this mast: it pushes this mast's boat, and the mast's winches work
    /// its ropes.</summary>
    public void AttachSailToMast(GameObject sailObj)
    {
        int n = sails.Count;
        sailObj.transform.SetParent(transform, true);
        sails.Add(sailObj);
        Sail sail = sailObj.GetComponent<Sail>();
        if (sail != null)
        {
            sail.shipRigidbody = shipRigidbody != null ? shipRigidbody : GetComponentInParent<Rigidbody>();
            sail.UpdateInstallPosition();
        }
        SailConnections c = sailObj.GetComponent<SailConnections>();
        if (c == null) return;
        if (n < reefWinch.Length && reefWinch[n] != null) reefWinch[n].rope = c.reefController;
        if (n < midAngleWinch.Length && midAngleWinch[n] != null) midAngleWinch[n].rope = c.angleControllerMid;
        if (n < leftAngleWinch.Length && leftAngleWinch[n] != null) leftAngleWinch[n].rope = c.angleControllerLeft;
        if (n < rightAngleWinch.Length && rightAngleWinch[n] != null) rightAngleWinch[n].rope = c.angleControllerRight;
    }
}

/// <summary>A sail: its area and how far it is let out (currentUnroll 0-1) make the wind push its
/// boat at its windcenter; upwindEfficiency is how much of a cross wind still drives her ahead.</summary>
public class Sail : MonoBehaviour
{
    public int prefabIndex;
    public string sailName = "";
    public float sailArea = 20f;
    public float currentUnroll = 1f;
    public float upwindEfficiency = 0.3f;
    public Transform windcenter;
    public Rigidbody shipRigidbody;
    private float installHeight;
    private float unamplifiedForwardForce;
    private float unamplifiedSidewayForce;
    private float forcePerSquareMetre = 0.6f;

    public float GetCurrentInstallHeight() => installHeight;
    public void ChangeInstallHeight(float change) => installHeight += change;
    public void UpdateInstallPosition()
    {
        Vector3 p = transform.localPosition;
        transform.localPosition = new Vector3(p.x, installHeight, p.z);
    }

    public float GetScaleY() => transform.localScale.y;
    public float GetScaleZ() => transform.localScale.z;
    public void LoadScale(float scaleY, float scaleZ) => transform.localScale = new Vector3(transform.localScale.x, scaleY, scaleZ);

    public void ChangeSailColor(Color color)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            if (r.material != null) r.material.color = color;
    }

    private void FixedUpdate()
    {
        unamplifiedForwardForce = unamplifiedSidewayForce = 0f;
        if (shipRigidbody == null || shipRigidbody.isKinematic || currentUnroll <= 0f) return;
        Transform at = windcenter != null ? windcenter : transform;
        Vector3 wind = Wind.currentWind - BoatTree.PointVelocity(shipRigidbody, at.position);
        wind.y = 0f;
        Vector3 ahead = shipRigidbody.transform.forward, side = shipRigidbody.transform.right;
        float along = Vector3.Dot(wind, ahead), across = Vector3.Dot(wind, side);
        float k = sailArea * currentUnroll * forcePerSquareMetre;
        unamplifiedForwardForce = k * (Mathf.Max(0f, along) + upwindEfficiency * Mathf.Abs(across));
        unamplifiedSidewayForce = k * across;
        shipRigidbody.AddForceAtPosition(ahead * unamplifiedForwardForce + side * unamplifiedSidewayForce, at.position);
    }
}

/// <summary>Which rope controllers work a sail.</summary>
public class SailConnections : MonoBehaviour
{
    public RopeController reefController;
    public RopeController angleControllerMid;
    public RopeController angleControllerLeft;
    public RopeController angleControllerRight;
}

/// <summary>A rope worked by a winch: currentLength (0-1) runs toward currentTargetLength at
/// speed; changed says it moved since its work was last done.</summary>
public class RopeController : MonoBehaviour
{
    public float currentLength;
    public bool changed;
    private float currentTargetLength = -1f;
    private float speed = 0.25f;

    internal float Target { get => currentTargetLength; set => currentTargetLength = Mathf.Clamp01(value); }

    protected virtual void Update()
    {
        if (currentTargetLength < 0f) currentTargetLength = currentLength;
        if (!Mathf.Approximately(currentLength, currentTargetLength))
        {
            currentLength = Mathf.MoveTowards(currentLength, currentTargetLength, speed * Time.deltaTime);
            changed = true;
        }
        if (changed) { changed = false; Apply(); }
    }

    protected virtual void Apply() { }
}

/// <summary>The reefing rope of a sail: its length is how far the sail is let out (the other way
/// round when reverseReefing).</summary>
public class RopeControllerSailReef : RopeController
{
    public Sail sail;
    public bool reverseReefing;

    protected override void Apply()
    {
        if (sail != null) sail.currentUnroll = Mathf.Clamp01(reverseReefing ? 1f - currentLength : currentLength);
    }
}

/// <summary>The anchor's rope, paid out and hauled in by its winch.</summary>
public class RopeControllerAnchor : RopeController
{
}

/// <summary>A winch: clicked, it hauls its rope in a quarter, or, once home, lets it out again.</summary>
public class GPButtonRopeWinch : GoPointerButton
{
    public RopeController rope;

    public override void OnActivate(GoPointer pointer)
    {
        if (rope == null) return;
        float t = rope.Target < 0f ? rope.currentLength : rope.Target;
        rope.Target = t <= 0.001f ? 1f : t - 0.25f;
    }
}

/// <summary>The rudder: turned to its angle, it swings the boat in proportion to her way.</summary>
public class Rudder : MonoBehaviour
{
    private float angle;
    private float turnPerKnot = 0.02f;

    internal float Angle { get => angle; set => angle = Mathf.Clamp(value, -35f, 35f); }

    private void FixedUpdate()
    {
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (rb == null || rb.isKinematic || angle == 0f) return;
        float way = Vector3.Dot(rb.velocity, rb.transform.forward);
        rb.AddTorque(rb.transform.up * (-angle * way * turnPerKnot * rb.mass));
        transform.localRotation = Quaternion.Euler(0f, angle, 0f);
    }
}

/// <summary>The wheel: clicked, it puts the rudder over a step, to port and back to starboard in
/// turn; its AudioSource creaks as it turns.</summary>
public class GPButtonSteeringWheel : GoPointerButton
{
    private Rudder rudder;
    private float step = 10f;

    public override void OnActivate(GoPointer pointer)
    {
        if (rudder == null) rudder = BoatTree.RootOf(transform).GetComponentInChildren<Rudder>(true);
        if (rudder == null) return;
        if (Mathf.Abs(rudder.Angle + step) > 35f) step = -step;
        rudder.Angle += step;
        AudioSource creak = GetComponent<AudioSource>();
        if (creak != null && creak.clip != null) creak.Play();
    }
}

/// <summary>A jib's boom, swung to leeward of the wind.</summary>
public class JibAngleMaster : MonoBehaviour
{
    private float maxAngle = 40f;

    private void FixedUpdate()
    {
        Transform boat = BoatTree.RootOf(transform);
        float across = Vector3.Dot(Wind.currentWind, boat.right);
        float yaw = across == 0f ? 0f : -Mathf.Sign(across) * maxAngle;
        transform.localRotation = Quaternion.Slerp(transform.localRotation, Quaternion.Euler(0f, yaw, 0f), 0.05f);
    }
}

/// <summary>The hull as the player walks against it: hullCol is the collider tree that stands for
/// it (its own when none is given).</summary>
public class HullPlayerCollider : MonoBehaviour
{
    private Transform hullCol;

    private void Awake() { if (hullCol == null) hullCol = transform; }
}

/// <summary>A hull surface that grows dirty with time and is cleaned by the player.</summary>
public class CleanableObject : MonoBehaviour
{
    private float dirt;
    private float dirtPerHour = 0.01f;

    private void Update() => dirt = Mathf.Clamp01(dirt + dirtPerHour * Time.deltaTime / 3600f);
}

/// <summary>The boat's water sounds: each keeps its AudioSource playing, its volume rising with the
/// boat's speed through the water (from noSpeed to fullSpeed metres a second).</summary>
public abstract class BoatWaterSound : MonoBehaviour
{
    protected virtual float noSpeed => 0.5f;
    protected virtual float fullSpeed => 6f;

    private void Update()
    {
        AudioSource a = GetComponent<AudioSource>();
        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (a == null || a.clip == null) return;
        float speed = rb != null ? rb.velocity.magnitude : 0f;
        a.volume = Mathf.Clamp01((speed - noSpeed) / (fullSpeed - noSpeed));
        if (a.volume > 0f && !a.isPlaying) { a.loop = true; a.Play(); }
        else if (a.volume <= 0f && a.isPlaying) a.Stop();
    }
}

public class HullSplash8 : BoatWaterSound { }
public class HullSplash4 : BoatWaterSound { protected override float fullSpeed => 4f; }
public class AnimSplash : BoatWaterSound { protected override float noSpeed => 2f; }
public class BoatSplashCrest : BoatWaterSound { protected override float noSpeed => 1f; }
public class WaveSound : BoatWaterSound { protected override float noSpeed => -1f; }
