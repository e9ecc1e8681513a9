using System;
using System.IO;
using System.Reflection;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rest of the sea's jobs (loose guns lying on a shallow bottom, the guns that stay,
    /// the sinking switch) and of the shared helpers (the swivel gun file per save slot, the fitting
    /// report around a pirate spawn).</summary>
    public class SeaRestTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";
        private static readonly Assembly Dw = typeof(DangerousWatersPlugin).Assembly;

        /// <summary>A falcon gun item made the plug-in's way (DWItem.Spawn), lying in the world.</summary>
        private static ShipItem Falcon(Vector3 at)
        {
            object falcon = Enum.Parse(Dw.GetType("DangerousWaters.ItemKind"), "GunFalcon");
            var made = (Component)Dw.GetType("DangerousWaters.DWItem").GetMethod("Spawn", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new[] { falcon, (object)at });
            made.transform.SetParent(GameHost.World.ShiftingWorld.transform, true);
            return made.GetComponent<ShipItem>();
        }

        [Fact]
        public void AGunLyingTwoMetresUnderOnAShallowBottomIsGoneAfterAMinute()
        {
            Session.NewWorld();
            // A sandy bottom three metres down, off the sloop's beam.
            GameObject bottom = World.Child(GameHost.World.ShiftingWorld, "shallows");
            bottom.transform.position = new Vector3(0f, -3.5f, 40f);
            bottom.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
            ShipItem gun = Falcon(new Vector3(0f, -0.2f, 40f));

            string sunk = Session.Logged(() => GameHost.Command("wait 5"));
            Assert.Contains("Gun sink: 'DW_GunFalcon' is in the sea at", sunk);
            Assert.True(gun != null);
            Assert.InRange(gun.transform.position.y, -3.2f, -2f);

            string log = Session.Logged(() => GameHost.Command("wait 60"));
            Assert.Matches(@"Gun sink: 'DW_GunFalcon' went down - a minute lying [23]\.\d m under\. She is gone\.", log);
            Assert.True(gun == null);
        }

        [Fact]
        public void ANailedAHeldAndAnAboardGunStayWhereTheyAre()
        {
            Session.NewWorld();
            ShipItem nailed = Falcon(new Vector3(0f, -0.2f, 40f));
            typeof(ShipItem).GetField("nailed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(nailed, true);
            ShipItem held = Falcon(new Vector3(10f, -0.2f, 40f));
            held.held = GameHost.World.Camera.GetComponent<GoPointer>();
            // Low in the sloop, inside her embark trigger but under the surface.
            ShipItem aboard = Falcon(new Vector3(0f, 0.1f, 0f));

            string log = Session.Logged(() => GameHost.Command("wait 5"));
            Assert.DoesNotContain("Gun sink:", log);
            Assert.Same(GameHost.World.Boat.transform, aboard.currentActualBoat);
            foreach (ShipItem g in new[] { nailed, held, aboard })
            {
                Assert.True(g != null);
                Assert.True(g.transform.position.y > -0.3f, g.transform.position.ToString());
            }
        }

        [Fact]
        public void WithLooseGunsSinkingOffAGunInTheSeaStaysAfloat()
        {
            var sink = Session.Setting(Guid, "Damage", "Loose guns sink");
            object was = sink.BoxedValue;
            try
            {
                sink.BoxedValue = false;
                ShipItem gun = Guns.OverTheSide(0.2f, 40f);
                float y = gun.transform.position.y;
                string log = Session.Logged(() => GameHost.Command("wait 8"));
                Assert.DoesNotContain("Gun sink:", log);
                Assert.True(gun != null);
                Assert.Equal(y, gun.transform.position.y, 2);
            }
            finally { sink.BoxedValue = was; }
        }

        [Fact]
        public void AForceSpawnIsFramedByTheFittingReportOfThePlayersBoat()
        {
            Session.NewWorld();
            var force = Session.Setting(Guid, "Debug", "Force spawn works without debug hotkeys");
            object was = force.BoxedValue;
            try
            {
                force.BoxedValue = true;
                GameHost.Command("time 12");
                GameHost.Command("board");
                // The Bone Isle grounds, outside the Fort Aestrin patrol.
                GameHost.Command("go 13500 25180");
                GameHost.Command("wait 4");
                string log = Session.Logged(() => { GameHost.Command("key LeftAlt+P"); GameHost.Command("frames 5"); });
                string report = @"FITTING \[{0}\] 'BOAT NORVOTEC \(sloop\)': mass 4000, CoM \([-0-9., ]+\), inertia \([-0-9., ]+\), kinematic True, colliders \d+ \(\d+ solid\), keel CoM \([-0-9., ]+\)\.";
                var before = System.Text.RegularExpressions.Regex.Match(log, string.Format(report, "BEFORE pirate spawn"));
                var after = System.Text.RegularExpressions.Regex.Match(log, string.Format(report, "AFTER pirate spawn"));
                Assert.True(before.Success, log);
                Assert.True(after.Success, log);
                // Before the hull is made, after she is in the water, the same unchanged fit.
                int cloned = log.IndexOf("Pirate hull: 'BOAT NORVOTEC (prefab) DW_PIRATE' cloned", StringComparison.Ordinal);
                Assert.True(before.Index < cloned && cloned < after.Index);
                Assert.Equal(before.Value.Substring(before.Value.IndexOf(':')), after.Value.Substring(after.Value.IndexOf(':')));
            }
            finally { force.BoxedValue = was; }
        }
    }
}
