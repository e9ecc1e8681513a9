namespace DangerousWaters
{
    /// <summary>
    /// The swivel's trigger, as the game's pointer sees it: a click fires her, or starts her
    /// drill from the ship's stores when she is empty. Does nothing when no gun is set.
    /// </summary>
    internal class DWCannonFireButton : GoPointerButton
    {
        internal DWCannon cannon;

        public override void OnActivate(GoPointer activatingPointer)
        {
            // While she is on the aim the gun pointer owns the click, so it fires her only once.
            if (cannon == null || cannon.IsAiming) return;
            cannon.Fire();
        }
    }
}
