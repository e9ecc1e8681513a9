using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Carries one name, meshName, on a raised stall shelter: the market_stall mesh it was copied
    /// from, so a replacement or a booth restored from its file copies the same stall.
    /// </summary>
    internal class DWShelterTag : MonoBehaviour
    {
        internal string meshName;
    }
}
