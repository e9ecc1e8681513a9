// The gunsmith's board: look at it and click (or press F) to page through
// the spec cards. Proximity text only.
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Shows a floating TextMesh over the gunsmith's board. _page is -1 for the greeting, then 0 to
    /// Pages.Length - 1 for the title and gun cards.
    /// </summary>
    internal class DWGunTalk : MonoBehaviour
    {
        private const float TalkRange = 4f;
        private const float Linger = 14f;

        private int _page = -1;       // -1 = his greeting, 0.. = the spec cards
        private float _quietAt;
        private TextMesh _bubble;
        private DWMerchant _booth;

        // The title card, then one card per gun.
        private static readonly string[] Pages = {
            "Gun Specifications",
            "Name:  Great Naval Gun\nNickname:  Royals\nShot: 18 lbs   -   Weight: 3000 lbs\nRange:  Effective 500 yards  -  Max 1750",
            "Name:  Carronades\nNickname:  Smashers\nShot: 18 lbs   -   Weight: 1000 lbs\nRange:  Effective 300 yards  -  Max 900",
            "Name:  Long Naval Guns\nNickname:  Bow Chasers\nShot: 12 lbs   -   Weight: 1500 lbs\nRange:  Effective 800 yards  -  Max 2000",
            "Name:  Light Naval Guns\nNickname:  Falcons\nShot: 4 lbs   -   Weight: 800 lbs\nRange:  Effective 600 yards  -  Max 1250",
            "Name:  Swivel Guns\nNickname:  Falconette\nShot: 2 lbs Grape   -   Weight: 100 lbs\nRange:  Effective 50 yards  -  Max 200"
        };

        private void Awake()
        {
            _booth = GetComponentInParent<DWMerchant>();
        }

        private void Update()
        {
            // No booth, or the booth is not set up: no card.
            if (_booth == null || !_booth.frozen)
            {
                Hide();
                return;
            }

            // While an item is carried the bubble stays hidden and clicks are ignored, so a click
            // meant for the item never flips a page. _page is kept as it was.
            if (DWItem.Carrying)
            {
                Hide();
                return;
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            bool lookedAt = LookedAt(cam);

            // Only a click or F on the board itself advances the card; the
            // scroll wheel does not flip pages.
            if (lookedAt && (Input.GetMouseButtonDown(0)
                || (Input.GetKeyDown(KeyCode.F) && !DWItem.CtrlHeld)))
            {
                // With 6 pages the greeting at -1 goes to 0, the title card. The last card, 5,
                // wraps to 0, not back to the greeting. Each click restarts the 14 s linger.
                _page = (_page + 1) % Pages.Length;
                _quietAt = Time.time + Linger;
            }

            if (_page < 0)
            {
                // His greeting until you settle on a page.
                if (lookedAt) Show("the old hand\nclick to hear him out");
                else Hide();
                return;
            }

            // A card stays up while he looks at it. It only resets to the greeting once he looks
            // away and the linger has run out.
            if (Time.time > _quietAt && !lookedAt)
            {
                Hide();
                _page = -1;
                return;
            }
            string suffix = _page == Pages.Length - 1
                ? "\n(click to start over)"
                : "\n(click for more info)";
            Show(Pages[_page] + suffix);
        }

        private bool LookedAt(Camera cam)
        {
            RaycastHit hit;
            // Limited to 4 m, and hits on the Ignore Raycast layer are skipped.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward,
                out hit, TalkRange, ~Physics.IgnoreRaycastLayer)) return false;
            // A hit on any child collider of this board counts. A collider belonging to another
            // board does not.
            return hit.collider != null
                && hit.collider.GetComponentInParent<DWGunTalk>() == this;
        }

        private void Show(string text)
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            if (_bubble == null)
            {
                GameObject go = new GameObject("DW_GunTalk");
                go.transform.SetParent(transform, false);
                _bubble = go.AddComponent<TextMesh>();
                _bubble.anchor = TextAnchor.LowerCenter;
                _bubble.alignment = TextAlignment.Center;
                _bubble.fontSize = 56;
                _bubble.characterSize = 0.5f;
                _bubble.color = new Color(0.97f, 0.92f, 0.74f);
            }

            _bubble.gameObject.SetActive(true);
            _bubble.text = text;

            // Hang the bubble just above the highest prop mesh, so a board
            // larger than the sign still reads.
            float top = 1.2f;
            Renderer[] rends = GetComponentsInChildren<Renderer>();
            for (int i = 0; i < rends.Length; i++)
            {
                if (rends[i] == null) continue;
                // The bubble's own TextMesh renderer is skipped, or its height would push itself
                // higher every frame.
                if (rends[i].GetComponent<TextMesh>() != null) continue;
                float h = rends[i].bounds.max.y - transform.position.y;
                if (h > top) top = h;
            }
            _bubble.transform.position = transform.position + Vector3.up * (top + 0.35f);
            _bubble.transform.rotation =
                Quaternion.LookRotation(_bubble.transform.position - cam.transform.position,
                    Vector3.up);

            // Counter the shop prop's scale so the text reads at a set size.
            Vector3 s = transform.lossyScale;
            // For example, a prop at lossyScale 2 gets local 0.01, which gives 0.02 in world
            // space. The 0.001 floor keeps a zero scale from dividing by zero.
            _bubble.transform.localScale = new Vector3(
                0.02f / Mathf.Max(Mathf.Abs(s.x), 0.001f),
                0.02f / Mathf.Max(Mathf.Abs(s.y), 0.001f),
                0.02f / Mathf.Max(Mathf.Abs(s.z), 0.001f));
        }

        private void Hide()
        {
            if (_bubble != null && _bubble.gameObject.activeSelf)
                _bubble.gameObject.SetActive(false);
        }
    }
}
