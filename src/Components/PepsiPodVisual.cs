using System;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Visual for the spawn vending-machine pod. Every frame it keeps the model seated on the ground
    // under the seat. Once the vanilla pod door is gone, it switches to the damaged look, swings the
    // door open and plays a poof.
    public class PepsiPodVisual : MonoBehaviour
    {
        //Shared buffer for the ground raycasts.
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        //How far below the seat the model is placed before it is seated on the ground.
        private float drop = 1.1f;

        //How much to lift the model once it is seated on the ground.
        //0 = base exactly on the ground, + = up, - = down.
        private static BepInEx.Configuration.ConfigEntry<float> heightOffset;
        private static float HeightOffset
        {
            get
            {
                // The config entry is bound on first read, so PepsimanPlugin.instance must exist
                // by then. Values outside -3..3 are clamped, so 5 gives 3.
                heightOffset ??= PepsimanPlugin.instance.Config.Bind("Pod", "HeightOffset", 0f,
                    "Metres added to the spawn vending machine's height once it is seated on the ground (+ raises it, - sinks it). 0 = base exactly on the ground.");
                return Mathf.Clamp(heightOffset.Value, -3f, 3f);
            }
        }

        /// <summary>
        /// Subtracted from the found ground height, so the base ends 3 cm below the hit point.
        /// </summary>
        private const float Sink = 0.03f;

        //Where the pod's footprint is probed for ground - centre and four corners.
        private static readonly Vector2[] footprint =
        {
            Vector2.zero,
            new Vector2( 0.8f,  0.6f), new Vector2(-0.8f,  0.6f),
            new Vector2( 0.8f, -0.6f), new Vector2(-0.8f, -0.6f),
        };

        //The parts are looked up by name rather than cached as references on the prefab.
        private Transform door;
        private Renderer doorRenderer;
        private GameObject bodyDamaged, bodyClean;
        private Material matDamaged, matClean;

        //Called once the visual prefab has been built.
        public void Setup(Transform visualRoot, float drop, Material damaged = null, Material clean = null)
        {
            this.drop = drop;
            this.visual = visualRoot;
            door = FindDeep(visualRoot, "PodDoor");
            doorRenderer = door ? door.GetComponent<Renderer>() : null;
            var damagedPart = FindDeep(visualRoot, "PodBody");
            var cleanPart = FindDeep(visualRoot, "PodBodyClean");
            bodyDamaged = damagedPart ? damagedPart.gameObject : null;
            bodyClean = cleanPart ? cleanPart.gameObject : null;
            matDamaged = damaged;
            matClean = clean;
            // Starts on the clean look. The swap happens only if a clean body and a clean material
            // were both found.
            SetDamaged(false);
        }

        private void SetDamaged(bool damaged)
        {
            // Without a clean variant nothing changes, even on release, so the prefab keeps its
            // own look.
            if (!bodyClean || !matClean) { return; }
            bodyClean.SetActive(!damaged);
            if (bodyDamaged) { bodyDamaged.SetActive(damaged); }
            if (doorRenderer) { doorRenderer.sharedMaterial = damaged ? matDamaged : matClean; }
        }

        private bool released;
        private float open;
        private GameObject vanillaDoor;
        private Transform visual;
        private VehicleSeat seat;
        private void Start()
        {
            // Diagnostics wait until half a second after this.
            startTime = Time.time;
            //Without a Setup call the model is looked up in the prefab tree under this object.
            if (!visual)
            {
                visual = FindDeep(transform, "PepsiPodVisual");
                if (visual)
                {
                    // Drop is 1.25 when the model has a renderer and a clean body, otherwise 1.1.
                    drop = visual.GetComponentInChildren<Renderer>(true) && FindDeep(visual, "PodBodyClean") ? 1.25f : 1.1f;
                    door = FindDeep(visual, "PodDoor");
                    doorRenderer = door ? door.GetComponent<Renderer>() : null;
                    var damagedPart = FindDeep(visual, "PodBody");
                    var cleanPart = FindDeep(visual, "PodBodyClean");
                    bodyDamaged = damagedPart ? damagedPart.gameObject : null;
                    bodyClean = cleanPart ? cleanPart.gameObject : null;
                    var damagedRenderer = damagedPart ? damagedPart.GetComponent<Renderer>() : null;
                    var cleanRenderer = cleanPart ? cleanPart.GetComponent<Renderer>() : null;
                    matDamaged = damagedRenderer ? damagedRenderer.sharedMaterial : null;
                    matClean = cleanRenderer ? cleanRenderer.sharedMaterial : null;
                    SetDamaged(false);
                }
            }

            // One line per pod listing which parts and materials were found. Inactive renderers
            // are marked "(off)".
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] POD visual started on {name} (root {transform.root.name}, visual {(visual ? visual.name : "null")}, clean variant {(bodyClean && matClean)} (bodyClean {(bodyClean ? "found" : "MISSING")}, mat {(matClean ? matClean.name : "null")}, renderers: {(visual ? string.Join(",", Array.ConvertAll(visual.GetComponentsInChildren<Renderer>(true), r => r.name + (r.gameObject.activeSelf ? "" : "(off)"))) : "-")}), world mask {LayerIndex.world.mask.value})");

            //Vanilla's own pod door - once it is deactivated the pod has opened.
            var childLocator = GetComponent<ChildLocator>();
            var d = childLocator ? childLocator.FindChild("Door") : null;
            if (d)
            {
                vanillaDoor = d.gameObject;
            }

            //The seat to anchor the visual against.
            var controller = GetComponentInParent<SurvivorPodController>();
            if (controller)
            {
                seat = controller.vehicleSeat;
            }
        }

        //Pinned to the seat every frame, after the seat has moved in Update.
        private void LateUpdate()
        {
            if (!visual) { return; }
            // Falls back to this object's own position when there is no seat or seat point.
            var seatPos = seat && seat.seatPosition ? seat.seatPosition.position : transform.position;
            var pos = seatPos + Vector3.down * drop;
            // Placed before measuring. LowestPoint reads the renderers' world bounds at their
            // current place, and the correction below is relative to this position.
            visual.position = pos;

            // Yaw only, so the machine stays upright even when the pod tilts.
            visual.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            //Where the machine's base currently is, and what ground lies underneath it.
            bool haveBase = LowestPoint(out var baseY);
            var ySearch = haveBase ? baseY : pos.y;

            // Rays start 2.5 above the base, so ground a little above the current base is still
            // found.
            bool onGround = FindGround(new Vector3(seatPos.x, ySearch + 2.5f, seatPos.z), seatPos.y, out var groundY);
            //Ground found far below the base is not taken as the floor.
            if (onGround && haveBase && (baseY - groundY) > 2.5f)
            {
                onGround = false;
            }
            //Moves the base exactly onto the ground, or puts the pivot on it when no base was measured.
            if (onGround && haveBase)
            {
                // Example: base 10.40 and ground 9.97 (10.00 less Sink) lowers the model by 0.43.
                pos.y += groundY - baseY;
            }
            else if (onGround)
            {
                pos.y = groundY;
            }
            // The offset is added even when no ground was found.
            pos.y += HeightOffset;
            visual.position = pos;

            //A diagnostic reading at most once a second, up to 16 in total.
            if (Time.time - lastDiag > 1f && diagCount < 16 && Time.time - startTime > 0.5f)
            {
                lastDiag = Time.time;
                diagCount++;
                Diag($"t+{Time.time - startTime:F1}", seatPos, onGround, groundY);
            }
        }

        private float startTime, lastDiag;
        private int diagCount;

        private void Diag(string when, Vector3 centre, bool onGround, float groundY)
        {
            if (!visual) { return; }
            bool haveBase = LowestPoint(out var baseY);
            string hitsDesc = "";
            // Unlike FindGround, this ray uses every layer and filters nothing. The pod's own
            // colliders show up marked "(own)".
            var count = Physics.RaycastNonAlloc(new Vector3(centre.x, (haveBase ? baseY : centre.y) + 2.5f, centre.z), Vector3.down,
                hits, 40f, -1, QueryTriggerInteraction.Ignore);
            // At most six hits are listed.
            for (int i = 0; i < count && i < 6; i++)
            {
                hitsDesc += $" [{hits[i].collider.name}{(hits[i].collider.transform.IsChildOf(transform.root)? "(own)" :"")} L{hits[i].collider.gameObject.layer} y={hits[i].point.y:F2}]";
            }
            PepsimanPlugin.Log.LogInfo($"[Pepsiman] POD {when}: seat y {centre.y:F2}, pod root y {transform.root.position.y:F2}, machine base y {(haveBase ? baseY.ToString("F2") : "n/a")}, ground {(onGround ? groundY.ToString("F2") : "none")}, gap {(haveBase && onGround ? (baseY - groundY).ToString("F3") : "n/a")}, seat-above-ground {(onGround ? (centre.y - groundY).ToString("F2") : "n/a")}, offset {HeightOffset:F2}, released {released}, ray hits:{(count == 0 ? " none" : hitsDesc)}");
        }

        //Lowest bottom of any active, enabled renderer of the visual, ignoring particles, trails
        //and lines.
        private bool LowestPoint(out float minY)
        {
            // MaxValue marks "nothing measured". The method returns false when no renderer
            // qualifies.
            minY = float.MaxValue;
            // Inactive objects are skipped, so the hidden body variant does not count.
            foreach (var r in visual.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) { continue; }
                minY = Mathf.Min(minY, r.bounds.min.y);
            }
            return minY < float.MaxValue;
        }

        //Downward rays over the pod's footprint. "Ground" is the highest point any of the footprint
        //rays found. World geometry is tried first.
        private bool FindGround(Vector3 from, float seatY, out float groundY)
        {
            //Failing that, any layer, still skipping the pod itself, triggers, hurtboxes and bodies.
            if (FindGround(from, seatY, LayerIndex.world.mask.value, out groundY)) { return true; }
            // ~0 is every layer. The collider filters in the overload still apply.
            return FindGround(from, seatY, ~0, out groundY);
        }

        private bool FindGround(Vector3 from, float seatY, int mask, out float groundY)
        {
            // MinValue lets the first accepted corner win the Max below.
            groundY = float.MinValue;
            if (!visual) { return false; }

            var root = transform.root;
            var rot = visual.rotation;
            var found = false;

            foreach (var offset in footprint)
            {
                // The footprint's x and y map to world x and z, turned with the visual's yaw.
                var count = Physics.RaycastNonAlloc(from + rot * new Vector3(offset.x, 0f, offset.y), Vector3.down,
                    hits, 40f, mask, QueryTriggerInteraction.Ignore);
                // RaycastNonAlloc returns hits unsorted, so the nearest accepted hit, the topmost
                // surface under this corner, is picked by distance.
                var bestDist = float.MaxValue;
                var bestY = 0f;
                var hitOne = false;
                for (var i = 0; i < count; i++)
                {
                    var c = hits[i].collider;
                    if (!c || c.transform.IsChildOf(root) || c.isTrigger
                        || c.GetComponentInParent<HurtBox>() || c.GetComponentInParent<CharacterBody>()) { continue; }
                    var h = hits[i].point.y;
                    // Only hits from 6 below to 0.8 above the seat count. With the seat at 10,
                    // that is 4 to 10.8.
                    if (h > seatY + 0.8f || h < seatY - 6f) { continue; }
                    if (hits[i].distance < bestDist) { bestDist = hits[i].distance; bestY = h; hitOne = true; }
                }
                if (!hitOne) { continue; }
                //The highest corner's ground wins.
                groundY = Mathf.Max(groundY, bestY);
                found = true;
            }

            if (found)
            {
                groundY -= Sink;
            }
            return found;
        }

        private void Update()
        {
            // Fires once, and only while this object is active. If no vanilla door was found, the
            // pod never releases.
            if (!released && vanillaDoor && gameObject.activeInHierarchy && !vanillaDoor.activeInHierarchy)
            {
                Release();
            }

            if (released)
            {
                // Goes from 0 to 1 over 0.6 seconds.
                open = Mathf.MoveTowards(open, 1f, Time.deltaTime / 0.6f);
            }
            var t = Mathf.SmoothStep(0f, 1f, open);
            if (door)
            {
                // Written every frame. Before release t is 0, which holds the door shut at zero
                // rotation. Fully open it is 3, 110, -2 degrees.
                door.localRotation = Quaternion.Euler(3f * t, 110f * t, -2f * t);
            }
        }

        //Switches to the damaged look and plays a grey poof once the pod has opened.
        private void Release()
        {
            released = true;
            SetDamaged(true);
            // If the effect fails to load, there is no poof, but the swap and the door still run.
            var poof = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/OmniEffect/OmniExplosionVFX");
            if (poof && visual)
            {
                // With false, the effect is spawned only on this client, not sent over the
                // network.
                EffectManager.SpawnEffect(poof, new EffectData
                {
                    origin = visual.position + Vector3.up * 1.2f,
                    scale = 3f,
                }, false);
            }

            //One reading of where things stood the moment the pod opened.
            try
            {
                var seatPos = seat && seat.seatPosition ? seat.seatPosition.position : transform.position;
                bool onGround = visual && FindGround(new Vector3(seatPos.x, seatPos.y + 1f, seatPos.z), seatPos.y, out _);
                // Stays 0 when no ground was found under the seat.
                float landing = 0f;
                if (onGround)
                {
                    FindGround(new Vector3(seatPos.x, seatPos.y + 1f, seatPos.z), seatPos.y, out landing);
                }
                Diag("RELEASE", seatPos, onGround, landing);
            }
            catch (Exception e)
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] POD release diagnostics failed: " + e);
            }
            //Allows eight more periodic readings after this one.
            diagCount = 8;
        }

        /// <summary>
        /// Depth-first with exact name matches, so "PodBody" never matches "PodBodyClean". The
        /// first match in child order wins, starting with t itself.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) { return t; }
            for (int i = 0; i < t.childCount; i++)
            {
                var found = FindDeep(t.GetChild(i), name);
                if (found) { return found; }
            }
            return null;
        }
    }
}
