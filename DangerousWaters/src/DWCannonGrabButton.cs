namespace DangerousWaters
{
    /// <summary>
    /// The swivel's handle, as the game's pointer sees it: a click picks a free gun up or sets a
    /// carried one down. Does nothing when no gun is set, or for a gun that cannot be carried.
    /// </summary>
    internal class DWCannonGrabButton : GoPointerButton
    {
        internal DWCannon cannon;

        public override void OnActivate(GoPointer activatingPointer)
        {
            // An adopted gun stays on her item, so only a built gun is carried.
            if (cannon == null || !cannon.CanCarry) return;
            DWLog.Info("CARRY toggle ('" + cannon.name + "', click on her handle).");
            cannon.ToggleCarry();
        }
    }
}
