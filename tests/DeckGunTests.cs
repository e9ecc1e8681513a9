using DangerousWaters;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Deck guns bought at the Fort Aestrin booth and set on his sloop's deck.
    public class DeckGunTests
    {
        private static float Train(ShipItem gun) => Mathf.DeltaAngle(0f, gun.transform.Find("DW_DeckGunTrain").localEulerAngles.y);

        [Fact]
        public void AFalconSetOnTheDeckFacingStarboardBecomesAStarboardDeckGunThatEAimsAndDTrains()
        {
            ShopArea area = Guns.OpenBooth();
            ShipItem gun = null;
            string adopted = Session.Logged(() => gun = Guns.Stow(area, "GunFalcon", Vector3.right));
            Assert.Contains("Deck gun 'DW_PREFAB_GunFalcon(Clone)': a Falcon (4-pdr) laid up on her carriage", adopted);
            Assert.Contains("Deck gun 'DW_PREFAB_GunFalcon(Clone)' (Falcon (4-pdr)) bears to starboard on 'BOAT NORVOTEC (sloop)'.", adopted);

            // E on her lays her: the camera goes behind her muzzle, D heaves her round at the traverse rate (8 deg/s).
            Guns.Run("stand GunFalcon");
            Vector3 camBefore = GameHost.World.Camera.transform.position;
            string aim = Guns.Run("key E", "hold D", "wait 1", "release D", "frames 1");
            Assert.Contains("AIM enter ('GunFalcon', E on the gun).", aim);
            Assert.Contains("Aim mode. | Click to fire.", aim);
            Assert.True(Vector3.Distance(camBefore, GameHost.World.Camera.transform.position) > 0.5f);
            Assert.InRange(Train(gun), 7f, 9f);

            // E again leaves the aim and gives the camera back.
            Assert.Contains("AIM leave ('GunFalcon', E).", Guns.Run("key E", "frames 1"));
            Assert.True(Vector3.Distance(camBefore, GameHost.World.Camera.transform.position) < 0.01f);
        }

        [Fact]
        public void AHandFedDeckGunOnTheAimFiresHerBallOnALeftClick()
        {
            ShopArea area = Guns.OpenBooth();
            Guns.Stow(area, "GunFalcon", Vector3.right);
            Guns.Stow(area, "KegSmall", Vector3.left);
            Guns.Stow(area, "Shot4", Vector3.back);

            // Served by hand through the game's pointer: a charge from the keg, then the ball.
            string fed = Guns.Run("stand KegSmall", "click", "stand GunFalcon", "click", "look mast spar", "key Mouse1",
                                  "stand Shot4", "click", "stand GunFalcon", "click", "frames 2");
            Assert.Contains("Charge rammed home. 24 left in | the keg. Now the ball.", fed);
            Assert.Contains("Shotted. E or right-click to | lay her.", fed);

            // On the aim, a left click fires her: the priming burns, then one Falcon ball flies; she is empty after.
            string fire = Guns.Run("key E", "click", "wait 1");
            Assert.Contains("AIM enter ('GunFalcon', E on the gun).", fire);
            Assert.Contains("FIRE 1/4: throwing 1 shot.", fire);
            Assert.Contains("FIRE 4/4: gun fired cleanly", fire);
            Assert.Contains("BROADSIDE: no starboard deck gun loaded and run out.", Guns.Run("key E", "key LeftAlt+L"));
        }

        [Fact]
        public void AltKServesTheGunFromTheStoresAltLFiresHerAndAltJSaysWhenNoLarboardGunIsLoaded()
        {
            // The keg was turned by hand before the booth was frozen: her spot's turn comes back from the booth file's
            // three decimals, and she stays put on his deck until the guns are served.
            ShopArea area = Guns.OpenBooth("stand DW_KegSmall", "click", "key R", "click");
            Guns.Stow(area, "GunFalcon", Vector3.right);
            string bare = Guns.Run("key LeftAlt+K");
            Assert.Contains("Serve the guns: 0 of 1 served from the stores - no powder aboard for the rest.", bare);
            Assert.Contains("The lockers are bare -", bare);

            Guns.Stow(area, "KegSmall", Vector3.left);
            ShipItem shot = Guns.Stow(area, "Shot4", Vector3.back);
            string served = Guns.Run("wait 8", "key LeftAlt+K", "wait 1");
            Assert.Contains("Serve the guns: 1 of 1 served from the stores.", served);
            Assert.Contains("Stores: the 4 lb shot is used up.", served);
            Assert.True(shot == null);
            // Served, she is not served again.
            Assert.Contains("No empty carriage gun on this | deck to serve.", Guns.Run("key LeftAlt+K"));

            string larboard = Guns.Run("key LeftAlt+J", "wait 1");
            Assert.Contains("Order: fire the larboard battery (J + LeftAlt).", larboard);
            Assert.Contains("BROADSIDE: no larboard deck gun loaded and run out.", larboard);
            Assert.Contains("No guns loaded and run out | on that side.", larboard);
            Assert.DoesNotContain("FIRE 1/4", larboard);

            string starboard = Guns.Run("key LeftAlt+L", "wait 2");
            Assert.Contains("Order: fire the starboard battery (L + LeftAlt).", starboard);
            Assert.Contains("BROADSIDE: 1 deck gun(s) to Starboard.", starboard);
            Assert.Contains("Starboard broadside! | 1 gun(s) fire.", starboard);
            Assert.Contains("FIRE 4/4: gun fired cleanly", starboard);
        }

        [Fact]
        public void AltSOnAGunSwingsHerInOnHerPinAndAltSAtNoGunStowsTheRest()
        {
            ShopArea area = Guns.OpenBooth();
            ShipItem gun = Guns.Stow(area, "GunFalcon", Vector3.right);

            // Alt+S on the starboard gun: she comes round 90 degrees, muzzle to the bow, in two seconds.
            string one = Guns.Run("stand GunFalcon", "key LeftAlt+S", "wait 3");
            Assert.Contains("Deck gun 'GunFalcon' stowed on her pin.", one);
            Assert.InRange(Train(gun), -90.5f, -89.5f);
            Assert.Contains("[Notification] She is stowed - Alt+S from", Guns.Run("key E", "frames 1"));

            // From her inboard side Alt+S runs her out again.
            string back = Guns.Run("stand GunFalcon", "key LeftAlt+S", "wait 3");
            Assert.Contains("Deck gun 'GunFalcon' run out.", back);
            Assert.InRange(Train(gun), -0.5f, 0.5f);

            // Alt+S with no gun under the pointer stows every gun still run out.
            string all = Guns.Run("stand cabin_hatch", "key LeftAlt+S", "wait 3");
            Assert.Contains("STOW: 1 deck gun(s) swung in on their pins.", all);
            Assert.InRange(Train(gun), -90.5f, -89.5f);
        }
    }
}
