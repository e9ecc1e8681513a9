using System;
using System.Reflection;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rest of the sea's jobs (loose guns lying on a shallow bottom, the guns that stay,
    /// the sinking switch) and the fitting report around a pirate spawn.</summary>
    public class SeaRestTests
    {
        private const string Guid = "com.seafarer.dangerouswaters";

        [Fact]
        public void AGunLyingTwoMetresUnderOnAShallowBottomIsGoneAfterAMinute()
        {
            // Over the port's sandy shallows, 3 m down.
            ShipItem gun = Guns.OverTheSide(100f);
            string sunk = Session.Logged(() => GameHost.Command("wait 5"));
            Assert.Contains("Gun sink: 'DW_PREFAB_GunFalcon(Clone)' is in the sea at", sunk);
            Assert.InRange(gun.transform.position.y, -3.2f, -2f);
            // The minute runs from her first look lying there, a second or so after she went in.
            string log = Session.Logged(() => GameHost.Command("wait 60"));
            Assert.Matches(@"Gun sink: 'DW_PREFAB_GunFalcon\(Clone\)' went down - a minute lying [23]\.\d m under\. She is gone\.", log);
            Assert.True(gun == null);
        }

        [Fact]
        public void ANailedAHeldAndAnAboardGunStayWhereTheyAre()
        {
            ShopArea area = Guns.OpenBooth();
            ShipItem aboard = Guns.Stow(area, "GunFalcon", Vector3.right);
            // Let go of ashore beside her, and nailed down there; another in his hand ashore.
            ShipItem nailed = Guns.Buy(area, "GunChaser");
            Guns.Run("leave", "key Mouse1");
            typeof(ShipItem).GetField("nailed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(nailed, true);
            ShipItem held = Guns.Buy(area, "GunGreat");
            nailed.gameObject.name = held.gameObject.name = "Gun";
            // A six-metre swell runs over them all.
            string log = Guns.Run("leave", "swell 6", "wait 6");
            Assert.DoesNotContain("Gun sink: 'Gun", log);
            Assert.Same(GameHost.World.Boat.transform, aboard.currentActualBoat);
            Assert.Same(GameHost.World.Camera.GetComponent<GoPointer>(), held.held);
        }

        [Fact]
        public void WithLooseGunsSinkingOffAGunInTheSeaStaysAfloat()
        {
            var sink = Session.Setting(Guid, "Damage", "Loose guns sink");
            object was = sink.BoxedValue;
            try
            {
                sink.BoxedValue = false;
                ShipItem gun = Guns.OverTheSide(300f);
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
