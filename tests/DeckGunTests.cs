using System;
using System.Reflection;
using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DeckGunTests
    {
        private const string Boat = "BOAT NORVOTEC (sloop)";
        private static readonly Assembly DW = typeof(PirateShip).Assembly;

        /// <summary>An item of <paramref name="kind"/> made by the plug-in's own DWItem.Spawn and set on the
        /// player's deck at <paramref name="local"/>, facing <paramref name="facing"/> (both boat-local).</summary>
        private static GameObject SetOnDeck(string kind, string name, Vector3 local, Vector3 facing)
        {
            Transform boat = GameHost.World.Boat.transform;
            object k = Enum.Parse(DW.GetType("DangerousWaters.ItemKind"), kind);
            var item = (Component)DW.GetType("DangerousWaters.DWItem").GetMethod("Spawn", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new[] { k, (object)boat.TransformPoint(local) });
            item.transform.rotation = Quaternion.LookRotation(boat.TransformDirection(facing), boat.up);
            item.gameObject.name = name;
            return item.gameObject;
        }

        private static readonly FieldInfo LoadedField = typeof(DWGunBase).GetField("_loaded", BindingFlags.Instance | BindingFlags.NonPublic);
        private static bool Loaded(GameObject gun) => (bool)LoadedField.GetValue(gun.GetComponent<DWGunBase>());
        /// <summary>Charged and shotted, as a served gun is (hand-feeding is shown in the aim-and-fire test).</summary>
        private static void Load(GameObject gun) => LoadedField.SetValue(gun.GetComponent<DWGunBase>(), true);

        private static float Train(GameObject gun) => Mathf.DeltaAngle(0f, gun.transform.Find("DW_DeckGunTrain").localEulerAngles.y);

        private static string Run(params string[] commands) => Session.Logged(() => { foreach (string c in commands) GameHost.Command(c); });

        [Fact]
        public void AFalconSetOnTheDeckFacingStarboardBecomesAStarboardDeckGunThatEAimsAndDTrains()
        {
            Session.NewWorld();
            GameObject gun = null;
            string adopted = Run("board");
            adopted += Session.Logged(() => gun = SetOnDeck("GunFalcon", "FALCON", new Vector3(1f, 1f, 2f), Vector3.right));
            adopted += Run("wait 2");
            Assert.Contains("Deck gun 'FALCON': a Falcon (4-pdr) laid up on her carriage", adopted);
            Assert.Contains("Deck gun 'FALCON' (Falcon (4-pdr)) bears to starboard on '" + Boat + "'.", adopted);
            Assert.NotNull(gun.GetComponent<DWGunBase>());

            // E on her lays her: the camera goes behind her muzzle, D heaves her round at the traverse rate (8 deg/s).
            Run("look FALCON");
            Vector3 camBefore = GameHost.World.Camera.transform.position;
            string aim = Run("key E", "hold D", "wait 1", "release D", "frames 1");
            Assert.Contains("AIM enter ('FALCON', E on the gun).", aim);
            Assert.Contains("Aim mode. | Click to fire.", aim);
            Assert.True(Vector3.Distance(camBefore, GameHost.World.Camera.transform.position) > 0.5f);
            Assert.InRange(Train(gun), 7f, 9f);

            // E again leaves the aim and gives the camera back.
            string leave = Run("key E", "frames 1");
            Assert.Contains("AIM leave ('FALCON', E).", leave);
            Assert.True(Vector3.Distance(camBefore, GameHost.World.Camera.transform.position) < 0.01f);
        }

        [Fact]
        public void AHandFedDeckGunOnTheAimFiresHerBallOnALeftClick()
        {
            Session.NewWorld();
            GameObject gun = null;
            Session.Logged(() =>
            {
                GameHost.Command("board");
                gun = SetOnDeck("GunFalcon", "FALCON", new Vector3(1f, 1f, 2f), Vector3.right);
                SetOnDeck("KegSmall", "KEG", new Vector3(-1f, 1f, 1f), Vector3.forward);
                SetOnDeck("Shot4", "BALL", new Vector3(-1f, 1f, 1.8f), Vector3.forward);
                GameHost.Command("wait 2");
            });

            // Served by hand through the game's pointer: a charge from the keg, then the ball.
            string fed = Run("look KEG", "click", "look FALCON", "click", "look cabin_hatch", "key Mouse1",
                             "look BALL", "click", "look FALCON", "click", "frames 2");
            Assert.Contains("Charge rammed home. 24 left in | the keg. Now the ball.", fed);
            Assert.Contains("Shotted. E or right-click to | lay her.", fed);
            Assert.True(Loaded(gun));

            // On the aim, a left click fires her: the priming burns, then one Falcon ball flies.
            string fire = Run("key E", "click", "wait 1");
            Assert.Contains("AIM enter ('FALCON', E on the gun).", fire);
            Assert.Contains("FIRE 1/4: throwing 1 shot.", fire);
            Assert.Contains("FIRE 4/4: gun fired cleanly", fire);
            Assert.False(Loaded(gun));
        }

        [Fact]
        public void AltLFiresEveryLoadedStarboardGunAndNoOtherAndAltJSaysWhenNoLarboardGunIsLoaded()
        {
            Session.NewWorld();
            GameObject s1 = null, s2 = null, port = null, chaser = null;
            Session.Logged(() =>
            {
                GameHost.Command("board");
                s1 = SetOnDeck("GunFalcon", "STBD 1", new Vector3(1f, 1f, 2f), Vector3.right);
                s2 = SetOnDeck("GunSmasher", "STBD 2", new Vector3(1f, 1f, -2f), Vector3.right);
                port = SetOnDeck("GunFalcon", "LARB 1", new Vector3(-1f, 1f, 2f), Vector3.left);
                chaser = SetOnDeck("GunChaser", "CHASER", new Vector3(0f, 1f, 3.5f), Vector3.forward);
                GameHost.Command("wait 2");
            });
            foreach (GameObject g in new[] { s1, s2, port, chaser }) Load(g);

            string starboard = Run("key LeftAlt+L", "wait 2");
            Assert.Contains("Order: fire the starboard battery (L + LeftAlt).", starboard);
            Assert.Contains("BROADSIDE: 2 deck gun(s) to Starboard.", starboard);
            Assert.Contains("Starboard broadside! | 2 gun(s) fire.", starboard);
            Assert.Equal(2, starboard.Split("FIRE 4/4: gun fired cleanly").Length - 1);
            Assert.False(Loaded(s1));
            Assert.False(Loaded(s2));
            Assert.True(Loaded(port));
            Assert.True(Loaded(chaser));

            // With the larboard gun drawn, Alt+J finds none loaded and says so.
            LoadedField.SetValue(port.GetComponent<DWGunBase>(), false);
            string larboard = Run("key LeftAlt+J", "wait 1");
            Assert.Contains("Order: fire the larboard battery (J + LeftAlt).", larboard);
            Assert.Contains("BROADSIDE: no larboard deck gun loaded and run out.", larboard);
            Assert.Contains("No guns loaded and run out | on that side.", larboard);
            Assert.DoesNotContain("FIRE 1/4", larboard);
            Assert.True(Loaded(chaser));
        }

        [Fact]
        public void AltSOnAGunSwingsHerInOnHerPinAndAltSAtNoGunStowsTheRest()
        {
            Session.NewWorld();
            GameObject a = null, b = null;
            Session.Logged(() =>
            {
                GameHost.Command("board");
                a = SetOnDeck("GunFalcon", "GUN A", new Vector3(1f, 1f, 2f), Vector3.right);
                b = SetOnDeck("GunFalcon", "GUN B", new Vector3(-1f, 1f, 2f), Vector3.left);
                GameHost.Command("wait 2");
            });

            // Alt+S on the starboard gun: she comes round 90 degrees, muzzle to the bow, in two seconds.
            string one = Run("look GUN A", "key LeftAlt+S", "wait 3");
            Assert.Contains("Deck gun 'GUN A' stowed on her pin.", one);
            Assert.InRange(Train(a), -90.5f, -89.5f);
            Assert.InRange(Train(b), -0.5f, 0.5f);
            Assert.Contains("[Notification] She is stowed - Alt+S from", Run("key E", "frames 1"));

            // Alt+S with no gun under the pointer stows every gun still run out.
            string all = Run("look cabin_hatch", "key LeftAlt+S", "wait 3");
            Assert.Contains("STOW: 1 deck gun(s) swung in on their pins.", all);
            Assert.Contains("Deck gun 'GUN B' stowed on her pin.", all);
            Assert.InRange(Train(b), 89.5f, 90.5f);

            // From her inboard side Alt+S runs her out again.
            string back = Run("look GUN A", "key LeftAlt+S", "wait 3");
            Assert.Contains("Deck gun 'GUN A' run out.", back);
            Assert.InRange(Train(a), -0.5f, 0.5f);
        }

        [Fact]
        public void ADeckGunSurvivesTheGamesSaveAndLoadAndIsADeckGunOnHerSideAgain()
        {
            Session.NewWorld();
            GameObject old = null;
            Session.Logged(() =>
            {
                GameHost.Command("board");
                old = SetOnDeck("GunGreat", "GREAT", new Vector3(-1f, 1f, 2f), Vector3.left);
                GameHost.Command("wait 2");
            });
            Assert.NotNull(old.GetComponent<DWGunBase>());

            string log = Run("save", "wait 1", "load", "wait 2");
            Assert.Contains("SaveList[pre-save]: 1 prefab(s) queued, 1 of them ours.", log);
            Assert.True(old == null);
            DWGunBase gun = Assert.Single(UnityEngine.Object.FindObjectsOfType<DWGunBase>());
            Assert.Contains("Deck gun '" + gun.name + "': a Great Gun (18-pdr) laid up on her carriage", log);
            Assert.Contains("Deck gun '" + gun.name + "' (Great Gun (18-pdr)) bears to larboard on '" + Boat + "'.", log);
            Vector3 at = GameHost.World.Boat.transform.InverseTransformPoint(gun.transform.position);
            Assert.True(Vector3.Distance(new Vector3(-1f, 1f, 2f), at) < 0.01f, at.ToString());
        }
    }
}
