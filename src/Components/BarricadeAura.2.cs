/*
 * Applies a barricade's effects on the server every half second. Living members of its team within
 * 9 units heal 1.5% of their max health, and projectiles of other teams inside a box at the
 * barricade are destroyed. The spawner has to set team.
 */
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // Barricade: slow heal pulse for nearby allies + enemy projectile clear.
    // Server-only.
    public class BarricadeAura : MonoBehaviour
    {
        [NonSerialized]
        public TeamIndex team;
        float tick;

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // tick starts at zero, so the first fixed step pulses at once.
            tick -= Time.fixedDeltaTime;
            if (tick > 0f) return;
            tick = 0.5f;

            foreach (TeamComponent tc in TeamComponent.GetTeamMembers(team))
            {
                if (!tc || !tc.body || !tc.body.healthComponent || !tc.body.healthComponent.alive) continue;
                if ((tc.transform.position - transform.position).sqrMagnitude > 9f * 9f) continue;
                tc.body.healthComponent.HealFraction(0.015f, default(ProcChainMask));
            }

            // These are half extents, so the box is 4.2 by 2.8 by 1.8 units, raised 1.3 units and
            // turned with the barricade.
            Vector3 half = new Vector3(2.1f, 1.4f, 0.9f);
            foreach (Collider c in Physics.OverlapBox(transform.position + Vector3.up * 1.3f, half,
                transform.rotation, LayerIndex.projectile.mask, QueryTriggerInteraction.Collide))
            {
                ProjectileController pc = c.GetComponentInParent<ProjectileController>();
                if (pc && pc.teamFilter && pc.teamFilter.teamIndex != team)
                    NetworkServer.Destroy(pc.gameObject);
            }
        }
    }
}
