/*
 * Defines an empty Unity component with no state or behavior.
 */
using UnityEngine;

namespace DangerousWaters
{
    /// <summary>
    /// Internal, so only this assembly can reference the type.
    /// </summary>
    internal class DWBundleHull : MonoBehaviour
    {
    }
}
