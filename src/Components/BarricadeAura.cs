/*
 * Server-only behaviour for a parked Pepsi Machine. Every 0.5 s it heals living allies within 9 m
 * and destroys enemy-team projectiles inside a box around the machine. When fortified it also adds
 * barrier on each pass. Every physics step it also tries to auto-fire cans at the nearest enemy,
 * using the owner and damage set on the component.
 */
using PepsimanMod.Modules;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // Parked Pepsi Machine dispenser ("BARRICADE!!"). A stationary aura that
    // ticks on the server.
    public class BarricadeAura : MonoBehaviour
    {
        [System.NonSerialized] public TeamIndex team;
        [System.NonSerialized] public GameObject owner; // the Pepsiman player
        [System.NonSerialized] public float damage;     // carried over from the throw
        public bool fortified; // scepter variant

        /// <summary>
        /// Both timers start at zero, so the first server step runs the aura pass at once. A
        /// fortified machine can also shoot on that first step if a target exists.
        /// </summary>
        float tick, fireTimer;

        void FixedUpdate()
        {
            if (!NetworkServer.active)
                return;

            // Auto-fire first so the 0.5s friend-heal tick can't starve it.
            if (fortified)
                Fire(Time.fixedDeltaTime);

            tick -= Time.fixedDeltaTime;
            if (tick > 0f)
                return;
            // Passes run twice a second and each heals frac * 0.5, so frac is a per-second rate.
            // For example, the unfortified 0.03 gives 1.5% of full health per pass, or 3% per
            // second.
            tick = 0.5f;

            // Healing aura for nearby allies.
            float frac = fortified ? ScepterValues.dispenserHealPerSecond : 0.03f;
            foreach (var member in TeamComponent.GetTeamMembers(team))
            {
                if (!member || !member.body || !member.body.healthComponent || !member.body.healthComponent.alive)
                    continue;
                // Squared distance is compared with 81, which means a 9 m radius without a square
                // root.
                if ((member.transform.position - transform.position).sqrMagnitude <= 9f * 9f)
                {
                    member.body.healthComponent.HealFraction(frac * 0.5f, default(ProcChainMask));
                    if (fortified)
                        member.body.healthComponent.AddBarrier(
                            member.body.healthComponent.fullHealth
                            * ScepterValues.dispenserBarrierPerSecond * 0.5f);
                }
            }

            // Pepsi wall: delete enemy projectiles passing through it.
            var half = new Vector3(2.1f, 1.4f, 0.9f)
                       * (fortified ? ScepterValues.dispenserBlockScale : 1f);
            // The box is centred 1.3 up, turns with the machine and includes trigger colliders.
            // When fortified it is enlarged by the scepter scale.
            foreach (var col in Physics.OverlapBox(
                         transform.position + Vector3.up * 1.3f, half,
                         transform.rotation, LayerIndex.projectile.mask,
                         QueryTriggerInteraction.Collide))
            {
                var projectile = col.GetComponentInParent<ProjectileController>();
                // Projectiles with no team filter, or on the machine's own team, pass through
                // untouched.
                if (projectile && projectile.teamFilter && projectile.teamFilter.teamIndex != team)
                    NetworkServer.Destroy(projectile.gameObject);
            }
        }

        void Fire(float dt)
        {
            fireTimer -= dt;
            // Firing needs a live owner and a loaded can projectile.
            if (fireTimer > 0f || !owner || !AltProjectiles.canToss)
                return;
            // The interval restarts before the target search, so with no enemy in range the next
            // search waits one full interval.
            fireTimer = ScepterValues.dispenserFireInterval;

            var origin = transform.position + Vector3.up * 2.6f;
            var target = FlyerAssist.NearestEnemy(team, origin, ScepterValues.dispenserRange);
            if (!target)
                return;
            var dir = (target.corePosition - origin).normalized;
            AltProjectiles.Fire(AltProjectiles.canToss, new Ray(origin, dir), owner, damage,
                false, 200f);
        }
    }
}
