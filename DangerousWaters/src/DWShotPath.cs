namespace DangerousWaters
{
    /// <summary>
    /// The layers a ball in flight can strike. Her balls (DW_NpcShot…) fly on NpcShotMask, which
    /// takes layer 12, where the hull clone of the boat he is on stands (DWHullClone), so her shot
    /// can strike his ship. His own shot flies on ShotMask, which leaves layer 12 out: that clone
    /// stands inside his own hull and is neither his ship nor hers to a ball of his. Both leave
    /// out layer 2 (Ignore Raycast), as every other ray of the mod does.
    /// </summary>
    internal static class DWShotPath
    {
        internal static readonly int NpcShotMask = ~UnityEngine.Physics.IgnoreRaycastLayer;
        internal static readonly int ShotMask = ~(UnityEngine.Physics.IgnoreRaycastLayer | (1 << 12));

        /// <summary>
        /// Called every frame by EncounterManager. The masks are fixed layer sets, so the shot
        /// path keeps nothing that needs upkeep.
        /// </summary>
        internal static void Tick() { }

        /// <summary>
        /// Called every frame after Tick. Nothing is held, so nothing is dropped.
        /// </summary>
        internal static void Forget() { }
    }
}
