/*
 * Declares enumerations naming gun types, item kinds, pirate encounter states and plunder styles;
 * each member takes its default integer value, counting up from zero.
 */
namespace DangerousWaters
{
    enum GunType { Falcon, Chaser, Royal, Smasher }
    enum ItemKind
    {
        Shot4, Shot12, Shot18, Canister, KegSmall, KegLarge,
        GunFalcon, GunChaser, GunGreat, GunSmasher, SwivelGun,
        SwivelGunRail, CrateShot4, CrateShot12, CrateShot18, CrateCanister
    }
    public enum PirateState { Approach, Pursue, Alongside, Flee, Surrender, Done }

    public enum PlunderStyle { CargoThenGold, CargoOnly, GoldOnly, Both }
}
