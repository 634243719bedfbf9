/*
 * Stores the result of a Bulwark Rage activation on the body: how many enemies were taunted, which
 * bodies, and when it ends. Apply replaces any earlier controller on the same body; once the end
 * time passes, the server recalculates the body's stats and removes the component.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EnforcerAlts.Components
{
    public class BulwarkRageController : MonoBehaviour
    {
        public readonly HashSet<CharacterBody> tauntedBodies = new HashSet<CharacterBody>();
        public int tauntedEnemies;
        public float endTime;

        private CharacterBody body;

        public static BulwarkRageController Apply(CharacterBody body, int enemies, float duration, IEnumerable<CharacterBody> tauntedBodies)
        {
            if (!body) return null;
            var existing = body.GetComponent<BulwarkRageController>();
            if (existing) Destroy(existing);
            var controller = body.gameObject.AddComponent<BulwarkRageController>();
            // Negative enemy counts become 0, and durations below 0.1 s become 0.1 s.
            controller.tauntedEnemies = Mathf.Max(0, enemies);
            controller.endTime = Time.time + Mathf.Max(0.1f, duration);
            controller.body = body;
            if (tauntedBodies != null)
            {
                // Null or destroyed entries are skipped and the set drops duplicates, so its size
                // can differ from tauntedEnemies.
                foreach (var tauntedBody in tauntedBodies)
                {
                    if (tauntedBody) controller.tauntedBodies.Add(tauntedBody);
                }
            }
            return controller;
        }

        private void Update()
        {
            if (UnityEngine.Networking.NetworkServer.active && Time.time >= endTime)
            {
                if (body)
                {
                    body.RecalculateStats();
                }
                Destroy(this);
            }
        }
    }
}
