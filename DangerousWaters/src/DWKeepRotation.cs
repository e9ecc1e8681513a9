/*
 * Attaches one stored Quaternion, source, to a game object as a component.
 */
using UnityEngine;

namespace DangerousWaters
{
    internal class DWKeepRotation : MonoBehaviour
    {
        internal Quaternion source;
    }
}
