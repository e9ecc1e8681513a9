// Stand-in for another plug-in (AutoSails) that the main plug-in looks up by reflection: a
// controller on every sail that hoists it or strikes it.
using BepInEx;
using UnityEngine;

namespace AutoSails
{
    [BepInPlugin("stand-in.autosails", "AutoSails", "1.0.0")]
    public class AutoSailsPlugin : BaseUnityPlugin
    {
        // Every sail of the boat the player is on gets its controller.
        private void Update()
        {
            if (GameState.currentBoat == null) return;
            foreach (Sail sail in GameState.currentBoat.GetComponentsInChildren<Sail>())
                if (sail.GetComponent<AutoSailsControlSail>() == null) sail.gameObject.AddComponent<AutoSailsControlSail>();
        }
    }

    public class AutoSailsControlSail : MonoBehaviour
    {
        /// <summary>Hoists the sail full, or strikes it.</summary>
        public void PerformHoist(bool up) => GetComponent<Sail>().currentUnroll = up ? 1f : 0f;
    }
}
