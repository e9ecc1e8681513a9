namespace DangerousWaters
{
    /// <summary>
    /// Guard for serving the guns. A gun is served by hand through her own item's click
    /// (DWGunItem.OnItemClick) and from the stores through DWServeGun, so nothing of the game's
    /// has to be patched for it; Apply only says so.
    /// </summary>
    internal static class DWServeGuard
    {
        internal static void Apply()
        {
            DWLog.Info("Serve guard: guns are served through their own items' click and the ship's stores - no game method patched.");
        }
    }
}
