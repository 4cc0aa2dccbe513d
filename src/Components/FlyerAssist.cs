/*
 * Finds and handles enemies of a character that are off the ground. Each query walks team indices
 * 0 to 5, keeps only the teams that TeamMask.GetEnemyTeams marks hostile, and compares squared
 * distances, so no square root is taken until a winner is known. IsAirborne is the shared filter
 * for every query except NearestEnemy, which takes any living enemy. Results feed melee sweeps: a
 * chosen target, a stretched radius, or a count of bodies handed to CarryTarget.Apply.
 */
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    public static class FlyerAssist
    {
        /// <summary>
        /// Dead or missing bodies count as grounded. A character motor decides when present;
        /// otherwise a non-kinematic rigidbody counts as airborne, and a body with neither counts
        /// as grounded.
        /// </summary>
        public static bool IsAirborne(CharacterBody body)
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                return false;

            var motor = body.characterMotor;
            if (motor) return !motor.isGrounded;

            return body.rigidbody && !body.rigidbody.isKinematic;
        }

        /// <summary>
        /// Returns the closest airborne enemy at least minRise above origin and roughly ahead along
        /// forward, or null. A range of zero or less returns null at once.
        /// </summary>
        public static CharacterBody FindAbove(CharacterBody me, Vector3 origin, Vector3 forward, float range, float minRise)
        {
            if (!me || !me.teamComponent || range <= 0f) return null;

            var enemies = TeamMask.GetEnemyTeams(me.teamComponent.teamIndex);
            CharacterBody best = null;
            // Starting from range squared means only a target strictly inside range can win.
            float bestDist = range * range;

            for (int t = 0; t < 6; t++)
            {
                if (!enemies.HasTeam((TeamIndex)t)) continue;

                var members = TeamComponent.GetTeamMembers((TeamIndex)t);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i];
                    var body = member ? member.body : null;
                    if (!body || !IsAirborne(body)) continue;

                    Vector3 delta = body.corePosition - origin;
                    if (delta.y < minRise) continue;

                    Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                    // A target almost straight overhead, within 0.1 units horizontally, skips the
                    // facing test. Otherwise its flat direction must have a dot product of at
                    // least 0.2 with forward, about 78 degrees to either side if forward has unit
                    // length.
                    if (flat.sqrMagnitude > 0.01f && Vector3.Dot(flat.normalized, forward) < 0.2f) continue;

                    float d = delta.sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = body;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Only the single nearest airborne enemy within radius plus maxShift matters. With radius
        /// 3 and maxShift 2, a flyer at 4 gives min(5, 4.4) = 4.4, a flyer at 2.5 leaves 3, and
        /// none within 5 leaves 3.
        /// </summary>
        public static float GrownRadius(CharacterBody me, Vector3 center, float radius, float maxShift)
        {
            if (maxShift <= 0f || !me || !me.teamComponent) return radius;

            var enemies = TeamMask.GetEnemyTeams(me.teamComponent.teamIndex);
            float max = radius + maxShift;
            float best = max * max;
            bool found = false;

            for (int t = 0; t < 6; t++)
            {
                if (!enemies.HasTeam((TeamIndex)t)) continue;

                var members = TeamComponent.GetTeamMembers((TeamIndex)t);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i];
                    var body = member ? member.body : null;
                    if (!body || !IsAirborne(body)) continue;

                    float d = (body.corePosition - center).sqrMagnitude;
                    if (d < best) { best = d; found = true; }
                }
            }

            if (!found) return radius;

            float distance = Mathf.Sqrt(best);
            // The 0.4 margin puts the flyer's core inside the sweep rather than on its edge, while
            // max still caps the growth.
            return distance <= radius ? radius : Mathf.Min(max, distance + 0.4f);
        }

        /// <summary>
        /// Needs only a team index, not a body, and does not care whether the target is airborne.
        /// </summary>
        public static CharacterBody NearestEnemy(TeamIndex team, Vector3 origin, float range)
        {
            var enemies = TeamMask.GetEnemyTeams(team);
            CharacterBody best = null;
            float bestDist = range * range;

            for (int t = 0; t < 6; t++)
            {
                if (!enemies.HasTeam((TeamIndex)t)) continue;

                var members = TeamComponent.GetTeamMembers((TeamIndex)t);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i];
                    var body = member ? member.body : null;
                    if (!body || !body.healthComponent || !body.healthComponent.alive) continue;

                    float d = (body.corePosition - origin).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = body; }
                }
            }

            return best;
        }

        /// <summary>
        /// Counts only the flyers inside the sphere for which CarryTarget.Apply returns true,
        /// passing it a fixed 0.45 and the given speed.
        /// </summary>
        public static int PullDown(CharacterBody me, Vector3 center, float radius, float speed)
        {
            if (!me || !me.teamComponent) return 0;

            var enemies = TeamMask.GetEnemyTeams(me.teamComponent.teamIndex);
            float radiusSqr = radius * radius;
            int count = 0;

            for (int t = 0; t < 6; t++)
            {
                if (!enemies.HasTeam((TeamIndex)t)) continue;

                var members = TeamComponent.GetTeamMembers((TeamIndex)t);
                for (int i = 0; i < members.Count; i++)
                {
                    var member = members[i];
                    var body = member ? member.body : null;
                    if (!body || !IsAirborne(body)) continue;
                    if ((body.corePosition - center).sqrMagnitude > radiusSqr) continue;

                    if (CarryTarget.Apply(body, me, 0.45f, false, 0f, speed)) count++;
                }
            }

            return count;
        }
    }
}
