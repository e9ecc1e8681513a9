/*
 * Declares the mod's settings as BepInEx ConfigEntry fields and fills them in one pass. Init binds
 * each field to a section and key of the given ConfigFile, with a default, help text and, for many
 * numeric keys, a clamping range. It then rewrites a few stored values that still hold an older
 * default: MoveOldDefaultsOn does this, and DropCtrl tests each shortcut. Last, it tags every key
 * that sits outside the listed sections and the listed Section|Key pairs as advanced for
 * Configuration Manager. The rest of the mod reads the fields' Value, and PatrolReachFor maps a
 * PortRegion to one of the four patrol-reach entries, so Init has to run before any of this is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Static holder with no static constructor. Each field is null until Init assigns it, so
    /// reading Value before Init throws a NullReferenceException. The fields are public and
    /// writable. Init is the only code here that assigns them, and each field declared below is
    /// bound by it.
    /// </summary>
    internal static class DWConfig
    {
        /// <summary>
        /// General-section entries. The whole General section is in VisibleSections, so all five
        /// stay in Configuration Manager's normal list. The three second counts are bound with a
        /// plain string description and so have no range: a negative or very large number in the
        /// file is kept as written.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> RollChancePercent;
        public static ConfigEntry<int> RollIntervalMin;
        public static ConfigEntry<int> RollIntervalRange;
        public static ConfigEntry<int> EncounterCooldownSeconds;

        /// <summary>
        /// Regions section. Only UseDrawnZones is listed in VisibleKeys, so the four reach values
        /// are tagged advanced. PatrolReachFor at the end of the class is the one place in this
        /// class that reads the four reaches.
        /// </summary>
        public static ConfigEntry<float> PatrolReachMedi;
        public static ConfigEntry<float> PatrolReachEmerald;
        public static ConfigEntry<float> PatrolReachAlankh;
        public static ConfigEntry<float> PatrolReachDefault;
        public static ConfigEntry<bool> UseDrawnZones;

        /// <summary>
        /// Daylight hours, both in the visible Daylight section. They are bound without a range, so
        /// a value outside 0-24, or a dawn later than dusk, is stored exactly as typed.
        /// </summary>
        public static ConfigEntry<float> DawnHour;
        public static ConfigEntry<float> DuskHour;

        /// <summary>
        /// Pirate-section distances, speeds and patience. Of these, only DespawnDistance is in
        /// VisibleKeys. Speeds here are in metres per second. At 1.944 knots per m/s, the default
        /// 6.0 comes to about 11.7 knots.
        /// </summary>
        public static ConfigEntry<float> SpawnDistance;
        public static ConfigEntry<float> SpawnDistanceJitter;
        public static ConfigEntry<float> DespawnDistance;
        public static ConfigEntry<float> ContactRange;
        public static ConfigEntry<float> PirateSpeed;
        public static ConfigEntry<float> PirateTurnRate;
        public static ConfigEntry<int> GiveUpSeconds;

        /// <summary>
        /// The size check is bound under 'Sea' and the primitive-mesh switch under 'Pirate hull'.
        /// Neither section is visible, so both are tagged advanced.
        /// </summary>
        public static ConfigEntry<float> HideRenderersLargerThan;
        public static ConfigEntry<bool> HidePrimitiveMeshes;

        /// <summary>
        /// Works with ReferenceParts at the end of the field list, the comma list that the
        /// reference-scan key fills in. Both are hidden from the normal F1 list.
        /// </summary>
        public static ConfigEntry<bool> UseReferenceWhitelist;

        /// <summary>
        /// Weather break-off rules and the pirate's sailing limits. MaxWindForEncounter is the only
        /// one of these listed in VisibleKeys. PrizeClaimRange is declared in this group but bound
        /// in the hidden Nerve section.
        /// </summary>
        public static ConfigEntry<float> MaxWindForEncounter;
        public static ConfigEntry<float> StormBreakOff;
        public static ConfigEntry<float> StormBreakOffWind;
        public static ConfigEntry<float> StormBreakOffDwell;
        public static ConfigEntry<float> PrizeClaimRange;
public static ConfigEntry<float> PirateNoGo;
        public static ConfigEntry<float> PirateLeastWayKnots;
        public static ConfigEntry<float> PirateSweepsKnots;
        public static ConfigEntry<bool> SpawnWeatherGauge;
        public static ConfigEntry<bool> CanvasCostsSpeed;

        /// <summary>
        /// Point-of-sail speed table. Per its help text, a beam reach is the fixed reference of
        /// 1.0, and these three fractions scale her speed at other wind angles.
        /// </summary>
        public static ConfigEntry<bool> PolarOn;
        public static ConfigEntry<float> PolarCloseHauled;
        public static ConfigEntry<float> PolarBroadReach;
        public static ConfigEntry<float> PolarDeadRun;

        /// <summary>
        /// Bound in the Debug section despite their place among the sailing fields. All three
        /// default to off, or to a three-second interval.
        /// </summary>
        public static ConfigEntry<bool> DeckWaterProbe;
        public static ConfigEntry<float> DeckWaterEvery;
        public static ConfigEntry<bool> KeepSeaOutOfHull;

        /// <summary>
        /// Boarding timings and hull choice. Where a field is declared does not decide its section:
        /// each of these is bound in 'Pirate' by Init. PirateHullIndices, PiratePrefabName,
        /// PirateRarePrefabs and PreferredHulls are raw comma-separated strings, with no parsing in
        /// this class.
        /// </summary>
        public static ConfigEntry<float> BoardingFightSeconds;
        public static ConfigEntry<float> BoardingPlunderSeconds;
        public static ConfigEntry<float> AlongsideOffset;
        public static ConfigEntry<float> ReefSpeed;
        public static ConfigEntry<float> PirateSailAmount;
        public static ConfigEntry<string> PirateHullIndices;
public static ConfigEntry<bool> UsePrefabSpawn;
        public static ConfigEntry<string> PiratePrefabName;
        public static ConfigEntry<string> PirateRarePrefabs;
        public static ConfigEntry<int> PirateRareChance;
        public static ConfigEntry<string> PreferredHulls;
        public static ConfigEntry<bool> AllowPlayerBoatCopy;
        public static ConfigEntry<bool> HoistSails;
        public static ConfigEntry<bool> DarkPirateSails;

        /// <summary>
        /// Settings for the bundled hull, all bound under 'Pirate hull (bundled)', which is not a
        /// visible section.
        /// </summary>
        public static ConfigEntry<bool> UseBundleHull;
        public static ConfigEntry<string> BundleHullName;
        public static ConfigEntry<bool> BundleHullKinematic;
        public static ConfigEntry<string> BundleHullDonorKey;
        public static ConfigEntry<float> BundleTrimAft;
        public static ConfigEntry<float> BundleTrimDown;
        public static ConfigEntry<float> BundleRideHeight;
        public static ConfigEntry<bool> BundleOwnBallast;

        /// <summary>
        /// The BetterDrag* and Draft* keys are bound under 'Pirate hull (bundled)'. WindCostsSpeed,
        /// DampedSteering, SteerHelm and SteerMeet are declared in this group but bound in
        /// 'Pirate'.
        /// </summary>
        public static ConfigEntry<bool> BetterDragRegister;
        public static ConfigEntry<string> BetterDragDonor;
        public static ConfigEntry<bool> BetterDragRayReport;
        public static ConfigEntry<bool> BetterDragFloatsHer;
        public static ConfigEntry<bool> BetterDragSinkWatch;
        public static ConfigEntry<bool> DraftReport;
        public static ConfigEntry<bool> DraftMatch;
        public static ConfigEntry<bool> WindCostsSpeed;
        public static ConfigEntry<bool> DampedSteering;
        public static ConfigEntry<float> SteerHelm;
        public static ConfigEntry<float> SteerMeet;
        public static ConfigEntry<float> BundleOwnHullMass;
        /// <summary>
        /// Gun prices in whole gold. Per the GoldToValue help text, each is multiplied by that
        /// factor to give item value.
        /// </summary>
        public static ConfigEntry<int> PriceFalcon;
        public static ConfigEntry<int> PriceChaser;
        public static ConfigEntry<int> PriceRoyal;
        public static ConfigEntry<int> PriceSmasher;

        /// <summary>
        /// Aim rates in degrees per second, under 'Gunnery'. Neither is listed in VisibleKeys.
        /// </summary>
        public static ConfigEntry<float> AimTraverseRate;
        public static ConfigEntry<float> AimElevateRate;

        /// <summary>
        /// Ammunition and powder prices. Shot is priced by weight through ShotGoldPerPound, and
        /// canister and kegs by the piece.
        /// </summary>
        public static ConfigEntry<float> ShotGoldPerPound;
        public static ConfigEntry<float> PriceCanister;
        public static ConfigEntry<int> CrateBulkSaving;
        public static ConfigEntry<int> PriceKegSmall;
        public static ConfigEntry<int> PriceKegLarge;
        public static ConfigEntry<int> PriceSwivel;
        public static ConfigEntry<int> GoldToValue;
        /// <summary>
        /// Cannon Merchant tools and booth colours. The three key shortcuts use Ctrl+Alt and are
        /// not in MoveOldDefaultsOn's list, so they keep that layout.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> KeyPlaceMerchant;
        public static ConfigEntry<KeyboardShortcut> KeyFreezeMerchant;
        public static ConfigEntry<KeyboardShortcut> KeyShipItemProbe;
        public static ConfigEntry<string> CarriageWoodTint;
        public static ConfigEntry<string> BoothTimberTint;
        public static ConfigEntry<string> BrassTint;
        public static ConfigEntry<float> BrassMetallic;
        public static ConfigEntry<float> IronBarrelTint;
        public static ConfigEntry<float> BarrelMetallic;
        public static ConfigEntry<float> BarrelGloss;
        public static ConfigEntry<int> MerchantFace;
        public static ConfigEntry<int> ClerkFace;
        /// <summary>
        /// Plunder rules. 'Plunder' is in VisibleSections, so all six show in the normal list.
        /// </summary>
        public static ConfigEntry<PlunderStyle> PlunderMode;
        public static ConfigEntry<int> PlunderGoldPercent;
        public static ConfigEntry<int> PlunderItemsMax;
        public static ConfigEntry<int> PlunderBareHoldBonus;
        public static ConfigEntry<int> PlunderGoldMax;
        public static ConfigEntry<bool> PlunderSparesQuestItems;
        /// <summary>
        /// Debug switches. Of these, DebugLogging, DebugHotkeys and ForceSpawnForPlayers are listed
        /// in VisibleKeys. Diagnostics is not, so it is tagged advanced.
        /// </summary>
        public static ConfigEntry<bool> Diagnostics;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> DebugHotkeys;
        public static ConfigEntry<bool> ForceSpawnForPlayers;

        /// <summary>
        /// Debug shortcuts. KeyForceSpawn and KeyBoatCatalog are two of the eight shortcuts that
        /// DropCtrl may move from Ctrl+Alt to Alt alone.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> KeyForceSpawn;
        public static ConfigEntry<KeyboardShortcut> KeyReport;
        public static ConfigEntry<KeyboardShortcut> KeyBoatCatalog;
        public static ConfigEntry<KeyboardShortcut> KeyRefScan;
        public static ConfigEntry<KeyboardShortcut> KeySpawnCannon;
/// <summary>
/// Gunnery, effects and the player's prototype cannon settings, spread over the 'Cannon',
/// 'Gunnery', 'Effects' and 'Damage' sections.
/// </summary>
public static ConfigEntry<float> CannonBallSpeed;
        public static ConfigEntry<bool> GunEffects;
        public static ConfigEntry<bool> GunAudio;
        public static ConfigEntry<float> StrikeOnHer;
        public static ConfigEntry<float> RiggingDropsSail;
        public static ConfigEntry<float> HoveEnter;
        public static ConfigEntry<float> HoveLeave;
        public static ConfigEntry<float> RehaulSmall;
        public static ConfigEntry<float> RehaulLarge;
        public static ConfigEntry<int> GrapePellets;
        public static ConfigEntry<float> ReloadSeconds;
        public static ConfigEntry<int> EffectBudget;
        public static ConfigEntry<float> EffectQuality;
        public static ConfigEntry<float> ConvergeRange;
        public static ConfigEntry<bool> Ricochet;
        public static ConfigEntry<float> RicochetMaxAngle;
        public static ConfigEntry<float> RicochetSpeedKept;
        public static ConfigEntry<int> RicochetMaxSkips;
public static ConfigEntry<float> BroadsideElevation;
        public static ConfigEntry<KeyboardShortcut> KeyServeGuns;
        public static ConfigEntry<KeyboardShortcut> KeyCrateProbe;
public static ConfigEntry<KeyboardShortcut> KeyShipSoundProbe;
        public static ConfigEntry<KeyboardShortcut> KeyStallProbe;
        public static ConfigEntry<KeyboardShortcut> KeyStallShelter;
        public static ConfigEntry<KeyboardShortcut> KeySummonRailSwivel;
        public static ConfigEntry<KeyboardShortcut> KeySummonCarronade;
        public static ConfigEntry<KeyboardShortcut> KeySummonGreatGun;
        public static ConfigEntry<KeyboardShortcut> KeyGunPortProbe;
        public static ConfigEntry<KeyboardShortcut> KeyColliderProbe;
        public static ConfigEntry<KeyboardShortcut> KeyNerveScan;
/// <summary>
/// The pirate's own battery and boarding approach, all bound under 'Pirate'.
/// </summary>
public static ConfigEntry<bool> ArmThePirate;
        public static ConfigEntry<bool> PirateGunsFire;
        public static ConfigEntry<float> PirateGunRange;
        public static ConfigEntry<float> PirateGunReload;
        public static ConfigEntry<float> PirateBroadsideReload;
        public static ConfigEntry<float> PirateGunHeight;
        public static ConfigEntry<bool> PirateShootsFirst;
        public static ConfigEntry<float> BoardAbeamWindow;
        public static ConfigEntry<float> BoardHoldSeconds;
        public static ConfigEntry<float> BoardGiveUpSeconds;
/// <summary>
/// Nerve thresholds and costs. The whole Nerve section is absent from VisibleSections and
/// VisibleKeys, so every key here is tagged advanced.
/// </summary>
public static ConfigEntry<float> NerveScanDelay;
        public static ConfigEntry<float> NerveTierTinyBelow;
        public static ConfigEntry<float> NerveTierSmallBelow;
        public static ConfigEntry<float> NerveTierMediumBelow;
        public static ConfigEntry<float> NerveTierLargeBelow;
        public static ConfigEntry<float> NerveLadenHalf;
        public static ConfigEntry<float> NerveLadenFull;
        public static ConfigEntry<float> NerveAttackAtOrAbove;
        public static ConfigEntry<bool> NerveCountsFirstBroadside;
        public static ConfigEntry<float> NerveStrikeAtOrBelow;
        public static ConfigEntry<float> NerveShock;
        public static ConfigEntry<float> NerveHitSwivel;
        public static ConfigEntry<float> NerveHit4lb;
        public static ConfigEntry<float> NerveHit12lb;
        public static ConfigEntry<float> NerveHit18lb;
        public static ConfigEntry<float> NerveRakeMultiplier;
        public static ConfigEntry<float> NerveRakeConeDeg;
        public static ConfigEntry<float> NerveGrapeMultiplier;
        public static ConfigEntry<float> NerveGrapeRange;
        public static ConfigEntry<int> NerveThreatSwivel;
        public static ConfigEntry<float> NerveRiggingMultiplier;
        public static ConfigEntry<float> SurrenderSeconds;
        public static ConfigEntry<int> SurrenderGold;
        public static ConfigEntry<int> SurrenderCurrency;
/// <summary>
/// Broadside timing, chaser arcs and her aiming. The arcs, aim height and rigging mark are in
/// degrees or metres, and the rigging chance is an integer percent.
/// </summary>
public static ConfigEntry<float> BroadsideBearsWithin;
        public static ConfigEntry<float> BroadsidePatience;
public static ConfigEntry<float> SternChaserArc;
public static ConfigEntry<float> BowChaserArc;
public static ConfigEntry<float> PirateAimHeight;
public static ConfigEntry<int> PirateRiggingShotPercent;
public static ConfigEntry<float> PirateRiggingMarkHeight;
public static ConfigEntry<float> PirateGunSpread;
public static ConfigEntry<int> GunReportSamples;
        public static ConfigEntry<bool> ShotTrail;
/// <summary>
/// Fender, bound in 'Pirate'. FenderGap is in metres and FenderPushesYou is a 0-1 share.
/// </summary>
public static ConfigEntry<bool> FenderOn;
        public static ConfigEntry<float> FenderGap;
        public static ConfigEntry<float> FenderPushesYou;
/// <summary>
/// Fog and night sight, bound in 'Fog'. Only FogBlinds and NightBlinds are listed in VisibleKeys.
/// </summary>
public static ConfigEntry<bool> FogBlinds;
        public static ConfigEntry<float> FogSight;
        public static ConfigEntry<float> FogDense;
        public static ConfigEntry<bool> FogTestRoll;
        public static ConfigEntry<bool> NightBlinds;
        public static ConfigEntry<float> NightDarkAt;

        /// <summary>
        /// Hull damage from her shot, bound in 'Damage' except DamageProbe, which sits in 'Debug'.
        /// </summary>
        public static ConfigEntry<bool> DamageProbe;
        public static ConfigEntry<bool> DamageOn;
        public static ConfigEntry<bool> HullCloneOn;
        public static ConfigEntry<float> DamageWaterlineTop;
        public static ConfigEntry<float> DamageBilgePerKg;
        public static ConfigEntry<float> DamageHullPerKg;
        public static ConfigEntry<float> DamagePlankingShare;
        public static ConfigEntry<float> DamageRake;
        public static ConfigEntry<bool> GunsSink;

        // The quarter - the pirate's hail to take the ship, offered at damage thresholds.
        public static ConfigEntry<bool> QuarterOn;
        public static ConfigEntry<float> QuarterBilge;
        public static ConfigEntry<float> QuarterStep;
        public static ConfigEntry<float> QuarterHull;
        public static ConfigEntry<float> PirateReplyDelay;
        public static ConfigEntry<float> PirateEaseHeel;
/// <summary>
/// Ship sound ceilings and added sound layers, all in 'Ship sounds'. Every key in that section is
/// listed in VisibleKeys one by one, so only the five ceiling values are tagged advanced.
/// </summary>
public static ConfigEntry<bool> ShipVoiceOn;
        public static ConfigEntry<string> ShipVoiceShips;
        public static ConfigEntry<float> ShipVoiceWashCap;
        public static ConfigEntry<float> ShipVoiceWheelCap;
        public static ConfigEntry<float> ShipVoiceSlamCap;
        public static ConfigEntry<float> ShipVoiceCrestCap;
        public static ConfigEntry<float> ShipVoiceSeaCap;
        public static ConfigEntry<bool> ShipVoiceRoseOn;
        public static ConfigEntry<float> ShipVoiceRoseVolume;
        public static ConfigEntry<bool> ShipVoiceCapstanOn;
        public static ConfigEntry<float> ShipVoiceCapstanVolume;
        public static ConfigEntry<bool> ShipVoiceCabinOn;
        public static ConfigEntry<float> ShipVoiceCabinVolume;
/// <summary>
/// Flight behaviour and firing on the roll. PirateFleeSpeed is in m/s, while the angles and
/// patience values are in degrees and seconds.
/// </summary>
public static ConfigEntry<float> PirateFleeSpeed;
public static ConfigEntry<float> FleeMinOffWind;
public static ConfigEntry<bool> FleeBeatsToWindward;
        public static ConfigEntry<float> FireOnRollTolerance;
public static ConfigEntry<float> FireOnRollPatience;
public static ConfigEntry<float> BroadsideBeforeBoarding;
        public static ConfigEntry<bool> PirateTrimLeveller;
public static ConfigEntry<bool> PirateTrimLevellerMeasureOnly;

/// <summary>
/// Fore-hatch fitting, in its own hidden 'Fore hatch' section.
/// </summary>
public static ConfigEntry<bool> HatchTurned;
public static ConfigEntry<float> HatchCapHeight;
        public static ConfigEntry<float> HatchCapThickness;
        public static ConfigEntry<float> HatchCapNudge;

        /// <summary>
        /// Destructive debug keys: purge and delete, both Ctrl+Alt.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> KeyPurgeGuns;
        public static ConfigEntry<KeyboardShortcut> KeyDeleteItem;
        

        /// <summary>
        /// AelasylTrimAft is bound in the visible 'Old Chronian ships' section. The four battery
        /// keys are in 'Cannon', are listed in VisibleKeys, and are all in DropCtrl's list.
        /// </summary>
        public static ConfigEntry<float> AelasylTrimAft;
        public static ConfigEntry<KeyboardShortcut> KeyLoadLeft;
        public static ConfigEntry<KeyboardShortcut> KeyFireLeft;
        public static ConfigEntry<KeyboardShortcut> KeyLoadRight;
        public static ConfigEntry<KeyboardShortcut> KeyFireRight;
        /// <summary>
        /// Blank by default and bound under a section named 'Advanced'. That section is not in
        /// VisibleSections, so this key is also tagged advanced by HideTheTuningFromF1.
        /// </summary>
        public static ConfigEntry<string> ReferenceParts;

        /// <summary>
        /// BepInEx's Bind looks up the section and key in the loaded file and returns an entry
        /// holding the stored value, or the default when the file has none. The section and key
        /// strings are the entry's identity. Renaming either leaves the old stored value unread and
        /// starts the key at its default, and a changed key no longer matches its VisibleKeys
        /// string. Where a ConfigDescription carries an AcceptableValueRange, BepInEx clamps into
        /// it both the value read from the file and any value set later.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enable pirate encounters", true,
                "Untick it and no pirate is ever raised. Everything else stays: the guns, the " +
                "merchants, the Old Chronian refit and the gun port lids. For captains who want " +
                "the cannons without the fights.");
            // Clamped to 0-100, so a stored 150 reads back as 100. The help text's rate works out
            // like this: 45% per roll, with a roll every 30 to 45 minutes (37.5 on average, or
            // 0.625 h), gives 0.45 / 0.625 = 0.72 pirates an hour, about one per 1.4 hours.
            RollChancePercent = config.Bind("General", "Chance an encounter occurs (%)", 45,
                new ConfigDescription("Percent chance a pirate appears when the dice are rolled " +
                    "and you are in dangerous waters. At 45% every 30-45 minutes that is about " +
                    "one pirate per hour and a half of open water.",
                    new AcceptableValueRange<int>(0, 100)));
            // By the help texts, the gap between rolls is this plus 0 to RollIntervalRange. At the
            // defaults that is 1800 + 0..900 = 1800 to 2700 s, which is 30 to 45 minutes.
            RollIntervalMin = config.Bind("General", "Minimum seconds between rolls", 1800,
                "Base time between chance rolls (1800 = 30 min). A random amount from the range below is added.");
            RollIntervalRange = config.Bind("General", "Random extra seconds between rolls", 900,
                "A random number of seconds from 0 up to this value is added to the minimum (900 = up to 15 min more).");
            // The default of 2700 s equals the longest default roll gap, 1800 + 900. The help text
            // names 0 as no rest. No range is bound, so nothing here stops a negative value.
            EncounterCooldownSeconds = config.Bind("General", "Minimum seconds after an encounter before the next roll", 2700,
                "Once a pirate has gone - plundered, fled, struck, or lost - no roll can succeed for " +
                "this long (2700 = 45 min). Stops a second sail turning up while you are still " +
                "pumping out from the first, and stops pirates being farmed. 0 = no rest.");
            // The only Regions key listed in VisibleKeys. Per its help text, the four reach values
            // below matter only when this is off.
            UseDrawnZones = config.Bind("Regions", "Use the drawn pirate grounds and patrol areas", true,
                "ON: a pirate can appear only inside the pirate grounds - south and east of Bone " +
                "Isle, north, east and south of Eleann Island, about Dead Cove, about Sen'na - " +
                "and never inside the patrols of Fort Aestrin, Oasis, Gold Rock City, New Port " +
                "and Dragon Cliffs (the charts in the manual). OFF: the old rule - anywhere " +
                "beyond the patrol reach of the nearest port, set per region below.");
            // Metres. The four defaults are Medi 6000, Emerald 3500, Alankh 2500 and the fallback
            // 3000. PatrolReachFor returns this entry's value for PortRegion.Medi.
            PatrolReachMedi = config.Bind("Regions", "Medi patrol reach (m)", 6000f,
                "Distance from the nearest port that local patrols cover. Beyond this you are " +
                "fair game. Medi is the best policed region, so this is the largest value.");
            PatrolReachEmerald = config.Bind("Regions", "Emerald patrol reach (m)", 3500f,
                "Beyond this distance from the nearest port, pirates may appear.");
            PatrolReachAlankh = config.Bind("Regions", "Alankh patrol reach (m)", 2500f,
                "Beyond this distance from the nearest port, pirates may appear. (Al'ankh region.)");
            // Returned by PatrolReachFor for every PortRegion other than Medi, Emerald and Alankh.
            PatrolReachDefault = config.Bind("Regions", "Default patrol reach (m)", 3000f,
                "Used when the nearest port has no region set.");

            // A float hour, so 6.5 is half past six.
            DawnHour = config.Bind("Daylight", "Pirates active from (hour)", 6f,
                "Pirates hunt by eye. In-game hour, 0-24.");
            DuskHour = config.Bind("Daylight", "Pirates active until (hour)", 18f,
                "In-game hour, 0-24.");

            // Even if the full 100 m of variation lands on top of the 800, she appears at 900 m,
            // which still leaves 1700 m short of the 2600 m despawn distance. No range is bound on
            // any of the three.
            SpawnDistance = config.Bind("Pirate", "Spawn distance (m)", 800f,
                "How far away the pirate appears. Lowered to 800 for testing (easy to see); " +
                "raise toward the edge of visibility (~1500-1800) for release.");
            SpawnDistanceJitter = config.Bind("Pirate", "Spawn distance variation (m)", 100f,
                "Random variation added to the spawn distance.");
            // Listed in VisibleKeys, so it stays in the normal list while the other Pirate
            // distances are tagged advanced.
            DespawnDistance = config.Bind("Pirate", "Despawn distance (m)", 2600f,
                "Once she is this far from you she is removed. Also acts as the clean-escape distance.");
            ContactRange = config.Bind("Pirate", "Contact range (m)", 25f,
                "Distance counted as hulls touching. Triggers plunder in Stage 1; will become the " +
                "grapple and capture trigger later.");
            // No range is bound, so nothing here holds it to the 6.7 m/s ceiling the help text
            // advises. 6.7 × 1.944 ≈ 13.0 knots, and the default 6.0 gives ≈ 11.7 knots.
            PirateSpeed = config.Bind("Pirate", "Pirate speed (m/s)", 6.0f,
                "Stage 1 uses a fixed speed. Stage 2 will replace this with wind-relative sailing. " +
                "In knots this is roughly value x 1.94 - so 6.0 m/s is about 11.7 knots. Keep it " +
                "at or below 6.7 m/s (~13 knots): faster than that is unrealistic for the age of " +
                "sail. A slightly lower speed also makes her intercept look cleaner.");
            // At 6 deg/s a quarter turn of 90 degrees takes 15 s at the full rate.
            PirateTurnRate = config.Bind("Pirate", "Pirate turn rate (deg/s)", 6f,
                "Low values feel like a real ship. Raise only if she seems helpless.");
            // An integer number of seconds with no range.
            GiveUpSeconds = config.Bind("Pirate", "Give up after not closing for (s)", 120,
                "If she fails to gain on you for this long, she breaks off.");

            // Clamped to 0-200 m. Per the help text, the default of 0 leaves the oversize check
            // off until it is raised.
            HideRenderersLargerThan = config.Bind("Sea", "Hide ship parts larger than (m)", 0f,
                new ConfigDescription("Safety net for borrowed hulls. A cloned ship sometimes brings " +
                    "along a far-distance impostor mesh, or a sail whose cloth has inflated without " +
                    "limit - either shows up as a huge flat slab dwarfing the vessel. Any single part " +
                    "bigger than this in any direction is hidden shortly after she spawns. No real " +
                    "part of a small ship is anywhere near this large. Set to 0 to disable the check.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Bound under 'Pirate hull' rather than 'Sea', next to UseReferenceWhitelist.
            HidePrimitiveMeshes = config.Bind("Pirate hull", "Hide primitive-mesh helpers", true,
                "The cleanest cure for the grey cubes/spheres/doohickeys on the pirate. No real ship " +
                "part uses a Unity primitive mesh (Cube/Sphere/Cylinder), so any renderer that draws " +
                "one is an attachment-point helper the donor ship would normally hide. Turn off only " +
                "if a real part ever goes missing.");
            // Pairs with ReferenceParts. Per that key's help text, a blank list shows every part,
            // so with this on and no scan taken, nothing is filtered.
            UseReferenceWhitelist = config.Bind("Pirate hull", "Use reference whitelist", true,
                "ON by default. Shows only the parts your reference scan of a properly-fitted " +
                "Sanbuq listed - which is how the pirate shows just her fitted foremast and " +
                "mizzen and hides every other shipyard rig option. Every pirate is this hull, " +
                "so one good Sanbuq scan governs them all. Turn off to show the raw clone.");
            // Off by default. Its partner DeckWaterEvery sets how often the reading is taken.
            DeckWaterProbe = config.Bind("Debug", "Watch the water against your deck", false,
                "Samples the real sea surface at five points around YOUR hull, at your own deck " +
                "height, and reports the clearance at each. It settles one question with a number: " +
                "when waves appear to wash across your deck, is the sea genuinely above the planking, " +
                "or is the water being DRAWN there by the game's splash effects while your ship " +
                "floats perfectly well? Diagnostic only - it changes nothing.");
            // Clamped to 1-30 s. By its help text each reading costs five ocean samples against
            // twelve allowed per frame. The 1 s floor therefore keeps it far below even one
            // reading per frame.
            DeckWaterEvery = config.Bind("Debug", "Water-against-deck reading every (s)", 3f,
                new ConfigDescription("How often that reading is taken. Each one costs five ocean " +
                    "samples and the sampler allows twelve a frame, so there is plenty of room - but " +
                    "there is no reason to ask more often than a wave takes to pass.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // A Debug key, off by default. Its help text describes it as holding up the water
            // system's own hull clip volume, at some GPU cost.
            KeepSeaOutOfHull = config.Bind("Debug", "Keep the sea out of your hull", false,
                "Crest carries a CLIP VOLUME on each hull whose whole job is to stop the ocean being " +
                "drawn inside the ship - the barrier that keeps water off your deck unless it " +
                "genuinely spills over the gunwale. As an optimisation Crest switches that barrier " +
                "OFF whenever the volume strays more than a metre from the sea surface, and while it " +
                "is off a wave crest is drawn straight through your planking. Turn this ON to hold " +
                "the barrier up at all times. It costs a little GPU work and nothing else; it uses " +
                "Crest's own setting exactly as Crest intends. Leave it OFF to sail as the game ships.");

            // Listed in VisibleKeys. It is measured in knots of apparent wind, per its help text.
            // The default of 25 lies inside Beaufort force 6, which runs from 22 to 27 knots.
            MaxWindForEncounter = config.Bind("Weather", "Maximum wind for an encounter (knots)", 25f,
                "Pirates are opportunists, not heroes - nobody boards a ship in heavy weather. No " +
                "NEW encounter begins above this. IN KNOTS, on the Beaufort scale: 25 is a strong " +
                "breeze (force 6). Note this is APPARENT wind - the wind the ship feels, which is " +
                "stronger than the true wind when she is sailing up into it - so it reads higher " +
                "than the game's authored 6-to-18-knot range and a limit of 12 refuses nearly every " +
                "encounter. Lower it toward 15 for pirates who only sail in fine weather, or set it " +
                "very high to disable the check.");
            // Clamped to 0-1. Per the help text, 0 is the switch that turns the storm-distance
            // rule off, and the default 0.33 is a third of the way in.
            StormBreakOff = config.Bind("Weather", "She runs for shelter when a storm is this near", 0.33f,
                new ConfigDescription("0 to 1, where 0 means the storm is on top of her and 1 means " +
                    "it is far off. She gives up the chase when the nearest storm is closer than " +
                    "this. 0.33 is a third of the way in - close enough to see it coming. Set to 0 " +
                    "to switch the rule off and let her chase through anything.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 0-70 knots. The default of 34 is the bottom of Beaufort force 8, which
            // runs from 34 to 40 knots. This limit and MaxWindForEncounter are separate keys: one
            // ends a chase already under way, the other stops one from starting.
            StormBreakOffWind = config.Bind("Weather", "She runs for shelter above this wind (knots)", 34f,
                new ConfigDescription("She gives up a chase already under way once the wind has held " +
                    "above this for the dwell below. IN KNOTS, on the Beaufort scale the game itself " +
                    "uses: 22 is a strong breeze (force 6), 28 a near gale (7), 34 a GALE (8), 48 a " +
                    "storm (10). The default of 34 is the point a working seaman gives up the chase " +
                    "and thinks about his own ship. This is separate from Maximum wind for an " +
                    "encounter, which only stops a chase STARTING. Set to 0 to let her chase through " +
                    "anything.",
                    new AcceptableValueRange<float>(0f, 70f)));
            // Clamped to 0-120 s. With the defaults, the wind has to stay above 34 knots for 15 s
            // before she breaks off, so a five-second gust does not count.
            StormBreakOffDwell = config.Bind("Weather", "Wind must hold that strong for (s)", 15f,
                new ConfigDescription("So a single gust does not end a good chase. She only turns for " +
                    "shelter once the wind has stayed above the limit this long.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // Bound in the hidden Nerve section even though it governs the prize. It is clamped to
            // 0-500 m, and per its help text 0 pays out at any range.
            PrizeClaimRange = config.Bind("Nerve", "Range you must close to take the prize (m)", 30f,
                new ConfigDescription("After she strikes her colours you must come this close before " +
                    "the prize crew can board her and the gold is paid. She waits under struck " +
                    "colours until you do, or until she is lost over the horizon. Set to 0 to be " +
                    "paid at any range, as the mod did before 12 Sep.",
                    new AcceptableValueRange<float>(0f, 500f)));
            // Clamped to 0-80 degrees. Per its own help text, it now serves only as the
            // close-hauled label threshold in a log line.
            PirateNoGo = config.Bind("Pirate", "Closest she will lie to the wind (deg)", 45f,
                new ConfigDescription("MOSTLY RETIRED 16 Sep: no longer a gate on where she may steer " +
                    "- she sails by the game's own speed law and a helmsman who reads it. Only still " +
                    "used as the label threshold for 'close-hauled' in the rig log line. (Old text:) " +
                    "Her no-go zone. Asked to steer inside this angle of the wind she lays up on the " +
                    "nearest close-hauled heading instead of standing into irons, and her way dies off " +
                    "if she ends up in there anyway. Four points - 45 degrees - is about right for a " +
                    "square rig; a fore-and-aft rig would lie closer. Set to 0 to let her sail dead " +
                    "into the wind as she did before 12 Sep.",
                    new AcceptableValueRange<float>(0f, 80f)));
            // In knots, while PirateSpeed and PirateFleeSpeed are in m/s. 1.5 knots is 1.5 / 1.944
            // ≈ 0.77 m/s. It is clamped to 0-4, and 0 means no floor.
            PirateLeastWayKnots = config.Bind("Pirate", "Her least way (knots)", 1.5f,
                new ConfigDescription("The way she can always summon, whatever the wind lies at - " +
                    "steerage, so she is never without a rudder and never stuck in irons. Bram, 16 Sep: " +
                    "at least 1.5 knots, which will not look unreal. A fraction of her full speed, so a " +
                    "deliberate crawl alongside a stopped prize is still a crawl. 0 = no floor.",
                    new AcceptableValueRange<float>(0f, 4f)));
            // Clamped to 0-6 knots. The default of 3 is about 1.54 m/s, twice the least-way
            // default.
            PirateSweepsKnots = config.Bind("Pirate", "Her sweeps (knots)", 3f,
                new ConfigDescription("SWEEPS (17 Sep, Bram: 'I need this pirate to make an intercept " +
                    "even when the player is facing the wind'). A brig closing on a prize that lies " +
                    "head to wind, or stopped, ran out her sweeps - long oars - and pulled straight " +
                    "for her. Inside 250 m of such a prize she does the same: straight at the slot, " +
                    "tacking rules off, no working up to windward, and at least this many knots " +
                    "whatever the wind lies at. Raise it if she seems slow coming in; 0 = no sweeps, " +
                    "she sails only (and Full Nelson inside 60 m).",
                    new AcceptableValueRange<float>(0f, 6f)));
            // Per its help text, this decides only which of the two astern quarters she spawns on.
            // Off falls back to a coin toss.
            SpawnWeatherGauge = config.Bind("Pirate", "She spawns with the weather gauge", true,
                "ON. Of the two astern quarters she could appear on, she takes the WINDWARD one - " +
                "the weather gauge, which in the age of sail gave the attacker command of the " +
                "approach and left the chase unable to turn away without sailing into the wind and " +
                "losing her speed. This changes only WHICH quarter she uses; the astern cone, the " +
                "distance and everything about her approach are untouched. OFF returns to a coin toss.");
            // By the help text's proportion, losing a third of sail area takes a third off her
            // speed: 6.0 m/s becomes 4.0 m/s. Canvas furled on purpose is excluded from that
            // count.
            CanvasCostsSpeed = config.Bind("Pirate", "Shot-away canvas costs her speed", true,
                "ON. Sail area shot away comes off her speed in proportion - lose a third of her " +
                "rig and she makes a third less way. Canvas she has FURLED ON PURPOSE is never " +
                "counted: she reefs to a sixth when closing on a prize that has hove to, and that " +
                "is seamanship, not damage.");
            // On by default. When off, per the help text, the three fractions that follow are not
            // applied and she is equally fast on any heading.
            PolarOn = config.Bind("Pirate", "Her speed depends on her point of sail", true,
                "ON. A square rig is not equally fast on every heading. Her speed is scaled by " +
                "where the wind lies on her, using the three numbers below with a beam reach " +
                "fixed at 1.00 as the reference. OFF makes her equally fast in any direction, as " +
                "she was before 13 Sep.");
            // By the help text's straight-line law, drive runs from 1.0 at 90 degrees off the wind
            // to (2x - 1) dead into it, which puts exactly x at 45 degrees. 0.6 gives 0.2 in the
            // eye, and 0.8 gives 0.6. Clamped to 0.1-1.5.
            PolarCloseHauled = config.Bind("Pirate", "Her speed close-hauled", 0.6f,
                new ConfigDescription("Her speed at 45 deg off the wind, as a fraction of full. A " +
                    "square-rigged brig is poor here - she makes leeway and her yards are braced " +
                    "hard round. Her drive falls in a straight line from full at 90 deg to (2 x " +
                    "this - 1) dead in the eye, the same law the game applies to every sail: 0.60 " +
                    "here means 0.20 in the eye. Used only when her real canvas cannot be read; " +
                    "when it can, the game's own figures drive her.",
                    new AcceptableValueRange<float>(0.1f, 1.5f)));
            // Clamped to 0.5-2. The default of 1.05 is 5% faster than the beam-reach reference of
            // 1.0.
            PolarBroadReach = config.Bind("Pirate", "Her speed on a broad reach", 1.05f,
                new ConfigDescription("Wind over her quarter, about 120 degrees off. A square " +
                    "rig's best point of sail - faster than a beam reach, which is why a chase runs " +
                    "downwind and a pirate wants the weather gauge.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            // Clamped to 0.3-1.5. The default of 0.8 makes a dead run 20% slower than a beam reach
            // and 25% slower than the default broad reach (0.8 / 1.05 ≈ 0.76).
            PolarDeadRun = config.Bind("Pirate", "Her speed dead before the wind", 0.8f,
                new ConfigDescription("Wind right astern. Slower than a broad reach, because her own " +
                    "sails blanket one another and she carries no apparent wind.",
                    new AcceptableValueRange<float>(0.3f, 1.5f)));

            // Clamped to 0-120 s, so a value of 0 can remove the last-stand window altogether.
            BoardingFightSeconds = config.Bind("Pirate", "Last-stand window (s)", 30f,
                new ConfigDescription("After the grapples land, how long you have to fight them off - " +
                    "your last chance to work the guns before your colours are struck.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // Clamped to 5-180 s. The floor means the plunder stage can never be set shorter than
            // five seconds.
            BoardingPlunderSeconds = config.Bind("Pirate", "Plunder window (s)", 30f,
                new ConfigDescription("Once your colours are struck, how long the pirates spend aboard " +
                    "ransacking the ship before they cast off. 30 s keeps it from dragging.",
                    new AcceptableValueRange<float>(5f, 180f)));
            // No range. Per its help text, it should be raised if the hulls overlap.
            AlongsideOffset = config.Bind("Pirate", "Alongside spacing (m)", 17f,
                "How far off your beam she sits while boarding. Raise it if the hulls overlap.");
            // Clamped to 0-1, where 0 is furled and 1 is full sail, set at spawn.
            PirateSailAmount = config.Bind("Pirate", "Sail set when hunting", 1.0f,
                new ConfigDescription("How much canvas the pirate carries while chasing. 0 is furled, " +
                    "1 is full sail. A borrowed hull arrives with her sails rolled up, so this sets " +
                    "them at spawn.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // No range is bound. At 0.5 per second a fully set sail (1.0) comes in after 1.0 / 0.5
            // = 2 s, matching the help text. Per that text, 0 leaves the sails alone.
            ReefSpeed = config.Bind("Pirate", "Sail handing speed", 0.5f,
                "How fast both ships furl their sails once grappled. 0.5 means a fully set sail is " +
                "handed in about two seconds. Set to 0 to leave sails alone.");

            // Clamped to 0-30 degrees, where 0 means she never eases. By the help text, easing
            // stops at a quarter of her canvas, so a full sail of 1.0 comes down to 0.25 at most.
            PirateEaseHeel = config.Bind("Pirate", "Eases sail above heel (deg)", 12f,
                new ConfigDescription("When her heel passes this she shortens sail at the handing " +
                    "speed until she stands up, never below a quarter of her canvas, and shakes it " +
                    "out again once she is well under it. Her governor drives her regardless, so the " +
                    "approach and the boarding are untouched. 0 = never eases.",
                    new AcceptableValueRange<float>(0f, 30f)));
            // A raw string. Per its help text it holds comma-separated boat numbers, one picked
            // per encounter, and blank falls back to matching by name.
            PirateHullIndices = config.Bind("Pirate", "Pirate hull boat numbers", "20",
                "Comma separated list of boat numbers (the same index MOVEBOAT uses and the debug " +
                "instrument panel shows). One is picked at random per encounter. This is the most " +
                "reliable way to choose a hull and works for modded ships too. 20 is the Sanbuq - a " +
                "medium vessel, big enough to be worth fearing. Vanilla hulls: 10 dhow small, 20 " +
                "Sanbuq, 30 dhow large, 40 medi small, 50 medi medium, 70 junk large, 80 junk " +
                "medium, 90 junk small. Leave empty to fall back to matching by name below.");

            // Per its help text, when the bundle is missing the older hull sources are used. This
            // key only chooses which is tried first.
            UseBundleHull = config.Bind("Pirate hull (bundled)", "Use our own shipped hull", true,
                "Spawn the pirate from Dangerous Waters' OWN dwpirates AssetBundle instead of " +
                "borrowing a ship out of another mod's install. Our hull carries no SaveableObject, " +
                "so unlike a cloned ship she can never claim a save slot. If the bundle is missing " +
                "the mod falls back to the old hull sources and nothing breaks.");
            // A partial name. Per its help text it is matched loosely against the bundle's asset
            // paths, so the default is found inside a longer prefab path.
            BundleHullName = config.Bind("Pirate hull (bundled)", "Bundled hull to spawn", "DW_PIRATE_SLOOP",
                "Which ship to pull out of dwpirates. Matched loosely against the asset path, so " +
                "'DW_PIRATE_SLOOP' finds 'Assets/Ships/oldchronian/BOAT DW_PIRATE_SLOOP.prefab'.");
            // Off by default. When on, per its help text, the bundled hull is frozen in place
            // instead of floating.
            BundleHullKinematic = config.Bind("Pirate hull (bundled)", "Hold bundled hull still", false,
                "TESTING AID, normally OFF. When ON the bundled hull is frozen in place instead of " +
                "receiving a runtime Buoyancy - useful for inspecting her, useless for an " +
                "encounter. When OFF the mod adds the game's own Buoyancy component (tuning copied " +
                "from a live Norvotec when one is in memory) and lets her ride the water.");
            // A ship name used as the key under which the reference and sail-plan scans were
            // recorded. The text has to match that recorded name exactly.
            BundleHullDonorKey = config.Bind("Pirate hull (bundled)", "Bundled hull donor key",
                "BOAT NORVOTEC (192)",
                "Which ship's SCANS the bundled hull wears. The bundled Sloop is the Norvotec's " +
                "geometry, so the Ctrl+Alt+R scans recorded under this name - the parts reference " +
                "and the sail plan - are applied to her rig.");
            // Clamped to -3..5 m. The help text measured about 3 degrees of bow-up per metre aft,
            // so a value of 1 lifts her bow by about 3 degrees.
            BundleTrimAft = config.Bind("Pirate hull (bundled)", "Trim: shift weight aft (m)", 0f,
                new ConfigDescription("Moves her centre of mass toward the STERN (positive) or the BOW (negative). " +
                    "Her buoyancy is a copy of your ship's, so 0 floats her as your ship floats. It was 1.5 " +
                    "until 10 Sep, which rode her bow 2-6 degrees high with the leveller pinned at its 0.75 m " +
                    "clamp (measured: about 3 degrees of bow-up per metre aft). Bram's wheelie.",
                    new AcceptableValueRange<float>(-3f, 5f)));
            // Clamped to 0-3 m and only lowers the centre of mass. Per its help text, more is
            // stiffer.
            BundleTrimDown = config.Bind("Pirate hull (bundled)", "Trim: lower ballast (m)", 0f,
                new ConfigDescription("Pulls her centre of mass DOWN, stiffening the roll. She was crank - " +
                    "rolled onto her beam in a seaway. More = stiffer.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Despite the field name BundleRideHeight, the key text calls this a drag lever arm,
            // and its help text says it does not change how high she floats. Clamped to -1..2 m.
            BundleRideHeight = config.Bind("Pirate hull (bundled)", "Drag lever arm above her hull (m)", 0f,
                new ConfigDescription("How far ABOVE her centre the water's drag is applied. This is NOT a ride " +
                    "height and does not change how high she floats - it was mislabelled until 12 Sep. Raising " +
                    "it levers her bow UP as she makes way, which is what made her pop over crests like a jet " +
                    "ski. Every hull in the game uses 0. Leave it at 0 unless you are deliberately testing the " +
                    "wheelie.",
                    new AcceptableValueRange<float>(-1f, 2f)));

            // Per its help text, this does nothing when the separate drag mod it names is not
            // installed.
            BetterDragRegister = config.Bind("Pirate hull (bundled)", "Register her with Better Drag", true,
                "ON. If Better Drag is installed, DW tells it that this hull sails like the vanilla " +
                "ship she was built from, so she gets the same hand-tuned flotation the player's own " +
                "hull gets instead of Better Drag's generic defaults. Does nothing at all when Better " +
                "Drag is not installed. Turn OFF to leave her on those generic defaults.");
            BetterDragDonor = config.Bind("Pirate hull (bundled)", "Better Drag - the vanilla hull she sails like", "",
                "Leave EMPTY and DW uses whichever vanilla ship it actually copied her flotation from, " +
                "which is the right answer and needs no maintenance. Name a ship here only to override " +
                "that - it must be the game's own name for her, exactly as Better Drag spells it, for " +
                "example BOAT NORVOTEC (192).");
            // Bound under 'Pirate' despite being declared among the bundled-hull fields.
            WindCostsSpeed = config.Bind("Pirate", "Wind strength drives her speed", true,
                "ON. She sails to the wind she is actually getting, scaled against this world's own " +
                "authored range rather than a number picked here - so a modded world with different " +
                "weather scales her correctly with no rebuild. She never stops in a calm: a ship in " +
                "light airs forereaches, she is slow rather than dead. Above the top of the range " +
                "the curve flattens, because a hull has a speed past which more wind buys very " +
                "little. OFF returns her to sailing at one flat rate whatever the weather.");
            // Per its help text, SteerHelm and SteerMeet are read only while this is on. Off
            // returns her to hard-over helm.
            DampedSteering = config.Bind("Pirate", "She meets the helm", true,
                "ON. Her helmsman eases as the bow comes round and MEETS her - takes the helm off " +
                "while she is still swinging - instead of holding it hard over until the bow crosses " +
                "the course and then throwing it the other way. She arrives on a heading rather than " +
                "wallowing onto it, and she should stand steadier as a result. She is no quicker into " +
                "a turn than she was: the helm is clamped to the same force as before, so the " +
                "turn-rate setting means exactly what it always meant. OFF returns her to the old " +
                "hard-over helm.");
            // Clamped to 0.01-0.5. It is helm per degree off course, so at 0.09 a ten-degree error
            // asks for 0.9 of helm before the clamp the help text mentions.
            SteerHelm = config.Bind("Pirate", "Helm - how hard she answers", 0.09f,
                new ConfigDescription("How much helm she puts on per degree she is off course. Higher " +
                    "turns in harder and risks overshooting; lower is a lazier, gentler turn. Only " +
                    "used when she meets the helm.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            // Clamped to 0-2. Per its help text, 0 takes no swing off the helm and she hunts, and
            // higher values meet her earlier.
            SteerMeet = config.Bind("Pirate", "Helm - how early she meets her", 0.55f,
                new ConfigDescription("How much of her swing is taken off the helm. This is the " +
                    "meeting: raise it and she takes the helm off earlier and creeps onto the course; " +
                    "lower it and she carries the swing further and may sail past it. At 0 she does " +
                    "not meet her at all and will hunt. Only used when she meets the helm.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // On by default and only reads. Per its help text it also reports the player's own
            // ship when no pirate is afloat.
            DraftReport = config.Bind("Pirate hull (bundled)", "Report how deep she floats against yours", true,
                "ON. Every few seconds, measures how far each keel sits below the sea - yours and " +
                "hers, sampled in the same instant so a tide cannot flatter one of them - and says " +
                "whether she is swimming deeper than you. Reports your own ship even with no pirate " +
                "afloat, so it is worth leaving on. Reading only; it moves nothing.");
            // Off by default. Per its help text, the correction is bounded to between half and one
            // and a half times her starting flotation, and then latches.
            DraftMatch = config.Bind("Pirate hull (bundled)", "Trim her to float at your draft", false,
                "OFF until the readings above have been looked at. ON lets DW correct her buoyancy a " +
                "little at a time until her keel sits as deep as yours, then latch and stop. It adjusts " +
                "her flotation only - her mass, her inertia and her handling are untouched - and it can " +
                "never move her more than half again or half as much as she started with.");
            // Off by default. Per its help text, turning it on hands her buoyancy to the separate
            // drag mod, which was seen to sink her.
            BetterDragFloatsHer = config.Bind("Pirate hull (bundled)", "Let Better Drag float her too", false,
                "OFF, and it should stay off for now. Better Drag works a ship's buoyancy out by " +
                "raycasting her hull; the pirate's rig carries colliders a vanilla hull does not, so those " +
                "rays hit her rigging and she sinks. OFF puts her on DW's own flotation - the one she was " +
                "tested on - while YOUR ship keeps Better Drag entirely. Nothing is patched and nothing " +
                "is lost. ON hands her flotation to Better Drag; expect her to settle by the head or go " +
                "under until her rig colliders are sorted out. Does nothing when Better Drag is not installed.");
            // Per its help text, it writes one line a second for her first sixty seconds, at one
            // ocean sample a second, and then stops.
            BetterDragSinkWatch = config.Bind("Pirate hull (bundled)", "Time her keel against the sea at spawn", true,
                "ON. For her first minute afloat, writes one line a second saying where her keel sits " +
                "against the sea and whether that is rising or falling, and says so plainly if she goes " +
                "under. It exists because she was seen to sink and the log could not show it - every " +
                "other flotation reading DW takes is from her first two seconds. Costs one ocean sample " +
                "a second and stops on its own after sixty.");
            // Once per spawn it logs the two rays that the separate drag mod would cast. This key
            // only reads.
            BetterDragRayReport = config.Bind("Pirate hull (bundled)", "Better Drag - report whether her hull can be measured", true,
                "ON. Once at each spawn, casts the same two rays Better Drag uses to find a ship's bow " +
                "and stern and writes what came back to the log. It changes nothing; it is there because " +
                "a hull with thin collider coverage cannot be measured by any mod that raycasts it, and " +
                "that is worth knowing before it costs anyone an evening.");
            // On by default. Per its help text, drag still comes from the donor ship either way;
            // this key decides only mass, centre of gravity and inertia.
            BundleOwnBallast = config.Bind("Pirate hull (bundled)", "Her own ballast", true,
                "ON. She keeps the mass, centre of gravity and inertia her own prefab was built with, so " +
                "she floats as herself and spawns the same every time. OFF returns to the old behaviour " +
                "of copying them off the nearest live Norvotec - which means the player's loaded ship, " +
                "cargo and guns included. Water resistance (drag) still comes from the donor either way, " +
                "because that is hull shape rather than loading.");
            // Clamped to 0-50000 kg. Per its help text, 0 keeps the prefab's own mass, and the
            // value is read only while BundleOwnBallast is on.
            BundleOwnHullMass = config.Bind("Pirate hull (bundled)", "Her own hull mass (kg)", 0f,
                new ConfigDescription("0 means use whatever her prefab carries - the log prints it every spawn so " +
                    "you can see what that is. Set a real number to pin her displacement instead. Only used when " +
                    "her own ballast is on.",
                    new AcceptableValueRange<float>(0f, 50000f)));

            // Gold before conversion. At the default GoldToValue of 251 the Falcon's 11 gold
            // becomes 11 × 251 = 2761 units of item value.
            PriceFalcon = config.Bind("Gun economy", "Falcon price (gold, bronze)", 11,
                "A 4-pdr for a small trader - the entry gun, cast in bronze. In ship gold, before the " +
                "island turns it into local coin.");
            PriceChaser = config.Bind("Gun economy", "Bow Chaser price (gold)", 18,
                "The long 12-pdr. Reach costs money.");
            PriceRoyal = config.Bind("Gun economy", "Great Gun price (gold)", 24,
                "An 18-pdr battery piece - the dearest iron the dealer sells.");
            // The default ladder runs Falcon 11, Smasher 14, Chaser 18, Great Gun 24. None of the
            // four has a range, so the ordering holds only as long as the file keeps it.
            PriceSmasher = config.Bind("Gun economy", "Smasher price (gold)", 14,
                "The carronade - brutal up close, cheap for her weight of metal.");

            // No range is bound. At the defaults, 10 degrees of traverse takes 10 / 8 = 1.25 s of
            // held key, against 10 / 5 = 2 s of elevation.
            AimTraverseRate = config.Bind("Gunnery", "Carriage gun traverse (degrees per second)", 8f,
                "How fast a carriage gun is heaved round on her trucks while you lay her (A and D in " +
                "aim mode). Deliberately slow: a Falcon's whole 20 degrees of traverse takes about " +
                "five seconds of work. Raise it if you want to track a target rather than commit to " +
                "a lay.");
            AimElevateRate = config.Bind("Gunnery", "Carriage gun elevation (degrees per second)", 5f,
                "How fast the quoin is worked (W and S in aim mode). Slower than traverse, because it " +
                "is a wedge under half a ton of iron.");

            // Per its help text, a ball costs its weight times this. A 4 lb ball is 0.04 gold and
            // an 18 lb ball 0.18 gold. At 251 value per gold that is about 10 and 45 item value.
            ShotGoldPerPound = config.Bind("Gun economy", "Round shot price (gold per pound of iron)", 0.01f,
                "What a pound of cast iron costs. A ball's price is its own weight times this, so every " +
                "calibre stays in proportion and a new one prices itself. Raise it to make gunnery a " +
                "running cost that bites.");
            // Per each piece. 0.08 is twice a 4 lb ball's 0.04 at the default pound price, as the
            // help text says.
            PriceCanister = config.Bind("Gun economy", "Canister price (gold each)", 0.08f,
                "Tinned grape - twice a 4 lb ball, for the tinsmith's work.");
            // An integer percent with no range. At 20, a sealed crate costs 80% of the same shot
            // bought loose.
            CrateBulkSaving = config.Bind("Gun economy", "Crate bulk saving (percent)", 20,
                "What you save buying a sealed crate instead of the same shot loose. 0 = no saving, " +
                "50 = half price.");
            // 3 gold for 25 charges is 0.12 gold a charge.
            PriceKegSmall = config.Bind("Gun economy", "Small keg price (gold, 25 charges)", 3, "");
            // 8 gold for 100 charges is 0.08 gold a charge, a third cheaper per charge than the
            // small keg.
            PriceKegLarge = config.Bind("Gun economy", "Large keg price (gold, 100 charges)", 8,
                "The quartermaster's buy - cheaper by the charge than the small keg.");
            PriceSwivel = config.Bind("Gun economy", "Swivel gun price (gold, bronze)", 7,
                "The rail gun - cheapest way to throw iron, but the piece itself is bronze and carries " +
                "the same 1.4x founding premium as the Falcon.");

            // One multiplier for every price in the Gun economy section, so changing it moves the
            // whole table and keeps each ratio, such as Great Gun to Falcon at 24 : 11. No range
            // is bound.
            GoldToValue = config.Bind("Gun economy", "Gold to item value", 251,
                "How many units of Sailwind's internal item value one Gold Lion is worth. Every price in this " +
                "section is multiplied by it. Raise it to make all DW goods dearer, lower it to make them " +
                "cheaper - the whole table moves together and keeps its ratios.");
            // A hex colour, or the word 'auto'. Read as a multiply, F3BD82 is (0.953, 0.741,
            // 0.510). The help text's carriage median (0.376, 0.349, 0.314) times that gives about
            // (0.36, 0.26, 0.16), the slide colour it names.
            CarriageWoodTint = config.Bind("Gun economy", "Carriage wood tint (hex)", "F3BD82",
                "The colour washed over the gun carriages timber. The carriage keeps its own grain and " +
                "bolt detail - this only tints it, the way a stain would, to bring it into Sailwind's warm " +
                "cartoon palette. Edit and re-found a booth to see it.\n\n'auto' samples the colour off one " +
                "of Sailwind's own barrels the first time one is in the scene, so the guns match the game's " +
                "timber rather than a colour we picked. Type a hex to override it.\n\nF3BD82 IS THE " +
                "CARRONADE'S OWN TIMBER (Bram, 18 Sep: \"lighten the wood colouring on the wood carriages " +
                "... closer to the colour on the Smasher carriage\"). Measured, not guessed: the carriage " +
                "picture's median is (0.376, 0.349, 0.314), the Smasher's slide is painted a flat (0.36, " +
                "0.26, 0.16), and F3BD82 is the stain that carries one onto the other exactly. The old " +
                "C89158 landed it at (0.295, 0.199, 0.108) - darker and redder than the slide beside it. " +
                "Lighter hexes wash out the grain; darker ones lose it. Other stains: C89158 the old " +
                "default, B07A45 a darker oak, D9A870 sun-bleached pine.");
            // A solid colour in hex, not a stain. That is why, per the help text, it is darker
            // than the carriage tint.
            BoothTimberTint = config.Bind("Gun economy", "Booth timber colour (hex)", "6E4A2B",
                "The merchant table and stool, which we build rather than borrow. This is a solid " +
                "colour, not a stain over a texture, so it sits darker than the carriage tint. Try " +
                "5A3B22 for old oak, 87613A for lighter deal.");

            // A hex colour used for the bronze pieces, meaning the Falcon and the swivel.
            BrassTint = config.Bind("Gun economy", "Brass barrel tint (hex)", "B3955A",
                "The Falcon and the swivel gun wear bronze. Brighter and yellower reads as fresher " +
                "metal, darker as sea-worn. Try C39B4A for polished, 7A5F2C for old.");
            // Bound with a plain string, so the 0-to-1 scale in its text is not enforced by a
            // range.
            BrassMetallic = config.Bind("Gun economy", "Brass barrel metallic", 0.85f,
                "How much like metal the bronze behaves, 0 to 1. Higher catches the sun and the sky; " +
                "too high in a dim port reads as flat black.");
            // Clamped to 0-1, where 0 is black and 1 keeps the raw picture. Per its help text it
            // applies only to iron barrels that carry a picture.
            IronBarrelTint = config.Bind("Gun economy", "Iron barrel tint (0 black, 1 raw)", 0.32f,
                new ConfigDescription("CAST IRON, SEASONED (17 Sep). Iron barrels - Long Gun, Great " +
                    "Gun - keep the artist's casting picture multiplied down to the carronade's " +
                    "charcoal, with the Smasher's own dullness and no metallic map: in the Age of Sail " +
                    "iron guns were coated hot with coal-tar, linseed oil and lampblack and blackened " +
                    "by every firing - dull black or dark charcoal-brown, never bright metal. This is " +
                    "how dark. The Falcon and the swivel are brass and untouched by it.\n\nIDLE ON THE " +
                    "SHIPPED BUNDLE (18 Sep): the long guns' barrel picture never made it into " +
                    "dwpirates (the carriage's did), so those barrels carry no picture to tint and " +
                    "wear the carronade's own paint outright instead - the same colour, the same " +
                    "dullness, one pour. This only bites once a barrel picture is bundled.",
                    new AcceptableValueRange<float>(0f, 1f)));
            BarrelMetallic = config.Bind("Gun economy", "Barrel metallic", 0.85f,
                "RETIRED 17 Sep: iron barrels are seasoned cast iron now and do not shine (see 'Iron " +
                "barrel tint'); the Falcon's brass has its own key. Kept in the file until release " +
                "(16 Sep rule). Was: how much like metal a barrel reflected (0 chalk, 1 mirror).\n\n" +
                "The barrels shipped at 0.15, which is why they read as painted plaster. They carry a " +
                "real metallic map from the artist; it was being deleted at load because glTF stores " +
                "its channels where Unity does not look. That is converted now rather than thrown " +
                "away, and this dials the result.");
            BarrelGloss = config.Bind("Gun economy", "Barrel sheen", 0.42f,
                "RETIRED 17 Sep: see 'Iron barrel tint'. Kept in the file until release. How sharp the " +
                "highlight on a barrel is (0 matte, 1 wet). Raise for a gun just off the armourer's " +
                "bench, lower for one that has crossed the Aestrin twice. Above about 0.7 starts to look " +
                "like plastic in bright sun.");
            // An integer index with no range, chosen by its help text's port numbering.
            MerchantFace = config.Bind("Gun economy", "Cannon Merchant face (port index)", 25,
                "Whose likeness the dealer wears. Numbered as the Player Character mod numbers " +
                "them: the character who keeps this port. 25 is the marshall-looking one.");
            ClerkFace = config.Bind("Gun economy", "Booth old hand face (port index)", 26,
                "The second man at the booth, by the stool. 26 is the older, wiser one.");
            // Ctrl+Alt+M. It is not in DropCtrl's list, so it keeps both modifiers whatever the
            // file holds.
            KeyPlaceMerchant = config.Bind("Debug", "Found the Cannon Merchant here",
                new KeyboardShortcut(KeyCode.M, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Stand where the CUSTOMER will stand, face the empty spot, press this: the Cannon " +
                "Merchant lays out his kit there - table facing you, the men behind it, goods spread " +
                "on, under and beside the table. Press it again to scrap an unfrozen kit and lay a " +
                "fresh one, as often as it takes to land it clean.");
            // Ctrl+Alt+T. It is a probe, and its help text says it writes what it finds to the
            // log.
            KeyShipItemProbe = config.Bind("Debug", "Probe the ShipItem system",
                new KeyboardShortcut(KeyCode.T, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Attaches a real Sailwind ShipItem to a test cube and writes everything it does to " +
                "the log - every field we may set, and whether it drags a SaveablePrefab in with " +
                "it. That one answer decides whether our guns can be built on the game's own item " +
                "system instead of our hand-rolled one.");
            // Ctrl+Alt+D. Per its help text it refuses on a frozen booth, and KeyFreezeMerchant
            // (Ctrl+Alt+F) thaws one.
            KeyDeleteItem = config.Bind("Debug", "Delete the DW item you are pointing at",
                new KeyboardShortcut(KeyCode.D, KeyCode.LeftControl, KeyCode.LeftAlt),
                "The tweezers to Ctrl+Alt+X's broom (17 Sep). Removes ONE Dangerous Waters item: the " +
                "one in your hand, else the first under the crosshair within six metres. On an " +
                "UNFROZEN booth the ware is struck off that port's counter for good - the port will not " +
                "stock it again - which is how a port is made to sell only what you leave on the table. " +
                "Refuses on a frozen booth (thaw it with Ctrl+Alt+F first). Anything of the game's " +
                "own is never touched.");
            // Ctrl+Alt+F, kept on its own key so that freezing is a deliberate press.
            KeyFreezeMerchant = config.Bind("Debug", "Freeze / unfreeze this booth",
                new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Commits the booth you are standing in: the arrangement becomes this port's " +
                "permanent Cannon Merchant and the goods go on sale. Press again to thaw it for " +
                "re-dressing. Deliberately its own key, so freezing cannot happen by accident half " +
                "way through arranging.");

            // On by default. It is the alternative to cloning a live ship, which the help text
            // warns can grab the player's own boat.
            UsePrefabSpawn = config.Bind("Pirate", "Spawn from master prefab", true,
                "ON by default, and the intended way to spawn a pirate. Instead of cloning a live " +
                "ship out of your save (which can grab your own boat or a distant one), the mod " +
                "instantiates a FRESH copy of the ship's master prefab - a real, independent vessel " +
                "that is never the player and never a save copy.");
            // A raw comma list of prefab names. Per its help text, one is drawn at random each
            // encounter.
            PiratePrefabName = config.Bind("Pirate", "Pirate ship prefabs", "NORVOTEC",
                "Master ship prefabs to instantiate as pirates - ONE is picked at random each " +
                "encounter, so pirates come as a mix of hulls. 'dhow medium' is the Sanbuq. Add any " +
                "loaded prefab name (including modded ships) to widen the fleet.");
            // The rare pool. With PirateRareChance at its default of 0, this list is not drawn
            // from.
            PirateRarePrefabs = config.Bind("Pirate", "Rare pirate ships", "Le Requin",
                "A pool of BIG, dangerous ships that appear only rarely (see the chance below) - a " +
                "serious threat for a player in a heavy ship, where a common sloop would be no " +
                "danger. Comma-separated; any loaded prefab name works.");
            // Clamped to 0-100. The default of 0 switches rare pirates off entirely, per its help
            // text.
            PirateRareChance = config.Bind("Pirate", "Rare pirate chance (%)", 0,
                new ConfigDescription("Percent chance an encounter draws from the RARE pool instead " +
                    "of the common one. 0 disables rare pirates entirely.",
                    new AcceptableValueRange<int>(0, 100)));
            // A comma list in order of preference, matched against loaded vessel names as
            // substrings, per its help text. It is blank by default.
            PreferredHulls = config.Bind("Pirate", "Preferred pirate hulls", "",
                "Comma separated, in order of preference. The mod looks for a loaded vessel whose " +
                "name contains one of these and clones it. Sanbuq first, so pirates are worth taking " +
                "seriously. Use the catalog shortcut to see the real hull names available on your install.");
            // Off by default. Per its help text it exists only as a last fallback so an encounter
            // cannot fail outright.
            AllowPlayerBoatCopy = config.Bind("Pirate", "Copy your own boat (last resort)", false,
                "OFF, and it should stay off. This mirrors whatever ship the PLAYER sails, which is " +
                "NOT what a pirate should be - it exists only as an emergency fallback so an " +
                "encounter never fails outright on an install with no other cloneable hull.");
            // Listed in VisibleKeys. Per its help text it touches only the pirate's own material
            // instances.
            DarkPirateSails = config.Bind("Pirate", "Dark weathered pirate sails", true,
                "Dirties the pirate's canvas down to a dark weathered grey instead of bright white " +
                "linen. Only ever touches the PIRATE's own material instances - your ship and every " +
                "other vessel keep their originals.");
            // A control test. Per its help text she is moved by her transform, so she sails either
            // way.
            HoistSails = config.Bind("Pirate", "Hoist real sails on the pirate", true,
                "ON normally. Turn OFF to spawn the pirate as a BARE hull (no sails) - a control test " +
                "to isolate whether the sail-hoisting is what disturbs the physics. She still sails " +
                "fine either way (she is transform-driven, not wind-driven).");

            // Clamped to 0-10, where 0 means coin only.
            PlunderItemsMax = config.Bind("Plunder", "Items taken when plundered (at most)", 2,
                new ConfigDescription("How many of your own items a boarding party carries off, chosen " +
                    "at random from everything you own aboard - cargo, furniture, a placed gun. Bram: an " +
                    "item or two. Zero means coin only.",
                    new AcceptableValueRange<int>(0, 10)));
            // Clamped to 0-100. At the defaults, a hold with nothing to take lifts the coin share
            // from 5% to 5 + 5 = 10%, per its help text.
            PlunderBareHoldBonus = config.Bind("Plunder", "Extra coin share when nothing to take (%)", 5,
                new ConfigDescription("Added to the coin percentage when the party finds nothing worth " +
                    "carrying. Bram: if they find no items they take a little more money.",
                    new AcceptableValueRange<int>(0, 100)));
            // On by default. It keeps quest and mission paperwork out of the boarding party's
            // picks.
            PlunderSparesQuestItems = config.Bind("Plunder", "Plunder spares quest items", true,
                "A boarding party takes ANY item aboard - cargo, furniture, your spyglass, a swivel " +
                "gun on the rail. This one guard keeps mission and quest paperwork safe so a raid " +
                "cannot soft-lock a questline. Turn it off if you want a boarding to truly spare nothing.");
            // BepInEx stores an enum entry by member name, so the file holds the word Both.
            // Renaming a PlunderStyle member leaves older files holding a name the enum no longer
            // has.
            PlunderMode = config.Bind("Plunder", "What the pirates take", PlunderStyle.Both,
                "Both (and CargoThenGold, kept for old config files) is Bram's rule: an item or two " +
                "AND a share of coin. CargoOnly and GoldOnly keep one half only.");
            // Clamped to 0-100, and applied per currency carried, per its help text. At 5%, a
            // purse of 10,000 loses 500.
            PlunderGoldPercent = config.Bind("Plunder", "Gold taken when plundered (%)", 5,
                new ConfigDescription("The flat share of EVERY currency you carry that a boarding " +
                    "party takes - whatever coin they happen to find on you, not only ship gold. Bram, " +
                    "3 Sep: a small percentage. Was 20 before his rule.",
                    new AcceptableValueRange<int>(0, 100)));
            // No range. With the default 5%, this 2000 cap starts to bite at a purse of 40,000,
            // since 5% of 40,000 is 2000. A purse of 100,000 would lose 2000 rather than 5000. Per
            // its help text, 0 means no cap.
            PlunderGoldMax = config.Bind("Plunder", "Maximum coin taken", 2000,
                "A hard ceiling on how much coin a single boarding can take, no matter how large your " +
                "purse. Stops a percentage from stripping a fortune off a wealthy captain - a pirate " +
                "takes what is in the strongbox, not a fifth of everything you own. Set to 0 for no cap " +
                "(percentage only).");
            // Off by default. Per its help text these instruments run every frame on every gun,
            // lid and item.
            Diagnostics = config.Bind("Debug", "Diagnostic instruments", false,
                "Runs the seat watch, carry probe, trim reports, lid testimony and slide warnings. " +
                "These wake every frame on every gun, lid and item, so leave them OFF unless you are " +
                "chasing something. Off by default.");
            // On by default, and one of the Debug keys listed in VisibleKeys.
            DebugLogging = config.Bind("Debug", "Verbose logging", true,
                "Writes detailed messages to the BepInEx console. Helpful while testing.");
            // Off by default. Per its help text it gates the Ctrl+Alt tools, while the Alt-only
            // player keys work either way.
            DebugHotkeys = config.Bind("Debug", "Enable debug hotkeys", false,
                "Developer shortcuts: remove all owned guns (Ctrl+Alt+X), the Cannon Merchant tools " +
                "(Ctrl+Alt+M, F, D, N, W, 1, 2), the probes and scans (T, S, R, I, G and the rest) and " +
                "the dry-fire keys. OFF for players - Ctrl+Alt+X cannot be undone. The player keys " +
                "(Alt+K, J, L, Y, F and S) work either way.");
            // Per its help text, it lets Alt+P and Alt+B work with the debug hotkeys off.
            ForceSpawnForPlayers = config.Bind("Debug", "Force spawn works without debug hotkeys", false,
                "Lets the force spawn shortcut (Alt+P) call a pirate, and the boat catalog (Alt+B) " +
                "write its census, even with the debug hotkeys off. Off for release; tick it to find " +
                "a fight quickly when testing.");
            // Alt+P. DropCtrl moves a stored Ctrl+Alt+P here.
            KeyForceSpawn = config.Bind("Debug", "Force spawn shortcut",
                new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt),
                "Immediately spawn a pirate, ignoring the timer, daylight and location checks.");
            // Ctrl+Alt+I, a read-only status report.
            KeyReport = config.Bind("Debug", "Status report shortcut",
                new KeyboardShortcut(KeyCode.I, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Show where you are, the nearest port, and whether a pirate could appear.");
            // Ctrl+Alt+S, which only reads a market stall.
            KeyStallProbe = config.Bind("Debug", "Market stall anatomy shortcut",
                new KeyboardShortcut(KeyCode.S, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Stand under one of a port's covered market stalls, look at a post or the roof, and press " +
                "this: it writes down what one stall is made of and how the row is spaced, so a matching " +
                "one can be raised for the Cannon Merchant. Reads only - it builds and changes nothing.");
            // Ctrl+Alt+N. Per its help text it works only at a thawed booth, and it toggles
            // between raising, moving and removing the shelter.
            KeyStallShelter = config.Bind("Debug", "Raise or remove the booth shelter",
                new KeyboardShortcut(KeyCode.N, KeyCode.LeftControl, KeyCode.LeftAlt),
                "At a THAWED Cannon Merchant booth: look at open ground and press this to raise a roof " +
                "over the stall, copied from the port's own covered market stalls. Press again looking " +
                "somewhere else to move it, or looking AT the shelter to take it down. Carry it with " +
                "Alt+F, turn it with R and the wheel, and Ctrl+Alt+F locks it in with the rest of the booth.");
            // Ctrl+Alt+W. It adds one berth without disturbing the rest of the stall.
            KeySummonRailSwivel = config.Bind("Debug", "Summon a rail swivel to the counter",
                new KeyboardShortcut(KeyCode.W, KeyCode.LeftControl, KeyCode.LeftAlt),
                "At a Cannon Merchant booth: lays ONE rail-mounted swivel gun in front of the counter as " +
                "stock, priced and ready to buy. Unlike Ctrl+Alt+M this adds a single berth and changes " +
                "nothing else on the stall - the other wares keep their places. Carry her where you want " +
                "her, then freeze the booth with Ctrl+Alt+F to keep it that way.");
            // Ctrl+Alt+1, using Unity's Alpha1, which is the top-row digit rather than the keypad.
            KeySummonCarronade = config.Bind("Debug", "Summon a carronade to the counter",
                new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftControl, KeyCode.LeftAlt),
                "At a Cannon Merchant booth: lays ONE Smasher (carronade) in front of the counter as " +
                "stock, priced and ready to buy, and changes nothing else on the stall. Carry her where " +
                "you want her - an embrasure, a rampart - then freeze the booth with Ctrl+Alt+F. A sold " +
                "one is replaced where she stood.");
            // Ctrl+Alt+2, using Alpha2, the top-row digit.
            KeySummonGreatGun = config.Bind("Debug", "Summon a great gun to the counter",
                new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftControl, KeyCode.LeftAlt),
                "At a Cannon Merchant booth: lays ONE Great Gun (18-pdr) in front of the counter as " +
                "stock, exactly as the carronade key does.");
            // On by default. Per its help text, turning the hatch removes the need for the cap
            // that the next three keys shape.
            HatchTurned = config.Bind("Fore hatch", "Turn her end for end", true,
                "The lid is a Gallus hatch, and on a Gallus you climb out at her open end. Baked onto " +
                "this ship she faced the other way, so her forward end read as unfinished. Turning her " +
                "180 degrees puts the open end where a Gallus has it and removes the need for a cap " +
                "entirely. The slide to the bow is unchanged either way. Turn this off to get the old " +
                "attitude back.");
            // Clamped to 0-0.6 m. The default of 0 means no cap is drawn.
            HatchCapHeight = config.Bind("Fore hatch", "Cap height in metres", 0f,
                new ConfigDescription("How far the cap drops at the forward end of the fore hatch. " +
                    "ZERO BY DEFAULT, and that is the intended state: turning her end for end put her " +
                    "open end where a Gallus has it, so there is nothing left to cap. Raise it only if " +
                    "a gap turns up somewhere after all.",
                    new AcceptableValueRange<float>(0f, 0.6f)));
            // Clamped to 0.01-0.3 m, so the board always has some thickness.
            HatchCapThickness = config.Bind("Fore hatch", "Cap thickness in metres", 0.05f,
                new ConfigDescription("How thick the cap board is along the keel. A finished end " +
                    "board, not a wall.",
                    new AcceptableValueRange<float>(0.01f, 0.3f)));
            // Clamped to -0.5..0.5 m, where positive slides the cap toward the bow.
            HatchCapNudge = config.Bind("Fore hatch", "Cap nudge in metres", 0f,
                new ConfigDescription("Slides the cap fore or aft along the keel. Positive is toward " +
                    "the bow. Use it if the cap sits proud of the hatch end or buried in it.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
            // In the visible 'Old Chronian ships' section. Clamped to -1..1.5 m, and per its help
            // text it takes effect at once.
            AelasylTrimAft = config.Bind("Old Chronian ships", "Aelasyl trim aft (m)", 0.4f,
                new ConfigDescription("Moves the Aelasyl's keel centre of mass toward her STERN by this many metres " +
                    "(negative: toward her bow), roughly 6 degrees of pitch per metre. 0.40 sits her level; " +
                    "0 leaves her as Old Chronian built her, about a degree down by the head. Changes take " +
                    "effect AT ONCE, so watch her bow from abeam while you set it.",
                    new AcceptableValueRange<float>(-1f, 1.5f)));
            // Listed in VisibleKeys. Off leaves her guns mounted but silent.
            PirateGunsFire = config.Bind("Pirate", "Let her shoot back", true,
                "She lays and fires the side that bears on you. Turn this off and she still wears " +
                "her guns but never uses them.");
            // Listed in VisibleKeys and clamped to 30-500 m. Beyond it she holds her fire.
            PirateGunRange = config.Bind("Pirate", "Gun range in metres", 300f,
                new ConfigDescription("How far off she will open fire. Beyond this she holds her fire " +
                    "and closes. 300 m sits between saving her shot and her Falcons' reach.",
                    new AcceptableValueRange<float>(30f, 500f)));
            // Clamped to 4-180 s. By the help text, each reload runs from 10% under to 20% over
            // this, so 30 gives 27 to 36 s.
            PirateGunReload = config.Bind("Pirate", "Seconds between shots per gun", 30f,
                new ConfigDescription("One crew serving one gun: her bow and stern chasers, and every " +
                    "gun at point blank (inside 40 m), where each crew fires as its gun bears. Each " +
                    "reload runs from 10% under to 20% over this, so 30 gives each gun 27 to 36 s. " +
                    "(50 until 26 Sep: her chasers got two shots in before she was alongside.)",
                    new AcceptableValueRange<float>(4f, 180f)));
            // Clamped to 20-300 s, per side. By the help text the spread is ±20%, so 60 gives 48
            // to 72 s.
            PirateBroadsideReload = config.Bind("Pirate", "Seconds between coordinated broadsides", 60f,
                new ConfigDescription("A whole side firing together on her captain's order, beyond " +
                    "point blank. Every gun of that side must be sponged, loaded and run out before " +
                    "the next volley, so the slowest crew sets the pace. Per side. Each runs from 20% " +
                    "under to 20% over this, so 60 gives 48 to 72 s. (150 until 26 Sep - a " +
                    "four-minute approach never saw a second broadside.)",
                    new AcceptableValueRange<float>(20f, 300f)));
            // Clamped to -0.5..1 m. It moves all her guns by the same offset.
            PirateGunHeight = config.Bind("Pirate", "Battery height trim in metres", 0f,
                new ConfigDescription("Raises or lowers all eight of her guns together. Bram measured " +
                    "their seats on his own deck guns, and an NPC gun may carry its origin at a " +
                    "different point on the carriage - which would sit every gun off by the same " +
                    "amount. Move this while she sails until they stand on their wheels, then tell me " +
                    "the number and it gets baked.",
                    new AcceptableValueRange<float>(-0.5f, 1f)));
            // On by default. Per its help text, the leveller's travel is clamped to 0.75 m.
            PirateTrimLeveller = config.Bind("Pirate", "Let her trim herself", true,
                "ON since 22 Sep: it is the setting Bram has played and tested with, so it is what " +
                "players get. History: it was OFF because it sank Bram's ship on 29 Aug. The " +
                "leveller walks her centre of gravity to correct her pitch, and it was allowed 3 " +
                "metres of travel on a hull 21 metres long - which drove her metacentric height " +
                "negative, buried her bow, and hauled the player under with her through the grapple " +
                "line. It is far safer now, clamped to 0.75m with a wave-averaged signal that " +
                "latches once she is level, but her static trim already floats her correctly on its " +
                "own. Turn this on only if she sits visibly down by the head or the stern.");
            // A safety catch that is off by default. When on, per its help text, pitch is logged
            // but her centre of mass is never moved.
            PirateTrimLevellerMeasureOnly = config.Bind("Pirate", "Trim leveller measures only", false,
                "Safety catch. While true the trim leveller computes her pitch and reports it in " +
                "the log every couple of seconds but never moves her centre of mass. Use it to " +
                "confirm the pitch sign against what you can see - a positive number should mean " +
                "her bow is UP. Set false only once that agrees.");
            // Listed in VisibleKeys and off by default. Per its help text, each volley of yours
            // adds a reply she owes.
            PirateShootsFirst = config.Bind("Pirate", "Let her shoot first", false,
                "OFF by design. A pirate wants your cargo, and cargo on the sea bed is worth nothing " +
                "to her - so she closes and looms and boards, and only answers the man who fights " +
                "back. She keeps a ledger: every volley you send adds a reply she owes, every " +
                "broadside she fires pays one off, and the grudge lapses if you leave her alone. " +
                "Turn this on to make her open fire on sight instead.");
            // Clamped to 3-30 m, measured fore and aft of the player's waist.
            BoardAbeamWindow = config.Bind("Pirate", "Boarding: how near abeam she must be (m)", 8f,
                new ConfigDescription("How far forward or aft of your waist she may be and still call it " +
                    "alongside. Small means she must really lie beside you before she can throw a " +
                    "grapnel; large lets her board from your quarter.",
                    new AcceptableValueRange<float>(3f, 30f)));
            // Clamped to 0-60 s. Per its help text, this hold is the player's gunnery window
            // before the grapples fly.
            BoardHoldSeconds = config.Bind("Pirate", "Boarding: seconds she must hold alongside", 15f,
                new ConfigDescription("How long she must keep station beside you before the grapples " +
                    "fly. This is your gunnery window - until the grapple lands both ships still have " +
                    "their sails and their guns.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to 30-600 s. Per its help text, even when this runs out she must still be
            // properly abeam to board.
            BoardGiveUpSeconds = config.Bind("Pirate", "Boarding: give up manoeuvring after (s)", 120f,
                new ConfigDescription("A last resort so a bad sea can never leave her circling forever. " +
                    "She must STILL be properly abeam for it to fire - it shortens her patience, it " +
                    "does not let her board from your quarter.",
                    new AcceptableValueRange<float>(30f, 600f)));

            // On by default. Per its help text, on a hull other than the measured one she uses her
            // own cannon if she has any.
            ArmThePirate = config.Bind("Pirate", "Give her a battery", true,
                "Mounts eight Falcons on the pirate sloop, four a side, at the stations Bram measured on " +
                "his own Norvotec. They are models that fire and nothing more - not ship items, so they " +
                "cannot be picked up, sold, aimed or written into a save. On a hull that is not a " +
                "Norvotec those stations do not apply, so she uses her own cannon instead if she has " +
                "any. Turn this off to sail against an unarmed pirate.");
            // Clamped to 1-300 s after spawn.
            NerveScanDelay = config.Bind("Nerve", "Scan the target after (s)", 20f,
                new ConfigDescription("Seconds after spawning at which the pirate sizes up your ship. " +
                    "Bram's ruling 2 Sep: 20. Build A logs the result under 'Pirate nerve:' and changes " +
                    "nothing else.",
                    new AcceptableValueRange<float>(1f, 300f)));
            // The four size tiers form a ladder of ratio bounds: tiny below 0.5, small below 0.8,
            // medium below 1.41, large below 2.2, huge at or above. A 15 m ship against a 20 m
            // pirate has a ratio of 0.75, which is small (-10 fear). None of the four has a range,
            // so nothing here keeps them in order.
            NerveTierTinyBelow = config.Bind("Nerve", "Size tier tiny below (ratio)", 0.5f,
                "Your visible hull length divided by the pirate's own. Below this she reads you as " +
                "TINY (-20 fear). Set from Bram's Scan 3, 3 Sep.");
            NerveTierSmallBelow = config.Bind("Nerve", "Size tier small below (ratio)", 0.8f,
                "Below this she reads you as SMALL (-10 fear).");
            NerveTierMediumBelow = config.Bind("Nerve", "Size tier medium below (ratio)", 1.41f,
                "Below this she reads you as MEDIUM (0 fear) - her own size.");
            NerveTierLargeBelow = config.Bind("Nerve", "Size tier large below (ratio)", 2.2f,
                "Below this she reads you as LARGE (+10 fear); at or above, HUGE (+20).");
            // The ratio is deadweight over hull mass. At 1.0 the ship counts as half laden (16
            // points) and at 1.8 as fully laden (30). For example, 3 t of cargo on a 2 t hull is
            // 1.5, between the two.
            NerveLadenHalf = config.Bind("Nerve", "Half laden at (deadweight over hull mass)", 1f,
                "Deadweight aboard (everything plunderable - DW guns, shot, kegs and the player " +
                "excluded) divided by the hull's own mass. At this ratio she counts you half laden " +
                "(16 cargo points). Set from Bram's Scan 4, 3 Sep.");
            NerveLadenFull = config.Bind("Nerve", "Fully laden at (deadweight over hull mass)", 1.8f,
                "At or above this ratio she counts you fully laden (30 cargo points, the most greed " +
                "she can feel).");
            // On by default. Per its help text, a single broadside that would break her makes her
            // decline, whatever her nerve.
            NerveCountsFirstBroadside = config.Bind("Nerve", "She declines a ship whose first broadside would break her", true,
                "At the scan she also counts what being fired on and one full broadside from your " +
                "heavier side would cost her. If that would bring her to her striking point she does " +
                "not attack, whatever her nerve. Off, she attacks on her nerve alone, as in beta 1.");
            // Clamped to 0-200. Per its help text it is the one threshold: she attacks at or above
            // it and runs below it.
            NerveAttackAtOrAbove = config.Bind("Nerve", "Attacks at nerve or above", 30f,
                new ConfigDescription("The scan (and later combat) reads her as ATTACKING at or above this " +
                    "nerve and RUNNING below it. Bram: 30. There is no separate commit threshold.",
                    new AcceptableValueRange<float>(0f, 200f)));
            // Clamped to -100..100. Per its help text nerve itself is not clamped, so it can keep
            // falling past this.
            NerveStrikeAtOrBelow = config.Bind("Nerve", "Strikes her colours at nerve or below", 0f,
                new ConfigDescription("At or below this nerve, reached through combat only, she would " +
                    "surrender. Nerve is not clamped - it may pass below this and keep falling.",
                    new AcceptableValueRange<float>(-100f, 100f)));
            // Clamped to 0-100 and charged once per pirate. Worked example at the defaults: from
            // 30 nerve, this shock of 15 plus three 4-lb hull hits at 5 each reaches 0, the
            // default strike line.
            NerveShock = config.Bind("Nerve", "Shock of first being fired upon", 15f,
                new ConfigDescription("Nerve lost ONCE, the first time you fire any gun at all while " +
                    "she is at sea - hit or miss, Falcon or swivel. Never charged again for the same pirate.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Clamped to 0-100. Per the help text it is charged once per discharge however many
            // pellets hit. It doubles inside grape range, so the default 2.5 becomes 5.
            NerveHitSwivel = config.Bind("Nerve", "Nerve lost per swivel discharge that hits", 2.5f,
                new ConfigDescription("One swivel discharge with any pellet striking her costs this, " +
                    "however many pellets land. Doubled inside close grape range.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The three ball costs scale with calibre: 5 for a 4-lb ball, 7.5 for a 12-lb ball and
            // 10 for an 18-lb ball, each clamped to 0-100.
            NerveHit4lb = config.Bind("Nerve", "Nerve lost per 4-lb hit", 5f,
                new ConfigDescription("A Falcon ball striking her.",
                    new AcceptableValueRange<float>(0f, 100f)));
            NerveHit12lb = config.Bind("Nerve", "Nerve lost per 12-lb hit", 7.5f,
                new ConfigDescription("A Long Gun ball striking her.",
                    new AcceptableValueRange<float>(0f, 100f)));
            NerveHit18lb = config.Bind("Nerve", "Nerve lost per 18-lb hit", 10f,
                new ConfigDescription("A Great Gun or Smasher ball striking her.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Clamped to 1-5. A raking 18-lb hit costs 10 × 1.5 = 15.
            NerveRakeMultiplier = config.Bind("Nerve", "Raking hit multiplier", 1.5f,
                new ConfigDescription("A hit whose ball was travelling within the raking cone of her keel " +
                    "line - coming in from ahead or from astern - costs this many times as much.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // Clamped to 1-89 degrees on either side of her keel line, so the default 30 makes a
            // 60-degree cone ahead and another astern.
            NerveRakeConeDeg = config.Bind("Nerve", "Raking cone off her keel (deg)", 30f,
                new ConfigDescription("How far off her keel line, either way, a ball may be travelling " +
                    "and still rake. Bram: 30.",
                    new AcceptableValueRange<float>(1f, 89f)));
            // Clamped to 1-5. It multiplies the swivel cost inside NerveGrapeRange: 2.5 × 2 = 5.
            NerveGrapeMultiplier = config.Bind("Nerve", "Close grape multiplier", 2f,
                new ConfigDescription("A swivel discharge that strikes her from inside close grape range " +
                    "costs this many times as much.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // Clamped to 1-300 m, measured from the muzzle to the point struck.
            NerveGrapeRange = config.Bind("Nerve", "Close grape inside (m)", 30f,
                new ConfigDescription("Muzzle to the point struck. Bram: 30 m.",
                    new AcceptableValueRange<float>(1f, 300f)));
            // An integer from 0 to 18. The weight-of-metal count adds this per swivel to the
            // calibre of each gun, so four Falcons and two swivels give 4 × 4 + 2 × 1 = 18.
            NerveThreatSwivel = config.Bind("Nerve", "Threat points per swivel", 1,
                new ConfigDescription("Each mounted swivel adds this to the weight of metal she fears. A " +
                    "Falcon is 4, a Long Gun 12, a Great Gun or Smasher 18.",
                    new AcceptableValueRange<int>(0, 18)));
            // Clamped to 0-1. A 4-lb ball into her rigging costs 5 × 0.5 = 2.5 nerve.
            NerveRiggingMultiplier = config.Bind("Nerve", "Rigging hit multiplier", 0.5f,
                new ConfigDescription("A hit on her masts, spars, stays, shrouds, ratlines or sails " +
                    "costs this fraction of a hull hit.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 5-300 s. Per its help text, both sides' guns are silent for the whole
            // time.
            SurrenderSeconds = config.Bind("Nerve", "She lies under your guns for (s)", 30f,
                new ConfigDescription("When her nerve reaches the strike threshold she stops, furls, " +
                    "hauls down the black flag and lies to for this long before yielding her gold and " +
                    "slinking away. Both sides' guns are silent throughout. Bram: about 30.",
                    new AcceptableValueRange<float>(5f, 300f)));
            // Clamped to 0-100000 and paid in the currency chosen by SurrenderCurrency.
            SurrenderGold = config.Bind("Nerve", "Gold she yields when she strikes", 40,
                new ConfigDescription("Paid into your purse when she strikes. No prize stores and no " +
                    "boarding her in this release.",
                    new AcceptableValueRange<int>(0, 100000)));
            // An index clamped to 0-7. Per its help text, the default 3 is Gold Lions.
            SurrenderCurrency = config.Bind("Nerve", "Coin she yields (currency index)", 3,
                new ConfigDescription("Which of the game's currencies the ransom is paid in. From the " +
                    "plunder log: 0 Al'Ankh Lions, 1 Emerald Dragons, 2 Aestrin Crowns, 3 Gold Lions.",
                    new AcceptableValueRange<int>(0, 7)));
            // Clamped to 5-60 degrees. Every gun of the side must bear within this for the whole
            // battery to fire together.
            BroadsideBearsWithin = config.Bind("Pirate", "Broadside fires when every gun bears within (deg)", 20f,
                new ConfigDescription("A whole battery fires together the moment every gun of that " +
                    "side could lay on you by training no more than this off its rest line. Then that " +
                    "side waits the coordinated broadside reload.",
                    new AcceptableValueRange<float>(5f, 60f)));
            // Clamped to 0-120 s. Per its help text, a partial broadside fired after this counts
            // as the side's broadside for the reload.
            BroadsidePatience = config.Bind("Pirate", "Broadside waits for the rest of the battery at most (s)", 8f,
                new ConfigDescription("If some of a side bear and the rest have not come round after " +
                    "this long, she fires the guns that bear rather than sail past in silence. That " +
                    "counts as her broadside: the side then waits the coordinated broadside reload.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // In m/s and clamped to 0.5-8. At 1.944 knots per m/s, 2.6 is about 5.1 knots, 4.1
            // about 8.0 and 6.0 about 11.7.
            PirateFleeSpeed = config.Bind("Pirate", "Speed when running away (m/s)", 4.1f,
                new ConfigDescription("Her speed once her nerve has failed and she runs. Without the " +
                    "stern-chase boost she used to get while fleeing. 2.6 is about 5 knots, 4.1 about " +
                    "8, 6.0 about 12. A beaten ship should be catchable by a well-sailed one; Build " +
                    "D's shot-away sails and Build E's wind will refine this.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            // Clamped to 30-120 degrees off the true wind. Per its help text, her escape course is
            // close-hauled at this angle.
            FleeMinOffWind = config.Bind("Pirate", "Running away she points no closer to the wind than (deg)", 50f,
                new ConfigDescription("How close to the true wind her rig can point. Bram's Build E " +
                    "profile: a fore-and-aft rig 45-50, a square rig rarely better than 60-65. Her " +
                    "escape course is close-hauled at this angle on the tack that opens the range; " +
                    "no canvas holds a course nearer the wind.",
                    new AcceptableValueRange<float>(30f, 120f)));
            // On by default. Off, per its help text, she runs straight away, still no nearer the
            // wind than FleeMinOffWind.
            FleeBeatsToWindward = config.Bind("Pirate", "Running away she beats to windward", true,
                "A fore-and-aft rigged sloop escapes to windward, where a square-rigger cannot follow. " +
                "Off, and she simply runs straight away from you (never nearer the wind than she can point).");
            // Clamped to 0.5-20 degrees between her bore and the elevation the range needs.
            FireOnRollTolerance = config.Bind("Pirate", "Fires when her bore is within (deg) of the lay", 1.5f,
                new ConfigDescription("She rolls in a sea and a lee battery on the down-roll points at " +
                    "the water. Each gun waits for her bore to come within this of the elevation the " +
                    "range needs, then fires on the roll. (0.75 until 26 Sep: at point blank three " +
                    "guns of four were held while she rolled.)",
                    new AcceptableValueRange<float>(0.5f, 20f)));
            // Clamped to 0-15 s. Per its help text, a gun whose moment does not come in this time
            // is held rather than fired.
            FireOnRollPatience = config.Bind("Pirate", "Waits for the roll at most (s)", 5f,
                new ConfigDescription("A gun whose moment does not come in this long is held rather " +
                    "than fired into the sea.",
                    new AcceptableValueRange<float>(0f, 15f)));
            // Listed in VisibleKeys and clamped to 0-60 s. Per its help text, 0 makes her grapple
            // as soon as she is alongside.
            BroadsideBeforeBoarding = config.Bind("Pirate", "Broadside before boarding, at most (s)", 20f,
                new ConfigDescription("Once she is abreast of you with a loaded battery on the side " +
                    "that faces you, she holds her station and fires that side before the grapples " +
                    "fly - up to this long. 0 turns it off and she grapples the moment she is " +
                    "alongside, as before 26 Sep.",
                    new AcceptableValueRange<float>(0f, 60f)));
            // Clamped to -1..3 m above the player's boat origin.
            PirateAimHeight = config.Bind("Pirate", "She lays this high above your boat origin (m)", 0.5f,
                new ConfigDescription("The height of her mark on your hull. 0 is your boat origin " +
                    "(about the waterline on a sloop), 1.2 was the old value and put point-blank " +
                    "broadsides over the rail. Aim for the middle of the planking.",
                    new AcceptableValueRange<float>(-1f, 3f)));
            // Listed in VisibleKeys and clamped to 0-100. The 2 m/s making-way line in its help
            // text is about 3.9 knots, and 40 m is its point-blank line.
            PirateRiggingShotPercent = config.Bind("Pirate", "Chance she fires into your rigging while you run (%)", 40,
                new ConfigDescription("While you are making way (2 m/s or more) and beyond point blank " +
                    "(40 m), each of her guns has this chance of being laid on your rigging instead " +
                    "of your hull, to bring a sail down and slow you. Alongside, or once you have " +
                    "stopped, every gun goes into the hull. 0 = hull only.",
                    new AcceptableValueRange<int>(0, 100)));
            // Clamped to 0-25 m and measured above the hull mark. At the defaults the rigging mark
            // sits 0.5 + 9 = 9.5 m above the player's boat origin.
            PirateRiggingMarkHeight = config.Bind("Pirate", "Height of her rigging mark (m)", 9f,
                new ConfigDescription("How far above her hull mark the rigging mark sits - about mid-sail " +
                    "on a sloop. Her four degrees of spread scatter the balls through the canvas and the " +
                    "gear above and below it.",
                    new AcceptableValueRange<float>(0f, 25f)));
            // Clamped to 0.3-8 degrees. At 200 m, 4 degrees of wander is about 200 × tan 4° ≈ 14 m
            // off the lay, which is why her hit rate falls with range.
            PirateGunSpread = config.Bind("Pirate", "Her gunners spread (deg)", 4f,
                new ConfigDescription("How far a ball can wander from her lay, left/right and " +
                    "high/low - the gunner's own error: the roll, the slow match, the ranging, the " +
                    "windage in the bore. 1.2 was a marksman (one in two at 200 m). 2.0 measured 4 " +
                    "of 4 under 80 m and 4 of 11 at 100-250 m (8 Sep). Bram's research for 1690-1740: " +
                    "more than half yardarm to yardarm, 10-20% at 100-300 yards, 1-5% beyond. 4.0 " +
                    "aims for that; the log keeps her score by range every fight (Her gunnery).",
                    new AcceptableValueRange<float>(0.3f, 8f)));
            // Listed in VisibleKeys and clamped to 0-2, where 0 is built-in everywhere, 1 is her
            // guns only and 2 is all guns.
            GunReportSamples = config.Bind("Gunnery", "Recorded cannon report (0 none, 1 her guns, 2 all guns)", 2,
                new ConfigDescription("Which guns use the recorded reports in the Sounds folder (a BBC " +
                    "brass four-pounder for the Falcon, with a heavier boom laid under it for the " +
                    "Chaser and again for the Royal and Smasher) instead of the built-in one. 2: every " +
                    "gun (default). 1: the pirate's guns only. 0: built-in everywhere.",
                    new AcceptableValueRange<int>(0, 2)));
            // Listed in VisibleKeys and off by default. It only adds a faint streak; the ball
            // itself is drawn either way, per its help text.
            ShotTrail = config.Bind("Gunnery", "Shot trail", false,
                "OFF by default. The ball itself is drawn so it stays visible as it flies away; this " +
                "adds a very faint pale streak behind solid shot as well. Bram, 8 Sep: no lasers, no " +
                "tracers - just see the shot fly.");
            // On by default. Per its help text, off falls back to a gentle push during the
            // approach only.
            FenderOn = config.Bind("Pirate", "Fender - hulls may kiss, never overlap", true,
                "Build C3. A wall round your hull that her bow, waist and stern cannot cross: her " +
                "closing speed is stopped at the line and she is shoved back out, in every state " +
                "(chase, approach, alongside, running). Off restores the old gentle push during " +
                "the approach only.");
            // Clamped to 0-6 m. Per its help text, her boarding station lies on this line.
            FenderGap = config.Bind("Pirate", "Fender - water between the hulls (m)", 2f,
                new ConfigDescription("How much sea the fender keeps between her side and yours. Her " +
                    "boarding station lies exactly on this line, so it is also how far off she lies " +
                    "when lashed alongside.",
                    new AcceptableValueRange<float>(0f, 6f)));
            // Clamped to 0-1, as the share of her momentum the player's ship takes in one jolt at
            // first contact.
            FenderPushesYou = config.Bind("Pirate", "Fender - the crunch your ship feels (0-1)", 0.33f,
                new ConfigDescription("At the first frame of a contact your ship takes this share of " +
                    "her momentum as one jolt at the point of contact. 0 = you feel nothing; 1 = a " +
                    "full ram rocks you like a real one.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Listed in VisibleKeys. FogSight and FogDense set the range and the density at which
            // it applies.
            FogBlinds = config.Bind("Fog", "Fog - she goes blind in dense fog", true,
                "In dense fog the pirate can only see you inside the sight range below. Beyond it she " +
                "is blind: she holds the course she was on, sails at plain cruise, and her guns stay " +
                "silent until you come back inside the range or the fog thins. A lucky fog bank is " +
                "your chance to slip away. Off: she sees through fog as before.");
            // Clamped to 50-1000 m. Regaining sight at nine tenths gives hysteresis: at 200 she
            // loses the player beyond 200 m and sights him again inside 180 m.
            FogSight = config.Bind("Fog", "Fog - she loses sight of you beyond (m)", 200f,
                new ConfigDescription("How far she can see in dense fog. She sights you again a little " +
                    "inside this (nine tenths of it) so she does not flicker at the line.",
                    new AcceptableValueRange<float>(50f, 1000f)));
            // Clamped to 0.005-0.1 of the game's fog density.
            FogDense = config.Bind("Fog", "Fog - counts as dense at density", 0.02f,
                new ConfigDescription("The game's fog density at which the rule switches on. The " +
                    "game's own dawn fog peaks near 0.02; the RandomEncounters fog bank climbs to " +
                    "0.06. The log prints the measured density every time she loses or regains you, " +
                    "so this can be tuned from evidence.",
                    new AcceptableValueRange<float>(0.005f, 0.1f)));
            // A test switch, off by default. Per its help text it sets itself back off after
            // starting the fog.
            FogTestRoll = config.Bind("Fog", "Fog - TEST roll the dense fog now", false,
                "Test aid. Turn this on (F1 menu) and the RandomEncounters mod's own Dense Fog is " +
                "started at once, exactly as if it had rolled in by chance; the switch flips itself " +
                "back off. Does nothing if that mod is not installed. Off in play.");
            // Listed in VisibleKeys. It shares FogSight's range, with NightDarkAt as its
            // threshold.
            NightBlinds = config.Bind("Fog", "Fog - night blinds her too", true,
                "After sunset she can only see you inside the same sight range as in fog: hold her off " +
                "until dark, then change course and slip away. Dawn gives her her eyes back at any range.");
            // Clamped to 0.1-1 on the game's darkness scale, where 0.5 is halfway through dusk.
            NightDarkAt = config.Bind("Fog", "Fog - counts as night at darkness", 0.5f,
                new ConfigDescription("How dark it must be, on the game's own 0 (day) to 1 (full " +
                    "night) scale, before she is blind. 0.5 is halfway through dusk. The log prints " +
                    "the measured darkness and the hour every time she loses or regains you.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            // Clamped to 5-90 degrees either side of dead ahead, so the default 50 is a 100-degree
            // arc.
            BowChaserArc = config.Bind("Pirate", "Bow chaser trains (deg off dead ahead)", 50f,
                new ConfigDescription("Her bow chaser fires at anyone this far either side of dead " +
                    "ahead. Was 35; widened 4 Sep because her approach lane keeps you 30 to 60 " +
                    "degrees off her bow, so she rarely bore.",
                    new AcceptableValueRange<float>(5f, 90f)));
            // Same clamp and default as the bow chaser, measured from dead astern.
            SternChaserArc = config.Bind("Pirate", "Stern chaser trains (deg off dead astern)", 50f,
                new ConfigDescription("Bram's Smasher over her taffrail fires at anyone this far either side " +
                    "of dead astern. Was 25 (his 20-30); made the same as the bow on 4 Sep after the bow " +
                    "chaser at 50 was 'brilliant' and the stern was hardly seen.",
                    new AcceptableValueRange<float>(5f, 90f)));
            // Ctrl+Alt+B. It shares the B main key with KeyBoatCatalog's Alt+B, and the two differ
            // only by Ctrl.
            KeyColliderProbe = config.Bind("Debug", "What is blocking me shortcut",
                new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Walk into whatever is stopping you and press this. It lists every collider within two " +
                "metres of your head with its name, layer, trigger flag, size and full path, nearest " +
                "first, and marks the ones Dangerous Waters built. Use it when something invisible is " +
                "in the way and you want it named rather than guessed at. Reads only.");
            // Alt+Y. DropCtrl moves a stored Ctrl+Alt+Y here.
            KeyNerveScan = config.Bind("Debug", "Nerve scan the ship you are on",
                new KeyboardShortcut(KeyCode.Y, KeyCode.LeftAlt),
                "Stand on any ship and press this. It runs the pirate's opening scan on that ship - " +
                "visible hull length, deadweight with DW ordnance excluded, weight of metal - and " +
                "writes it to the log under Pirate nerve: NERVE SCAN. If a pirate is afloat the size " +
                "ratio against her is included; if not, only the absolute length. Reads only.");
            // Ctrl+Alt+H, a read-only hull survey.
            KeyGunPortProbe = config.Bind("Debug", "Gun port survey shortcut",
                new KeyboardShortcut(KeyCode.H, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Stand aboard any vessel, or look straight at one, and press this to survey its " +
                "hull for gun ports. It lists the hull colliders with their layers, sweeps both " +
                "sides, and reports every enclosed opening with its size and position plus whatever " +
                "blocks the path across. Works on any hull - vanilla, bundled or another modders. " +
                "Reads only - it builds and changes nothing.");
            // Ctrl+Alt+X. Per its help text it cannot be undone and spares swivels, shot and
            // crates.
            KeyPurgeGuns = config.Bind("Debug", "Remove all owned guns shortcut",
                new KeyboardShortcut(KeyCode.X, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Remove every deck gun and carronade you own, from the world and from the saves, so a " +
                "fresh test starts clean. The merchant keeps his stock, and swivel guns, shot and crates " +
                "are never touched. This cannot be undone.");
            // Listed in VisibleKeys. It is the master switch for the five ceiling keys, which are
            // tagged advanced.
            ShipVoiceOn = config.Bind("Ship sounds", "Ship sounds - hold the loud ones below a ceiling", true,
                "On the ships listed below, the hull wash, the wheel creak and the wave slams are " +
                "held BELOW the ceilings that follow. Anything already quieter is left exactly as " +
                "the game or another mod set it. Off: DW touches none of the ship's own sounds.");
            // A comma list matched against parts of the boat's name, where blank means every ship.
            // Per its help text, 'aelasyl' is read as 'chronian'.
            ShipVoiceShips = config.Bind("Ship sounds", "Ship sounds - ships (comma list, blank is every ship)",
                "norvotec, chronian, gloriana",
                "Which ships this applies to, by any part of the boat's name. The Old Chronian ships " +
                "(Norvotec, Aelasyl, Gloriana) share an author and the same loud clips. The Aelasyl's " +
                "ship object is named chronian, so that is her word here (aelasyl is read as chronian). " +
                "Blank applies it to every ship you sail.");
            // Each ceiling is clamped to 0-1, and 1.0 means hands off, because volumes are only
            // held below the ceiling and a ceiling of full volume lowers nothing.
            ShipVoiceWashCap = config.Bind("Ship sounds", "Ship sounds - hull wash no louder than (0-1)", 0.15f,
                new ConfigDescription("The water rushing along the hull (the game's HullSplash8 " +
                    "sources). The Norvotec's clip measures -20 dB mean with 0 dB peaks - a cannon " +
                    "report's loudness - and the game ran it at 0.12-0.36 under way. 1.0 = hands off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShipVoiceWheelCap = config.Bind("Ship sounds", "Ship sounds - wheel creak no louder than (0-1)", 0.27f,
                new ConfigDescription("The creak of the wheel as you turn it (the game's " +
                    "steering-wheel source). The Norvotec's clip measures -19 dB mean, 0 dB peaks. " +
                    "1.0 = hands off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShipVoiceSlamCap = config.Bind("Ship sounds", "Ship sounds - wave slam no louder than (0-1)", 0.4f,
                new ConfigDescription("The big wave slams (the game's AnimSplash sources) - five of " +
                    "them at full volume with no distance falloff on the Norvotec. 1.0 = hands off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShipVoiceCrestCap = config.Bind("Ship sounds", "Ship sounds - bow crest hiss no louder than (0-1)", 0.08f,
                new ConfigDescription("The hiss (Bram, 9 Sep): the game's BoatSplashCrest source plays " +
                    "the quiet sea loop 'baseloop oceanwave0' two-dimensionally, pitched up 2.2x. " +
                    "1.0 = hands off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShipVoiceSeaCap = config.Bind("Ship sounds", "Ship sounds - sea at your ear no louder than (0-1)", 0.26f,
                new ConfigDescription("The game's own wave sound players at your head (eight sources " +
                    "on the Norvotec, volumes to 1.0, the same sea loop). 1.0 = hands off.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // On by default. Per its help text it plays only while the ship makes 2 m/s or more
            // with canvas set, and falls back to a second file if the first is missing.
            ShipVoiceRoseOn = config.Bind("Ship sounds", "Ship sounds - HMS Rose creaks under way", true,
                "The HMS Rose under sail (King Collection: Watercraft) - wood and rigging creaks, " +
                "sail movement - as a looping layer on the ship, only while she is making way " +
                "(2 m/s or more) with canvas set; fades in and out over two seconds. Plays " +
                "hms_rose_sailing.wav (the full 3-minute recording, 25 Sep); falls back to the old " +
                "hms_rose_creaks.wav if that file is missing.");
            ShipVoiceRoseVolume = config.Bind("Ship sounds", "Ship sounds - HMS Rose creaks volume (0-1)", 0.8f,
                new ConfigDescription("How loud the Rose is when she plays.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Per its help text, it watches the anchor winch's length and stays silent while the
            // winch is still.
            ShipVoiceCapstanOn = config.Bind("Ship sounds", "Ship sounds - HMS Rose capstan when hauling the anchor", true,
                "The Rose's capstan, played at the anchor winch while its rope is being wound in " +
                "(the winch's own length is watched; a still winch is silent). Needs " +
                "hms_rose_capstan.wav in the Sounds folder.");
            ShipVoiceCapstanVolume = config.Bind("Ship sounds", "Ship sounds - HMS Rose capstan volume (0-1)", 0.8f,
                new ConfigDescription("How loud the capstan is while it turns.",
                    new AcceptableValueRange<float>(0f, 1f)));
            ShipVoiceCabinOn = config.Bind("Ship sounds", "Ship sounds - HMS Rose cabin when below under way", true,
                "The Rose's cabin, recorded under sail, played while you are below decks (the game's " +
                "own indoors state) and the ship is making way with canvas set. Needs " +
                "hms_rose_cabin.wav in the Sounds folder.");
            // Default 0.6. MoveOldDefaultsOn moves a stored 0.8 to this, so older files that still
            // hold 0.8 end up here too.
            ShipVoiceCabinVolume = config.Bind("Ship sounds", "Ship sounds - HMS Rose cabin volume (0-1)", 0.6f,
                new ConfigDescription("How loud the cabin layer is when it plays. (0.8 until hotfix " +
                    "1: a tester found the higher creaks a touch loud below decks.)",
                    new AcceptableValueRange<float>(0f, 1f)));
            // On by default. It builds a hull from the ship's hull meshes on layer 12 only for
            // hulls that lack one.
            HullCloneOn = config.Bind("Damage", "Build a hull for her balls when the ship has none", true,
                "Some hulls (the junk large) have no solid hull in ship space and none of the game's " +
                "own hull clone, so her balls pass straight through them. On, DW stands a layer-12 " +
                "hull of its own from the ship's hull meshes, moved with her every frame, the way " +
                "the game does for the others. Nothing about how she sails changes. Log: HULL CLONE.");
            // Listed in VisibleKeys. It splits damage by height against DamageWaterlineTop.
            DamageOn = config.Bind("Damage", "Her shots damage your ship", true,
                "A ball of hers that strikes your hull writes the game's own hull numbers: between " +
                "wind and water it floods the bilge and wounds the hull; on the planking and deck it " +
                "wounds the hull only; in the rigging nothing yet. Off: hits are sound and splinters " +
                "only, as before.");
            // Clamped to -1..2 m in the player ship's frame. Strikes at or below it count as
            // waterline hits.
            DamageWaterlineTop = config.Bind("Damage", "Waterline band top (m above your origin)", 0.5f,
                new ConfigDescription("Strikes at or below this height in your ship's frame count as " +
                    "between wind and water (measured 8-9 Sep: her hull strikes ran from -1.4 to " +
                    "+1.3 m; the origin sits at the waterline).",
                    new AcceptableValueRange<float>(-1f, 2f)));
            // Clamped to 0-10. A Falcon's 1.8 kg ball floods 1.8 × 2.3 ≈ 4.1%, so 24 waterline
            // hits make 99.4% and the 25th passes 100%.
            DamageBilgePerKg = config.Bind("Damage", "Bilge per waterline hit per kg of shot (%)", 2.3f,
                new ConfigDescription("2.3% per kilogram: a Falcon's 1.8 kg ball floods 4.1%, a " +
                    "12-pounder 12.4%, an 18-pounder 18.9% - Bram's six-broadside calibration. At " +
                    "100% the game sinks you.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Clamped to 0-10. A Falcon ball wounds the hull by 1.8 × 1.2 ≈ 2.2%.
            DamageHullPerKg = config.Bind("Damage", "Hull damage per hit per kg of shot (%)", 1.2f,
                new ConfigDescription("The hull's structure, as the game counts it (100% = wrecked): " +
                    "a Falcon ball 2.2%, an 18-pounder 9.8%. The game's own slow leak from hull damage " +
                    "stays as it is.",
                    new AcceptableValueRange<float>(0f, 10f)));
            // Clamped to 0-1. Above the waterline band, a Falcon ball wounds the hull by 2.16 ×
            // 0.6 ≈ 1.3% and floods nothing.
            DamagePlankingShare = config.Bind("Damage", "Planking and deck hits do this share of the hull damage", 0.6f,
                new ConfigDescription("Above the waterline band a hit wounds the hull at this " +
                    "fraction and floods nothing.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 1-3. The 30-degree cone in its text is not a key here, unlike
            // NerveRakeConeDeg on the nerve side.
            DamageRake = config.Bind("Damage", "Raking shot multiplier", 1.5f,
                new ConfigDescription("A ball coming in within 30 degrees of your keel line does this much more.",
                    new AcceptableValueRange<float>(1f, 3f)));
            // Listed in VisibleKeys. Per its help text, loose guns sink, including swivels.
            GunsSink = config.Bind("Damage", "Loose guns sink", true,
                "The game floats every item that goes into the sea, a 400 kg gun included. With this " +
                "on, any gun that is not nailed down sinks like iron - swivels too - and is gone " +
                "fifteen metres under, or after a minute lying more than two metres under in shallow " +
                "water - when your ship goes down, or when she goes over the side.");
            QuarterOn = config.Bind("Pirate", "Quarter - she offers it", true,
                "When your bilge or your hull crosses the lines below, her guns fall silent, she " +
                "hails you and keeps closing to board. Fire again after a hail and she fights to " +
                "sink you - until the next line, when she hails again.");
            // Clamped to 10-95% bilge.
            QuarterBilge = config.Bind("Pirate", "Quarter - first hail at bilge (%)", 40f,
                new ConfigDescription("Her first hail comes when your bilge reaches this.",
                    new AcceptableValueRange<float>(10f, 95f)));
            // Clamped to 0-50. With the defaults she hails at 40, 60 and 80% bilge, and 0 means
            // one hail only.
            QuarterStep = config.Bind("Pirate", "Quarter - hail again every (%)", 20f,
                new ConfigDescription("After the first hail she hails again at every further step " +
                    "of bilge (40, 60, 80 with the defaults). 0 = she hails once only.",
                    new AcceptableValueRange<float>(0f, 50f)));
            // Clamped to 5-90, and reads as integrity at or below. The help text's 60% damage is
            // the same line as the default 40% integrity, since 100 - 60 = 40.
            QuarterHull = config.Bind("Pirate", "Quarter - hull integrity at or below (%)", 40f,
                new ConfigDescription("Past 60% hull damage a hull is a wreck by the game's own wear " +
                    "curve. One hail.",
                    new AcceptableValueRange<float>(5f, 90f)));
            // Clamped to 0-15 s, where 0 is instant. It is applied to each of the three openings
            // its help text lists.
            PirateReplyDelay = config.Bind("Pirate", "Her reply delay (s)", 4f,
                new ConfigDescription("The pause before her guns first answer: after your first shot, " +
                    "after you refuse a hail, and after you fire on her as she leaves with your " +
                    "plunder. Her crews are standing easy; the order has to reach them and the guns " +
                    "be run out. 0 = instant.",
                    new AcceptableValueRange<float>(0f, 15f)));
            // Off by default. It logs hull numbers at each hit and every ten seconds while a
            // pirate is about.
            DamageProbe = config.Bind("Debug", "Damage probe (log your hull numbers at every hit)", false,
                "D1's first lap (8 Sep). At every one of her balls that strikes your ship, and " +
                "every ten seconds while a pirate is about, the log writes the game's own hull " +
                "numbers (hull damage, bilge, capacity, intake, drain) and where the ball struck " +
                "against your waterline. Reads only - no hit does damage yet. Turn off once the " +
                "waterline band is measured.");

// Alt+K, in the visible Cannon section. DropCtrl moves a stored Ctrl+Alt+K here.
KeyServeGuns = config.Bind("Cannon", "Serve the guns (crew loads from stores)",
                new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt),
                "The order to the gun crew: every carriage gun on this deck is charged and shotted from " +
                "the powder and shot ABOARD YOUR SHIP. It costs real stores - one charge out of a keg and " +
                "one ball per gun - and it refuses when the lockers are bare. You can still serve a gun by " +
                "hand: carry a keg to her and click, then a ball and click.");
            // Ctrl+Alt+A, a read-only census of the current ship's sound sources.
            KeyShipSoundProbe = config.Bind("Debug", "Ship sound census shortcut",
                new KeyboardShortcut(KeyCode.A, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Writes down every sound source on the ship you are standing on - clip, volume, 3-D " +
                "settings, and the game component driving it - plus the game's global creak player. " +
                "Reads only. Bram, 8 Sep: the Norvotec's hull splash and creaks are too loud; this names " +
                "them.");
            // Ctrl+Alt+C. It also reports crates within 40 m.
            KeyCrateProbe = config.Bind("Debug", "Crate anatomy shortcut",
                new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Write down what every crate in the game is made of - its mesh, how many slots that mesh " +
                "gives it, what it contains and what it is worth. Also reports any crate within 40m and " +
                "what is inside it right now.");
            // Alt+B, listed in VisibleKeys. DropCtrl moves a stored Ctrl+Alt+B here, and
            // Ctrl+Alt+B then belongs only to KeyColliderProbe.
            KeyBoatCatalog = config.Bind("Debug", "Boat catalog shortcut",
                new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt),
                "List every vessel currently loaded in memory, with its name and distance. Use this " +
                "to find the exact name of the Sanbuq and other hulls.");
            // Ctrl+Alt+R. Per ReferenceParts' help text, this key fills that list.
            KeyRefScan = config.Bind("Debug", "Reference-scan shortcut",
                new KeyboardShortcut(KeyCode.R, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Board a PROPER (un-cloned) boat - ideally your Sanbuq - and press this to log every " +
                "part that is actually visible on it. That gives us the ground-truth list of parts a " +
                "correct ship shows, so the pirate can hide anything extra.");
            // Ctrl+Alt+G, a prototype cannon with no saving.
            KeySpawnCannon = config.Bind("Debug", "Spawn test cannon shortcut",
                new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl, KeyCode.LeftAlt),
                "Rig a prototype cannon on your deck, facing where you look. Click its red knob to " +
                "fire. Prototype only - no saving yet.");
            // In the visible Effects section. With GunAudio it splits a problem between visuals,
            // audio and the shot itself.
            GunEffects = config.Bind("Effects", "Gun effects", true,
                "Turn OFF to fire with sound only - no flame, smoke, sparks or haze. A blunt " +
                "instrument for finding out whether a problem lies in the effects or somewhere else " +
                "entirely.");
            GunAudio = config.Bind("Effects", "Gun sound", true,
                "Turn OFF to fire silently. The other half of the same blunt instrument as the effects " +
                "switch: between the two, any problem can be pinned on the visuals, the audio, or the " +
                "shot itself.");
            // Clamped to 0-1 against 1.0 for her hits on the player, so the default 0.25 is a
            // quarter as loud.
            StrikeOnHer = config.Bind("Effects", "Loudness of your hits landing on her", 0.25f,
                new ConfigDescription("How loud a ball of yours sounds when it strikes HER timber, " +
                    "against 1.0 for one of hers striking yours. Your own ship talks to you through the " +
                    "deck under your feet; her hull only speaks across the water. 0 turns your hits on " +
                    "her silent.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Clamped to 0.1-4 m/s. The default 0.5 m/s is about 0.97 knot.
            HoveEnter = config.Bind("Pirate", "She reads you as hove to below (m per s)", 0.5f,
                new ConfigDescription("Your speed along your own keel, under which she decides you have " +
                    "stopped, clews up and comes alongside under bare steerage instead of chasing. 0.5 m/s " +
                    "is about one knot - a ship lying to. This was 2.5 until 15 Sep, which is nearly five " +
                    "knots, and she would hand her canvas while you were still sailing and then be unable " +
                    "to catch you. It is also the line at which she stops working round behind you and " +
                    "simply comes at you.",
                    new AcceptableValueRange<float>(0.1f, 4f)));
            // Clamped to 0.2-6 m/s. The default 1.5 m/s is about 2.9 knots. The two ranges
            // overlap, so the gap above HoveEnter that the help text asks for is kept only by the
            // values chosen.
            HoveLeave = config.Bind("Pirate", "She decides you are under way again above (m per s)", 1.5f,
                new ConfigDescription("And the speed at which she changes her mind and makes sail after " +
                    "you. Must be comfortably above the key before it, or she will flap between the two " +
                    "and pump her canvas - which is exactly what she did before these had any daylight " +
                    "between them.",
                    new AcceptableValueRange<float>(0.2f, 6f)));
            // Listed in VisibleKeys and clamped to 0-100% per rigging hit, on either ship.
            RiggingDropsSail = config.Bind("Damage", "Rigging hit drops a sail (%)", 20f,
                new ConfigDescription("The chance that a ball into the rigging parts the gear holding one " +
                    "sail up, on EITHER ship and at ANY range. Which sail is not guessed: a ball through " +
                    "the canvas names that sail, a mast hit takes one of its own, and a rope or stay " +
                    "takes the nearest. Yours comes down and stays down until you haul it up at the " +
                    "winch; hers waits on her crew. 0 turns it off.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // Clamped to 0-600 s, like RehaulLarge. Nothing here keeps the smallest sail's time
            // below the largest's.
            RehaulSmall = config.Bind("Damage", "Pirate rehauls her smallest sail after (s)", 40f,
                new ConfigDescription("How long her crew take to splice the gear and re-hoist her SMALLEST " +
                    "sail. Her largest takes the longer time below and everything between is scaled by " +
                    "that sail's own area against her own rig, so it reads the same on any hull she is " +
                    "built from.",
                    new AcceptableValueRange<float>(0f, 600f)));
            // Clamped to 0-600 s. By the help text, sails between the smallest and largest are
            // scaled by their area.
            RehaulLarge = config.Bind("Damage", "Pirate rehauls her largest sail after (s)", 90f,
                new ConfigDescription("The same, for her largest sail. Bram's first instinct was two to " +
                    "five minutes, which is what splicing and climbing really costs - but a chase of " +
                    "his runs two to six minutes, so that would have crippled her for the whole " +
                    "encounter. Walk these two up if 90 s feels short when you are the one running.",
                    new AcceptableValueRange<float>(0f, 600f)));
            // Listed in VisibleKeys and clamped to 3-90 s for a swivel gun.
            ReloadSeconds = config.Bind("Gunnery", "Swivel gun reload (seconds)", 30f,
                new ConfigDescription("How long it takes one man to sponge out, charge, ram, load shot " +
                    "and prime the vent. The wait is most of what made these guns feel heavy - a shot " +
                    "you must earn rather than spam.",
                    new AcceptableValueRange<float>(3f, 90f)));
            // Clamped to 1-16 balls. Per its help text, 1 fires a single shot.
            GrapePellets = config.Bind("Gunnery", "Grapeshot balls", 9,
                new ConfigDescription("How many balls a swivel gun throws. Set to 1 to fire a single " +
                    "shot - useful for telling a projectile problem from an effects one.",
                    new AcceptableValueRange<int>(1, 16)));
            // Clamped to 16-200. At about eight effects per gun, 70 covers eight guns firing at
            // once (64). Beyond the ceiling, effects are skipped, not queued.
            EffectBudget = config.Bind("Effects", "Most effects at once", 70,
                new ConfigDescription("A hard ceiling on live gun effects. One gun uses about eight, so " +
                    "a single shot is never limited - this only bites when a whole battery fires at once, " +
                    "or a second broadside lands on top of the first. Beyond the ceiling, effects are " +
                    "skipped rather than queued: a missing wisp of smoke is invisible next to a stutter. " +
                    "Lower it if the game struggles.",
                    new AcceptableValueRange<int>(16, 200)));
            // Clamped to 0.2-1.5 as a particle-count scale.
            EffectQuality = config.Bind("Effects", "Particle density", 1f,
                new ConfigDescription("Scales how many particles each effect uses. Halve it for a weaker " +
                    "machine; the shapes and timing stay the same, there is simply less of everything.",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));
            // Clamped to 0-800 m. Per its help text, anything below 20 fires the guns parallel.
            ConvergeRange = config.Bind("Gunnery", "Broadside converges at (m)", 200f,
                new ConfigDescription("Guns are toed inward so the whole broadside meets at one point, " +
                    "like the guns in a fighter's wings. Parallel guns spread their shot down a whole " +
                    "stretch of sea and rarely concentrate. Set below 20 to fire parallel instead.",
                    new AcceptableValueRange<float>(0f, 800f)));
            // Listed in VisibleKeys. Off, no ball skips.
            Ricochet = config.Bind("Gunnery", "Shot skips off the sea", true,
                "Grazing fire: a ball arriving flat enough skips off the water and flies on, as gunners " +
                "intended when they fired low.");
            // Clamped to 3-20 degrees above the water's own slope.
            RicochetMaxAngle = config.Bind("Gunnery", "Steepest skip angle", 9f,
                new ConfigDescription("Degrees above the water's own slope. The physics would allow 15, " +
                    "but at our muzzle velocity nearly every shot inside 500m arrives under that - so 15 " +
                    "makes skipping the norm rather than the reward for firing flat. A swell raises the " +
                    "angle and can trip a marginal shot.",
                    new AcceptableValueRange<float>(3f, 20f)));
            // Clamped to 0.4-0.95. At 0.8, a 200 m/s ball goes 200 → 160 → 128 → 102.4 over three
            // skips. Each skip keeps 0.8² = 64% of its energy, the 36% loss the help text cites.
            RicochetSpeedKept = config.Bind("Gunnery", "Speed kept per skip", 0.8f,
                new ConfigDescription("Fraction of forward speed surviving each skip. Round shot loses " +
                    "roughly 30-40% of its energy to the water each time.",
                    new AcceptableValueRange<float>(0.4f, 0.95f)));
            // Clamped to 0-6, where 0 stops every skip.
            RicochetMaxSkips = config.Bind("Gunnery", "Most skips per shot", 3,
                new ConfigDescription("A hard stop, so a ball can never skip away over the horizon.",
                    new AcceptableValueRange<int>(0, 6)));
            // No range. It is the muzzle velocity of the prototype cannonball in m/s.
            CannonBallSpeed = config.Bind("Cannon", "Ball speed (m/s)", 200f,
                "Muzzle velocity of the prototype cannonball. Naval guns fire flat; the ball drops "
                + "with gravity over distance. 200 is the value played and tested for release.");
            // Clamped to 0-20 degrees of quoin on the fixed broadside guns.
            BroadsideElevation = config.Bind("Cannon", "Broadside elevation (degrees)", 2.2f,
                new ConfigDescription("How far above level the ship's fixed broadside guns are laid. "
                    + "A few degrees of quoin carries the ball out to a useful range instead of "
                    + "splashing close alongside.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Alt+U, the left-side load key. U and J are the larboard column, and all four battery
            // keys are in DropCtrl's list.
            KeyLoadLeft = config.Bind("Cannon", "Load larboard battery",
                new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt),
                "Load and run out every hauled-in gun on the LEFT side.");
            // Alt+J, the left-side fire key.
            KeyFireLeft = config.Bind("Cannon", "Fire larboard battery",
                new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt),
                "Fire every loaded, run-out gun on the LEFT side.");
            // Alt+O, the right-side load key. O and L are the starboard column.
            KeyLoadRight = config.Bind("Cannon", "Load starboard battery",
                new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt),
                "Load and run out every hauled-in gun on the RIGHT side. (O/L column = starboard; U/J column = larboard.)");
            // Alt+L, the right-side fire key.
            KeyFireRight = config.Bind("Cannon", "Fire starboard battery",
                new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt),
                "Fire every loaded, run-out gun on the RIGHT side.");
            // Per its help text, it is auto-filled by the reference-scan key as a comma list, and
            // blank shows every part.
            ReferenceParts = config.Bind("Advanced", "Sanbuq reference parts", "",
                "Auto-filled by the reference-scan key. A comma-separated list of the parts a " +
                "properly-fitted Sanbuq actually shows. The pirate clone displays ONLY these, so " +
                "forced-visible placeholders (winch/spar mount cubes and spheres) and every invisible " +
                "helper stay hidden. Set up a Sanbuq in the shipyard exactly as you want the pirate " +
                "to look, board it, and scan - that becomes the template. Blank = show all.");
            // Runs after every Bind, because it reads and writes entries that must already exist.
            // Its null checks would only matter for an entry that was never bound.
            MoveOldDefaultsOn();

            // Runs last so that the loop sees every key bound above. A key bound on this
            // ConfigFile after Init returns is never tagged, so it stays in the normal list.
            HideTheTuningFromF1(config);
        }

        // Moves only shortcuts that still hold exactly the beta 1 Ctrl+Alt default; a player's own choice is kept.
        private static void MoveOldDefaultsOn() {
            // One try covers all the moves. An exception logs a warning and skips the remaining
            // moves, while entries already changed keep their new values.
            try {
                // Sums DropCtrl's 0 or 1 per shortcut, plus one for the cabin volume, so the log
                // can report a count.
                int moved = 0;
                // Each KeyCode given here must equal the main key the entry was bound with above.
                // A different key makes DropCtrl return 0 and leaves that entry as it is.
                moved += DropCtrl(KeyServeGuns, KeyCode.K);
                moved += DropCtrl(KeyLoadLeft, KeyCode.U);
                moved += DropCtrl(KeyFireLeft, KeyCode.J);
                moved += DropCtrl(KeyLoadRight, KeyCode.O);
                moved += DropCtrl(KeyFireRight, KeyCode.L);
                moved += DropCtrl(KeyForceSpawn, KeyCode.P);
                moved += DropCtrl(KeyNerveScan, KeyCode.Y);
                moved += DropCtrl(KeyBoatCatalog, KeyCode.B);
                // Compared within 0.0001, not with ==, because the value is a float read back from
                // text. A stored 0.8 becomes 0.6 and counts as one move, while 0.79 or 0.81 is
                // left alone.
                if (ShipVoiceCabinVolume != null && Mathf.Abs(ShipVoiceCabinVolume.Value - 0.8f) < 0.0001f) {
                    // Set through Value, so BepInEx still applies the entry's 0-1 range to the new
                    // value.
                    ShipVoiceCabinVolume.Value = 0.6f;
                    moved++;
                }
                // Logs only when something changed, so a file already on the new defaults writes
                // no line.
                if (moved > 0) DWLog.Info("Config: " + moved +
                    " value(s) still at a beta 1 default were moved to the hotfix 1 default (player keys without Ctrl, cabin sound 0.6). Values you set yourself were left alone.");
            } catch (Exception ex) {
                // Only the exception message is logged. Init carries on to HideTheTuningFromF1
                // regardless.
                DWLog.Warn("Config: moving old defaults on failed - " + ex.Message);
            }
        }

        /// <summary>
        /// Returns 1 after rewriting the entry to key plus LeftAlt, and 0 otherwise. Ctrl+Alt+K on
        /// KeyServeGuns becomes Alt+K. Alt+K, Shift+Ctrl+Alt+K, RightControl+LeftAlt+K and
        /// Ctrl+Alt+M are all left as they are.
        /// </summary>
        private static int DropCtrl(ConfigEntry<KeyboardShortcut> entry, KeyCode key) {
            // An unbound entry counts as nothing moved rather than throwing.
            if (entry == null) return 0;
            // KeyboardShortcut is a struct, so this is a local copy. The checks below read it
            // without touching the entry.
            KeyboardShortcut held = entry.Value;
            // A different main key means the shortcut was rebound, so it is kept.
            if (held.MainKey != key) return 0;
            bool hasCtrl = false, hasAlt = false;
            int mods = 0;
            // Counts every modifier and records whether LeftControl and LeftAlt are among them.
            // Right-hand Ctrl and Alt are counted but set neither flag.
            foreach (var m in held.Modifiers) {
                mods++;
                if (m == KeyCode.LeftControl) hasCtrl = true;
                else if (m == KeyCode.LeftAlt) hasAlt = true;
            }
            // Exactly two modifiers, with both flags set, means the pair is exactly LeftControl
            // and LeftAlt. Any other set stays untouched.
            if (mods != 2 || !hasCtrl || !hasAlt) return 0;
            // Written through Value as an ordinary setting change, the same as if the player had
            // rebound it.
            entry.Value = new KeyboardShortcut(key, KeyCode.LeftAlt);
            return 1;
        }

        // Every key outside VisibleSections and VisibleKeys is tagged IsAdvanced, so Configuration
        // Manager shows it only under its 'Advanced settings' box. The description is replaced
        // through ConfigEntryBase's backing field; if that field cannot be reached every key stays visible.
        private static void HideTheTuningFromF1(ConfigFile config) {
            // Counters for the summary line: keys left visible and keys tagged advanced.
            int hidden = 0;
            int shown = 0;
            // Any exception in the loop is caught and logged, so a failure here cannot stop Init.
            try {
                // Turned into HashSets, so each lookup in the loop is a hash check rather than an
                // array scan.
                var visibleKeys = new HashSet<string>(VisibleKeys);
                var visibleSections = new HashSet<string>(VisibleSections);
                // Description has no public setter, so the private field behind it is fetched by
                // name. If that field is not found, GetField returns null and the method stops
                // below before touching any entry.
                FieldInfo descriptionField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (descriptionField == null) {
                    DWLog.Warn("F1: could not reach ConfigEntryBase.Description - every key stays visible.");
                    return;
                }
                // Walks a List copy of config.Keys, so the set visited is fixed when the loop
                // starts while descriptions are being swapped.
                foreach (ConfigDefinition definition in new List<ConfigDefinition>(config.Keys)) {
                    // A key is shown when its whole section is listed, or when the exact string
                    // 'Section|Key' is. 'Pirate|Gun range in metres' is shown, while
                    // 'Pirate|Pirate speed (m/s)' is not. Matching uses the default string
                    // comparer, so it is exact and case-sensitive.
                    if (visibleSections.Contains(definition.Section) ||
                        visibleKeys.Contains(definition.Section + "|" + definition.Key)) {
                        shown++;
                        continue;
                    }
                    // Looked up by the same definition that came from Keys. The null check only
                    // skips an entry that has no value behind it.
                    ConfigEntryBase entry = config[definition];
                    if (entry == null) continue;
                    // The old description supplies the text, range and tags, so the replacement
                    // changes nothing but the tag list.
                    ConfigDescription old = entry.Description;
                    var tags = new List<object>();
                    // Existing tags are kept and IsAdvanced is added after them.
                    if (old != null && old.Tags != null) tags.AddRange(old.Tags);
                    // Configuration Manager reads a ConfigurationManagerAttributes tag, and
                    // IsAdvanced puts the key behind its 'Advanced settings' box.
                    tags.Add(new ConfigurationManagerAttributes { IsAdvanced = true });
                    // Text and AcceptableValues are carried over, so the clamping range bound in
                    // Init still applies after the swap. With no old description, the text is
                    // blank and there is no range.
                    var replacement = new ConfigDescription(old != null ? old.Description : "",
                        old != null ? old.AcceptableValues : null, tags.ToArray());
                    // Replaces the description on the live entry without binding it again, so the
                    // entry's value and its place in the file are unchanged.
                    descriptionField.SetValue(entry, replacement);
                    hidden++;
                }
                // Reports both counts once, after the whole loop.
                DWLog.Info("F1: " + shown + " key(s) shown to the player; " + hidden +
                    " tuning and diagnostic key(s) behind Configuration Manager's 'Advanced settings' box.");
            } catch (Exception ex) {
                // Entries tagged before the exception keep their new description, and the rest
                // keep their old one.
                DWLog.Warn("F1: hiding the tuning failed - " + ex.Message + " (every key stays visible).");
            }
        }

        /// <summary>
        /// Sections shown in full: every key bound under these names stays out of Advanced. Their
        /// order does not matter once they are in a HashSet.
        /// </summary>
        private static readonly string[] VisibleSections = new[] { "General", "Daylight", "Plunder", "Effects", "Old Chronian ships" };

        /// <summary>
        /// Single keys shown from sections that are otherwise hidden, each written as 'Section|Key'
        /// with exactly the strings given to Bind. A string that matches no bound key is not
        /// reported; that key just ends up behind Advanced.
        /// </summary>
        private static readonly string[] VisibleKeys = new[] {
            "Regions|Use the drawn pirate grounds and patrol areas",
            "Weather|Maximum wind for an encounter (knots)",
            "Pirate|Gun range in metres",
            "Pirate|Seconds between shots per gun",
            "Pirate|Seconds between coordinated broadsides",
            "Pirate|Broadside before boarding, at most (s)",
            "Pirate|Let her shoot first",
            "Pirate|Let her shoot back",
            "Pirate|Chance she fires into your rigging while you run (%)",
            "Pirate|Dark weathered pirate sails",
            "Pirate|Despawn distance (m)",
            "Pirate|Quarter - she offers it",
            "Damage|Her shots damage your ship",
            "Damage|Loose guns sink",
            "Damage|Rigging hit drops a sail (%)",
            "Fog|Fog - she goes blind in dense fog",
            "Fog|Fog - night blinds her too",
            "Gunnery|Swivel gun reload (seconds)",
            "Gunnery|Shot skips off the sea",
            "Gunnery|Shot trail",
            "Gunnery|Recorded cannon report (0 none, 1 her guns, 2 all guns)",
            "Cannon|Fire larboard battery",
            "Cannon|Fire starboard battery",
            "Cannon|Load larboard battery",
            "Cannon|Load starboard battery",
            "Cannon|Serve the guns (crew loads from stores)",
            "Ship sounds|Ship sounds - HMS Rose creaks under way",
            "Ship sounds|Ship sounds - HMS Rose creaks volume (0-1)",
            "Ship sounds|Ship sounds - HMS Rose capstan when hauling the anchor",
            "Ship sounds|Ship sounds - HMS Rose capstan volume (0-1)",
            "Ship sounds|Ship sounds - HMS Rose cabin when below under way",
            "Ship sounds|Ship sounds - HMS Rose cabin volume (0-1)",
            "Ship sounds|Ship sounds - ships (comma list, blank is every ship)",
            "Ship sounds|Ship sounds - hold the loud ones below a ceiling",
            "Debug|Boat catalog shortcut",
            "Debug|Nerve scan the ship you are on",
            "Debug|Force spawn shortcut",
            "Debug|Force spawn works without debug hotkeys",
            "Debug|Enable debug hotkeys",
            "Debug|Verbose logging",
        };

        /// <summary>
        /// Returns the patrol reach in metres for a port region. At the defaults that is Medi 6000,
        /// Emerald 3500 and Alankh 2500. It reads Value on entries that Init must already have
        /// bound.
        /// </summary>
        public static float PatrolReachFor(PortRegion region)
        {
            // Each call reads the current Value, so a change made in the file or the F1 menu takes
            // effect on the next call.
            switch (region)
            {
                case PortRegion.Medi: return PatrolReachMedi.Value;
                case PortRegion.Emerald: return PatrolReachEmerald.Value;
                case PortRegion.Alankh: return PatrolReachAlankh.Value;
                // Any other PortRegion value falls back to PatrolReachDefault, which is 3000 m at
                // its default.
                default: return PatrolReachDefault.Value;
            }
        }
    }
}
