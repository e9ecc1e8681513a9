/*
 * Checks how the cabin_hatch walk collider on the Norvotec sloop is resized when a world starts.
 * It checks that a collider of the same kind elsewhere is not touched, that nothing is resized
 * while the plug-in's Enabled setting is false, and that a trapdoor with no walk collider is
 * logged and skipped. Each case starts from Session.NewWorld, and the setting is flipped through
 * Session.Setting and set back in a finally block, so later tests find it on again.
 */
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HatchFixTests
    {
        private const string Guid = "com.alsatra.sailwind.norvotechatchfix";

        /// <summary>
        /// Looks the collider up by its path under the player's boat, so the tests read the same
        /// object the resize works on.
        /// </summary>
        private static BoxCollider Walk(World w) => w.Boat.transform.Find("walk cols/cabin_hatch").GetComponent<BoxCollider>();

        [Fact]
        public void NorvotecCabinHatchWalkColliderIsSlimmedFromThePluginsStart()
        {
            string log = Session.NewWorld();
            BoxCollider box = Walk(GameHost.World);
            // Against the unresized size checked further down (1.341, 2.18, 0.9), only the height
            // and the depth shrink; the width stays 1.341.
            Assert.Equal(new Vector3(0f, -0.47f, 0.241f), box.center);
            Assert.Equal(new Vector3(1.341f, 1.843f, 0.06f), box.size);
            Assert.Contains("Slimmed cabin_hatch walk collider", log);
        }

        [Fact]
        public void OtherTrapdoorsOtherBoatsAndTheSwitchedOffFixLeaveTheColliderAlone()
        {
            Session.NewWorld();
            World w = GameHost.World;
            // Another trapdoor name on the Norvotec, and a cabin_hatch on another boat.
            BoxCollider Add(GameObject boat, string name)
            {
                // The box's object is renamed to the bare trapdoor name, so it can be matched by
                // name like the real hatch collider.
                var box = World.Child(boat, "walk " + name).AddComponent<BoxCollider>();
                box.gameObject.name = name;
                World.Child(boat, name).AddComponent<GPButtonTrapdoor>();
                return box;
            }
            BoxCollider other = Add(w.Boat, "cargo_hatch");
            BoxCollider chronian = Add(World.Child(w.ShiftingWorld, "BOAT CHRONIAN (cog)"), "cabin_hatch");
            // Vector3.one is a new BoxCollider's default size, so it shows that neither added
            // collider was resized.
            Assert.Equal(Vector3.one, other.size);
            Assert.Equal(Vector3.one, chronian.size);

            ConfigEntryBase_Set(false);
            try
            {
                // A fresh world is needed because the resize is checked when a world starts, not
                // when the setting changes.
                Session.NewWorld();
                Assert.Equal(new Vector3(1.341f, 2.18f, 0.9f), Walk(GameHost.World).size);
            }
            finally { ConfigEntryBase_Set(true); }
        }

        [Fact]
        public void ATrapdoorWithoutItsWalkColliderIsSkippedWithAWarning()
        {
            Session.NewWorld();
            string log = Session.Logged(() =>
                World.Child(World.Child(GameHost.World.ShiftingWorld, "BOAT NORVOTEC 2"), "cabin_hatch").AddComponent<GPButtonTrapdoor>());
            Assert.Contains("cabin_hatch walk collider not found; skipping", log);
        }

        private static void ConfigEntryBase_Set(bool on) => Session.Setting(Guid, "General", "Enabled").BoxedValue = on;
    }
}
