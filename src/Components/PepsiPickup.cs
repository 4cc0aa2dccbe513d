using PepsimanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PepsimanMod.Components
{
    // A can Pepsiman drops. Only the thrower can collect it, for 6% of his full health.
    // When it goes, a Pepsiman this client controls within 3 m hears it open.
    public class PepsiPickup : MonoBehaviour
    {
        /// <summary>
        /// Set by whatever spawns the can. While it is null, nobody can collect it.
        /// </summary>
        public CharacterBody owner;
        public bool barrier;

        /// <summary>
        /// Cleared on collection, before the destroy.
        /// </summary>
        private bool alive = true;

        private void OnDestroy()
        {
            // Edit-mode teardown is destruction too; nothing to play then.
            if (!Application.isPlaying)
            {
                return;
            }
            // Any destruction during play runs this, collected or not. On a client it runs when
            // the server's destroy arrives, so each client checks its own Pepsiman.
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                CharacterBody body = m.GetBody();
                if (!body || !body.hasEffectiveAuthority || !Sfx.IsPepsiman(body))
                {
                    continue;
                }
                // 9 is 3 m squared, which avoids the square root. The break keeps it to one sound
                // even with several Pepsimen in range.
                if ((body.corePosition - transform.position).sqrMagnitude < 9f)
                {
                    Sfx.Play("can_open", transform.position, 1f, 0.06f, 0f);
                    break;
                }
            }
        }

        private void OnTriggerStay(Collider other)
        {
            // Healing and NetworkServer.Destroy both belong to the server, so clients ignore
            // contact.
            if (!NetworkServer.active || !alive || !owner)
            {
                return;
            }

            // Only a collider on the same object as the CharacterBody matches. Any other collider
            // gives null or another body and is ignored.
            CharacterBody body = other.GetComponent<CharacterBody>();
            if (body != owner)
            {
                return;
            }
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            alive = false; // OnTriggerStay ticks more than once before Destroy lands
            body.healthComponent.HealFraction(0.06f, default(ProcChainMask));
            AltEvents.RaiseCanCollected(body);
            // The amount is reported from the same 6% fraction, not read back from the health
            // component.
            AltEvents.RaiseCanHealed(body, body.healthComponent.fullHealth * 0.06f);
            // Removes the can on every client as well as on the server.
            NetworkServer.Destroy(gameObject);
        }
    }

    // Float in place and spin, the way an item pickup does.
    public class PepsiSpin : MonoBehaviour
    {
        public float degreesPerSecond = 90f;
        public float bobHeight = 0.15f;
        private Vector3 basePos;

        private void Start()
        {
            // Captured once. The bob overwrites the position every Update, so later moves of this
            // object do not stick.
            basePos = transform.position;
        }

        private void Update()
        {
            transform.Rotate(0f, degreesPerSecond * Time.deltaTime, 0f);
            // Driven by the shared Time.time, so all cans bob in step: ±0.15 m with a period of π
            // ≈ 3.1 s.
            transform.position = basePos + Vector3.up * (Mathf.Sin(Time.time * 2f) * bobHeight);
        }
    }

    // Places Pepsiman's arrival machine visual under the pod's seat, set onto the ground
    // below it, and swings its door open once the pod's own door has been released.
    public class PepsiPodVisual : MonoBehaviour
    {
        // How far below the ground hit the machine's base is set.
        private const float Sink = 0.040f;

        /// <summary>
        /// One buffer shared by every instance; at most 16 hits per cast are read.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        // The pod hierarchy is logged once per session.
        private static bool dumped;

        private Transform door;
        private GameObject vanillaDoor;
        private float open;
        private bool released;
        private Transform visual;
        private VehicleSeat seat;
        private float drop = 1.1f;
        private float startTime;
        private bool reported;

        public void Setup(Transform visualRoot, float drop = 1.1f)
        {
            this.drop = drop;
            visual = visualRoot;
            // Null when the visual has no PodDoor; the swing is then skipped.
            door = FindDeep(visualRoot, "PodDoor");
        }

        private void Start()
        {
            startTime = Time.time;
            if (!dumped)
            {
                dumped = true;
                Dump(transform.root, 0);
            }
            ChildLocator locator = GetComponent<ChildLocator>();
            // Without a Door child, released is never set and the machine's door stays shut.
            Transform doorSocket = locator ? locator.FindChild("Door") : null;
            if (doorSocket)
            {
                vanillaDoor = doorSocket.gameObject;
            }
            SurvivorPodController pod = GetComponentInParent<SurvivorPodController>();
            if (pod)
            {
                seat = pod.vehicleSeat;
            }
        }

        private void LateUpdate()
        {
            if (!visual)
            {
                return;
            }
            // Without a seat, this component's own position stands in.
            Vector3 seatPos = seat && seat.seatPosition ? seat.seatPosition.position : transform.position;
            // Without ground below, the machine hangs a fixed drop under the seat.
            Vector3 basePos = seatPos + Vector3.down * drop;
            bool grounded = FindGround(seatPos, out float groundY);
            if (grounded)
            {
                basePos.y = groundY;
            }
            // Placed before measuring, since LowestPoint reads world bounds at the current
            // position.
            visual.position = basePos;
            visual.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

            // Move the machine so its lowest rendered point rests on the ground.
            if (grounded && LowestPoint(out float lowestY))
            {
                // A ground hit at 10.00 gives groundY 9.96. A lowest point at 10.05 then moves the
                // machine down by 0.09.
                basePos.y += groundY - lowestY;
                visual.position = basePos;
            }
            // Applied whether or not ground was found.
            basePos.y -= PepsimanPlugin.PodLowerBy;
            visual.position = basePos;

            if (!reported && Time.time - startTime > 4f)
            {
                reported = true;
                PepsimanPlugin.Log.LogInfo("[Pepsiman] pod placement: seat y " + seatPos.y.ToString("F2")
                    + ", ground " + (grounded ? groundY.ToString("F2") : "not found")
                    + ", machine base y " + basePos.y.ToString("F2")
                    + ", fallback drop " + drop.ToString("F2")
                    + ", lowered by " + PepsimanPlugin.PodLowerBy.ToString("F2"));
            }
        }

        private bool LowestPoint(out float minY)
        {
            minY = float.MaxValue;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }
                minY = Mathf.Min(minY, r.bounds.min.y);
            }
            return minY < float.MaxValue;
        }

        // Nearest world hit straight down from just above the seat, ignoring the pod itself.
        private bool FindGround(Vector3 from, out float groundY)
        {
            groundY = 0f;
            Transform root = transform.root;
            // The cast starts 1.5 above the seat and reaches 12.5 below it. Hits come back
            // unsorted, so the loop keeps the nearest.
            int count = Physics.RaycastNonAlloc(from + Vector3.up * 1.5f, Vector3.down, hits, 14f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                if (hits[i].collider.transform.IsChildOf(root) || hits[i].distance >= best)
                {
                    continue;
                }
                best = hits[i].distance;
                groundY = hits[i].point.y - Sink;
                found = true;
            }
            return found;
        }

        // The pod's own door goes inactive when it is released; the machine's door then
        // swings open over 0.6 s.
        private void Update()
        {
            if (!released && vanillaDoor && !vanillaDoor.activeInHierarchy)
            {
                // Latched, so the machine's door keeps opening even if the pod's door comes back.
                released = true;
            }
            if (released)
            {
                open = Mathf.MoveTowards(open, 1f, Time.deltaTime / 0.6f);
            }
            if (door)
            {
                door.localRotation = Quaternion.Euler(0f, 110f * Mathf.SmoothStep(0f, 1f, open), 0f);
            }
        }

        private static void Dump(Transform t, int depth)
        {
            // Five levels at most, counting the root.
            if (depth > 4)
            {
                return;
            }
            PepsimanPlugin.Log.LogInfo("[Pepsiman] pod tree: " + new string(' ', depth * 2) + t.name + " local=" + t.localPosition.ToString("F2") + " active=" + t.gameObject.activeSelf);
            for (int i = 0; i < t.childCount; i++)
            {
                Dump(t.GetChild(i), depth + 1);
            }
        }

        /// <summary>
        /// Depth-first; the first match wins, the root itself included.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
