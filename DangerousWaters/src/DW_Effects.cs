// DW_Effects.cs
// The replacement gun's muzzle flash and the lifetime of its effects.
using UnityEngine;

namespace DangerousWaters
{
    // Releases the blast slot for its tier when the effect is destroyed.
    internal class DWEffectLife : MonoBehaviour
    {
        internal GunBlast.Tier tier = GunBlast.Tier.Extra;
        private void OnDestroy() { GunBlast.Release(tier); }
    }

    // Gunpowder fades; it does not hold still and then pop out.
    internal class DWFlashFade : MonoBehaviour
    {
        public float life = 0.12f;
        private float _age, _start = -1f;
        private void Update()
        {
            Light l = GetComponent<Light>();
            if (l == null) { Destroy(gameObject); return; }
            // The first frame's intensity becomes the peak; the negative start marks it as not yet
            // read.
            if (_start < 0f) _start = l.intensity;
            _age += Time.deltaTime;
            float t = 1f - Mathf.Clamp01(_age / life);
            // The fade is squared, so halfway through life the light is at a quarter of its peak.
            l.intensity = _start * t * t;
            if (_age >= life) Destroy(gameObject);
        }
    }
}
