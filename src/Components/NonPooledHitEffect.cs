using EnforcerAlts.Core;
using UnityEngine;

namespace EnforcerAlts.Components
{
    /// <summary>A spawned copy of a hit effect removes itself after a short lifetime; the parked template stays.</summary>
    public class NonPooledHitEffect : MonoBehaviour
    {
        public float lifetime = 1f;
        private float age;

        private bool IsTemplate =>
            gameObject == EnforcerAssets.ShotgunHitEffectPrefab || gameObject == EnforcerAssets.LaserHitEffectPrefab;

        private void Update()
        {
            if (IsTemplate) return;
            age += Time.deltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }
}
