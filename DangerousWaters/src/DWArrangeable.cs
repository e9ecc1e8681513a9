using UnityEngine;

namespace DangerousWaters
{
    // Move items at will. Alt+F grabs whatever your crosshair finds; R turns it 15 degrees,
    // the mouse wheel one degree a notch; F or a click sets it down.
    internal class DWArrangeable : MonoBehaviour
    {
        /// <summary>
        /// Only one piece is carried at a time. The field is static, so every DWArrangeable checks
        /// the same slot.
        /// </summary>
        private static DWArrangeable _carried;
        /// <summary>
        /// This is the frame on which a piece was set down. Without it, an Alt+F that drops one
        /// piece could grab another in the same frame, because every instance reads the same key
        /// press.
        /// </summary>
        private static int _droppedOnFrame = -1;

        /// <summary>
        /// The carry distance is measured once and kept for the life of the component; -1 means it
        /// has not been measured yet.
        /// </summary>
        private float _carry = -1f;

        private static string NameOf(Collider c)
        {
            return c == null ? "?" : c.name + "' (layer " + c.gameObject.layer + (c.isTrigger ? ", trigger" : ", solid") + ")";
        }

        private static bool _saidBlocked;

        private void Update()
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            if (_carried == this)
            {
                // The piece is held CarryDistance along the line of sight, 0.4 m below it.
                transform.position = cam.transform.position + cam.transform.forward * CarryDistance() + Vector3.down * 0.4f;

                if (Input.GetKeyDown(KeyCode.R)) transform.Rotate(0f, 15f, 0f, Space.World);
                float wheel = Input.GetAxis("Mouse ScrollWheel");
                // Any wheel movement past 0.01 turns the piece exactly one degree, however large
                // the scroll.
                if (Mathf.Abs(wheel) > 0.01f) transform.Rotate(0f, wheel > 0f ? 1f : -1f, 0f, Space.World);

                if (Input.GetMouseButtonDown(0) || (Input.GetKeyDown(KeyCode.F) && !DWItem.CtrlHeld))
                {
                    _carried = null;
                    _droppedOnFrame = Time.frameCount;
                    SetDown();
                }
                // A carried piece runs none of the grab logic below.
                return;
            }
            // Nothing is grabbed while another piece, or a DWItem, is in hand.
            if (_carried != null || DWItem.Carrying) return;
            if (Time.frameCount == _droppedOnFrame) return;
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!(alt && Input.GetKeyDown(KeyCode.F)) || DWItem.CtrlHeld) return;

            RaycastHit[] hits;
            try
            {
                // This reaches 4 m on every layer. Triggers are included here and skipped by hand
                // below.
                hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 4f, ~0,
                    QueryTriggerInteraction.Collide);
            }
            catch
            {
                // If the raycast throws, this frame's grab is dropped without a message.
                return;
            }
            if (hits == null || hits.Length == 0) return;
            // RaycastAll returns hits in no set order, so they are sorted nearest-first before the
            // walk.
            System.Array.Sort(hits, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            // Walk the hits nearest-first. Triggers and the merchant's own stock are
            // skipped; the first other collider in front of this piece blocks the grab,
            // and that is logged once.
            string blocker = "";
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null) continue;
                global::DangerousWaters.DWArrangeable hit = h.collider.GetComponentInParent<global::DangerousWaters.DWArrangeable>();
                if (hit == this)
                {
                    _carried = this;
                    global::DangerousWaters.DWNotify.Show(
                        "Carrying it. R turns 15 degrees, the wheel one degree, F or click sets it down.", 4f);
                    return;
                }
                // A nearer arrangeable piece blocks this one. That piece's own Update does the
                // grabbing.
                if (hit != null) { blocker = NameOf(h.collider); break; }
                if (h.collider.isTrigger) continue; // a volume, never a thing you grab
                if (h.collider.GetComponentInParent<global::DangerousWaters.DWMerchant>() != null) continue; // his own stock
                blocker = NameOf(h.collider);
                break;
            }
            // The flag is static, so only the first blocked grab of all pieces is logged.
            if (blocker != "" && !_saidBlocked)
            {
                _saidBlocked = true;
                global::DangerousWaters.DWLog.Info("Booth: Alt+F found '" + blocker +
                    "' in front of '" + name + "' - that is what your crosshair found, not the piece.");
            }
        }

        // How far in front of the camera to hold a carry: nine tenths of the piece's own
        // breadth, between two and eight metres.
        private float CarryDistance()
        {
            // For example, a 5 m breadth holds the piece at 4.5 m, a 1 m breadth at 2 m, and 12 m
            // at 8 m. With no renderers it is held at 2 m.
            if (_carry > 0f) return _carry;
            float size = 0f;
            Renderer[] rs = GetComponentsInChildren<Renderer>();
            for (int i = 0; i < rs.Length; i++)
            {
                // Renderers with empty bounds add nothing to the breadth.
                if (rs[i] == null || rs[i].bounds.size.sqrMagnitude < 0.000001f) continue;
                float b = Mathf.Max(rs[i].bounds.size.x, rs[i].bounds.size.z);
                if (b > size) size = b;
            }
            _carry = Mathf.Clamp(size * 0.9f, 2f, 8f);
            return _carry;
        }

        private void SetDown()
        {
            // Lower it until its feet rest on whatever ground is under it; its own
            // colliders (or its merchant's) are never that ground.
            DWMerchant owner = GetComponentInParent<DWMerchant>();
            // All of the merchant's colliders are switched off, or only this piece's if it has no
            // merchant. Their earlier states are recorded so they can be put back as they were.
            Collider[] mine = owner != null ? owner.GetComponentsInChildren<Collider>(true) : GetComponentsInChildren<Collider>(true);
            bool[] was = new bool[mine.Length];
            for (int i = 0; i < mine.Length; i++)
            {
                if (mine[i] == null) { continue; }
                was[i] = mine[i].enabled;
                mine[i].enabled = false;
            }
            try
            {
                RaycastHit hit;
                // If no ground is found, the piece stays where it was released. The finally block
                // still restores the colliders.
                if (!DWGround.Under(transform.position + Vector3.up * 1f,
                        12f, null, out hit)) return;

                Renderer[] rs = GetComponentsInChildren<Renderer>();
                // A piece with no renderers has its pivot put on the ground.
                if (rs.Length == 0) { transform.position = new Vector3(transform.position.x, hit.point.y, transform.position.z); return; }
                Bounds b = rs[0].bounds;
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                // This moves the piece so its lowest bound meets the hit. For example, a hit at y
                // 2.0 with bounds bottom at 2.6 lowers it 0.6.
                transform.position += Vector3.up * (hit.point.y - b.min.y);
            }
            finally
            {
                // This runs on every path, including the early returns above. Null slots were
                // never touched.
                for (int i = 0; i < mine.Length; i++) if (mine[i] != null) mine[i].enabled = was[i];
            }
        }

        /// <summary>
        /// A piece disabled while carried gives up the slot, so other pieces can be grabbed.
        /// </summary>
        private void OnDisable() { if (_carried == this) _carried = null; }
    }
}
