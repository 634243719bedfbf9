/*
 * Grows the shield mesh over 0.3 s from almost nothing to a size set by the attached body, and
 * centers it on the body's core once the body is known.
 */
using RoR2;
using UnityEngine;

namespace EnforcerAlts.Components
{
    public class BulwarkShieldVisual : MonoBehaviour, INetworkedBodyAttachmentListener
    {
        private const float ScaleInDuration = 0.3f;

        private Transform meshHolder;
        private float targetScale = 0.5f;
        private float age;

        private void Awake()
        {
            meshHolder = transform.Find("MeshHolder");
        }

        public void OnAttachedBodyDiscovered(NetworkedBodyAttachment attachment, CharacterBody body)
        {
            if (!body) return;
            transform.localPosition = body.corePosition - body.transform.position;
            // Example: radius 3 gives max(0.5, 1.5) × 0.5 = 0.75; any radius up to 1 gives the
            // floor of 0.25.
            targetScale = Mathf.Max(0.5f, body.radius * 0.5f) * 0.5f;
        }

        private void Update()
        {
            if (!meshHolder) return;
            age += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / ScaleInDuration));
            // After 0.3 s t stays at 1, so the scale holds at targetScale; before a body is
            // discovered, that is the default 0.5.
            float scale = Mathf.Lerp(0.01f, targetScale, t);
            meshHolder.localScale = Vector3.one * scale;
        }
    }
}
