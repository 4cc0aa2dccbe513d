using PepsimanMod.Modules;
using RoR2;
using UnityEngine;

namespace PepsimanMod.Components
{
    // Pepsiman's chain necklace. The links are placed in a ring around the collar bone
    // (spine.004), dipping lower at the front, and each one is snapped onto the nearest point
    // of his baked skin and pinned to the chest bone (spine.003). Every frame a damped spring
    // pulls each link towards its pinned point, a cap keeps it close to that point, it is
    // pushed back out of his skin along the surface normal, and a relaxation pass keeps
    // neighbouring links near their resting spacing.
    public class PepsimanChain : MonoBehaviour
    {
        private static BepInEx.Configuration.ConfigEntry<bool> enabledConfig;
        private static bool Enabled
        {
            get
            {
                // Bound on first read rather than at plugin load; every later chain reads the same
                // entry.
                if (enabledConfig == null)
                {
                    enabledConfig = PepsimanPlugin.instance.Config.Bind(
                        "Chain", "Enabled", true,
                        "Show Pepsiman's bouncing chain necklace.");
                }
                return enabledConfig.Value;
            }
        }

        private const int LinkCount = 24;
        private const float LinkRadius = 0.011f;
        private const float TubeRadius = 0.0036f;
        private static Mesh linkMesh;

        private Node[] nodes;
        private Transform chest;
        private GameObject holder;

        // The model's vertical world scale, read once in Start.
        private float worldScale = 1f;

        private bool primed;

        private void Start()
        {
            if (!Enabled)
            {
                // Disabling the component stops LateUpdate, and nodes stays null, so no holder or
                // links are made for this body.
                enabled = false;
                return;
            }

            SkinnedMeshRenderer[] bodies = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var byName = new System.Collections.Generic.Dictionary<string, Transform>();
            foreach (SkinnedMeshRenderer sr in bodies)
            {
                foreach (Transform bone in sr.bones)
                {
                    // The first bone found under a name wins; later renderers sharing that name
                    // add nothing.
                    if (bone && !byName.ContainsKey(bone.name))
                    {
                        byName[bone.name] = bone;
                    }
                }
            }
            // Both bones are required. spine.003 carries every anchor, while spine.004 only marks
            // where the ring is sampled.
            if (!byName.TryGetValue("spine.003", out chest) || !byName.TryGetValue("spine.004", out Transform neckCollar))
            {
                PepsimanPlugin.Log.LogWarning("[Pepsiman] chain: collar bones not found, no chain");
                enabled = false;
                return;
            }

            // Bake the animated body once; the baked surface is what each link snaps onto.
            var verts = new System.Collections.Generic.List<Vector3>();
            var norms = new System.Collections.Generic.List<Vector3>();
            foreach (SkinnedMeshRenderer body in bodies)
            {
                var baked = new Mesh();
                body.BakeMesh(baked, true);
                // BakeMesh with useScale already puts the scale into the vertices, so this matrix
                // holds only position and rotation. A scale here would apply it twice.
                Matrix4x4 localToWorld = Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one);
                Vector3[] ver = baked.vertices;
                Vector3[] nrm = baked.normals;
                for (int v = 0; v < ver.Length; v++)
                {
                    verts.Add(localToWorld.MultiplyPoint3x4(ver[v]));
                    norms.Add(localToWorld.MultiplyVector(nrm[v]).normalized);
                }
                Object.Destroy(baked);
            }

            // One axis stands for all, so every offset scaled by it assumes a uniform scale.
            worldScale = transform.lossyScale.y;

            Vector3 neckPos = neckCollar.position;
            // How far the front of the ring dips below the collar.
            float frontDip = 0.075f * worldScale;
            float radiusX = 0.118f * worldScale;
            float radiusZ = 0.100f * worldScale;
            Vector3 outX = transform.right;
            Vector3 outZ = transform.forward;
            Vector3 up = transform.up;

            nodes = new Node[LinkCount];
            holder = new GameObject("PepsimanChain");
            // The holder is a root object, not a child of the body. Links get world positions
            // every LateUpdate, and OnDestroy removes it.
            holder.layer = bodies.Length > 0 ? bodies[0].gameObject.layer : gameObject.layer;

            EnsureMesh();

            for (int k = 0; k < LinkCount; k++)
            {
                float a = k / (float)LinkCount * Mathf.PI * 2f;
                // How far forward the link sits, 0 at the back of him, 1 at the front.
                float frontness = 0.5f + 0.5f * Mathf.Cos(a);
                // With 24 links each step is 15°. k = 0 sits at the front with the full dip and k
                // = 12 at the back with none. k = 6 sits at his right side with 0.5^1.4 ≈ 0.38 of
                // the dip, about 0.028 at scale 1.
                Vector3 start = neckPos + outX * (Mathf.Sin(a) * radiusX)
                              + outZ * (Mathf.Cos(a) * radiusZ) - up * (frontDip * Mathf.Pow(frontness, 1.4f));

                // Snap onto the nearest point of the skin the pose will draw.
                int bestSrc = 0;
                float best = float.MaxValue;
                // Brute-force search over every baked vertex, once per link, in Start only.
                for (int s = 0; s < verts.Count; s++)
                {
                    float d = (verts[s] - start).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        bestSrc = s;
                    }
                }

                Vector3 normal = norms[bestSrc];
                Vector3 surface = verts[bestSrc] + normal * (0.00576f * worldScale);
                // Stored relative to the chest bone, so the anchor follows the animated chest each
                // frame.
                nodes[k].restLocal = chest.InverseTransformPoint(surface);
                nodes[k].normalLocal = chest.InverseTransformDirection(normal);

                // Softest at the front, stiffest at his back.
                nodes[k].soft = Mathf.Clamp01(frontness * 1.15f);
                nodes[k].p = surface;

                var link = new GameObject("link" + k);
                link.transform.SetParent(holder.transform, false);
                link.layer = holder.layer;
                link.AddComponent<MeshFilter>().sharedMesh = linkMesh;
                MeshRenderer mr = link.AddComponent<MeshRenderer>();
                mr.sharedMaterial = ModelSwap.ChromeMaterial;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                nodes[k].link = link.transform;
            }

            PepsimanPlugin.Log.LogInfo("[Pepsiman] chain: " + LinkCount + " links on " + name
                + " (scale " + worldScale.ToString("F2") + ")");
        }

        private void LateUpdate()
        {
            if (nodes == null || !chest)
            {
                return;
            }
            // Capping the step at 40 ms keeps a long hitch from flinging the links.
            float frameDelta = Mathf.Min(Time.deltaTime, 0.040f);
            if (frameDelta <= 0f)
            {
                // A paused chain just holds still.
                return;
            }
            // Long frames are split into two steps.
            int iterations = frameDelta > 0.017f ? 2 : 1;
            // A 33 ms frame runs two 16.5 ms steps. The 40 ms cap keeps each step at 20 ms or
            // less.
            float dt = frameDelta / iterations;

            // How far each link may trail its anchor on the chest.
            float followCap = 0.055f * worldScale;
            Vector3[] anchor = new Vector3[LinkCount];
            Vector3[] down = new Vector3[LinkCount];
            for (int k = 0; k < LinkCount; k++)
            {
                anchor[k] = chest.TransformPoint(nodes[k].restLocal);
                down[k] = chest.TransformDirection(nodes[k].normalLocal).normalized;
                // First frame only: links start on their anchors at rest, so they do not spring in
                // from where Start placed them.
                if (!primed)
                {
                    nodes[k].p = anchor[k];
                    nodes[k].v = Vector3.zero;
                }
            }
            primed = true;

            for (int pass = 0; pass < iterations; pass++)
            {
                for (int k = 0; k < LinkCount; k++)
                {
                    // Soft at the front end, stiff at his back: the spring constant runs
                    // from a floppy 150 to a taut 1100, and damping scales with it.
                    float stiff = Mathf.Lerp(1100f, 150f, nodes[k].soft);
                    // The last factor is the damping ratio for a unit mass. At soft 1, stiff is
                    // 150 and damp ≈ 5.4 (ratio 0.22); at soft 0, stiff is 1100 and damp ≈ 53
                    // (ratio 0.80).
                    float damp = 2f * Mathf.Sqrt(stiff) * Mathf.Lerp(0.80f, 0.22f, nodes[k].soft);
                    // Gravity is scaled by soft, so the back links do not sag at all and the front
                    // ones get 0.3 g.
                    Vector3 accel = stiff * (anchor[k] - nodes[k].p)
                                  - damp * nodes[k].v
                                  + Physics.gravity * (0.30f * nodes[k].soft);
                    // Velocity is updated first and the position step uses the new value. This
                    // semi-implicit order holds up better with stiff springs than moving with the
                    // old velocity.
                    nodes[k].v += accel * dt;
                    nodes[k].p += nodes[k].v * dt;

                    // A hard cap on how far the link may drift from its anchor.
                    Vector3 off = nodes[k].p - anchor[k];
                    if (off.magnitude > followCap)
                    {
                        // Only the position is clamped; the velocity keeps its value.
                        nodes[k].p = anchor[k] + off.normalized * followCap;
                    }

                    // Clearance from his skin along the outward normal.
                    Vector3 dn = nodes[k].p - anchor[k];
                    float into = Vector3.Dot(dn, down[k]);
                    if (into < 0f)
                    {
                        // into is negative, so this lifts the link back onto the plane through its
                        // anchor while the sideways offset stays. Then only the inward part of the
                        // velocity is removed, so the link does not keep pressing in.
                        nodes[k].p -= down[k] * into;
                        float inV = Vector3.Dot(nodes[k].v, down[k]);
                        if (inV < 0f)
                        {
                            nodes[k].v -= down[k] * inV;
                        }
                    }
                }

                // Keep neighbouring links between 80% and 125% of their resting spacing.
                for (int relax = 0; relax < 2; relax++)
                {
                    // The modulo closes the ring, tying link 23 back to 0. Resting spacing is
                    // taken from this frame's anchors, so it follows the pose. Each end moves half
                    // the excess: native 0.03 and dist 0.04 give want 0.0375, so each link moves
                    // 0.00125 towards the other.
                    for (int k = 0; k < LinkCount; k++)
                    {
                        int next = (k + 1) % LinkCount;
                        float native = Vector3.Distance(anchor[k], anchor[next]);
                        Vector3 gap = nodes[next].p - nodes[k].p;
                        float dist = gap.magnitude;
                        // Skips coincident points, which would divide by zero.
                        if (dist < 0.00001f || native < 0.00001f)
                        {
                            continue;
                        }

                        float want = Mathf.Clamp(dist, native * 0.80f, native * 1.25f);
                        Vector3 push = gap / dist * ((dist - want) * 0.5f);
                        nodes[k].p += push;
                        nodes[next].p -= push;
                    }
                }
            }

            for (int k = 0; k < LinkCount; k++)
            {
                int a = (k + LinkCount - 1) % LinkCount;
                int b = (k + 1) % LinkCount;
                // Direction from the previous link to the next, wrapping at both ends.
                Vector3 along = (nodes[b].p - nodes[a].p).normalized;
                // Each link stands at right angles to the one before it, the way two links
                // of a real chain interlock.
                Vector3 spine = Vector3.ProjectOnPlane(down[k], along).normalized;
                // When down[k] runs along the chain, the projection is near zero and normalizes to
                // zero, so the raw normal is used instead.
                if (spine.sqrMagnitude < 0.5f)
                {
                    spine = down[k];
                }
                Vector3 side = Vector3.Cross(along, spine).normalized;
                // LinkCount is even, so the alternation also holds across the wrap from 23 to 0.
                Vector3 rim = (k % 2 == 0) ? spine : side;

                nodes[k].link.position = nodes[k].p;
                // The torus lies in its local XY plane, so this stands the ring's plane along the
                // chain.
                nodes[k].link.rotation = Quaternion.LookRotation(rim, along);
                // Local X at 0.78 narrows the ring across the chain: its centre radius of 0.011
                // becomes about 0.0086 that way.
                nodes[k].link.localScale = new Vector3(0.78f, 1f, 1f) * worldScale;
            }
        }

        private void OnDestroy()
        {
            // Only the holder goes; the shared link mesh stays for the next Pepsiman.
            if (holder)
            {
                Object.Destroy(holder);
            }
        }

        // One shared torus for every link.
        private static void EnsureMesh()
        {
            if (linkMesh)
            {
                return;
            }

            var verts = new System.Collections.Generic.List<Vector3>();
            var norms = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            // A 15 × 7 vertex grid, 105 vertices in all. The last row and column repeat the first
            // so the seams close. The outer radius is 0.0146 and the inner 0.0074.
            for (int a = 0; a <= 14; a++)
            {
                float ang = a / 14f * Mathf.PI * 2f;
                Vector3 rimDir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                Vector3 ring = rimDir * LinkRadius;
                for (int b = 0; b <= 6; b++)
                {
                    float phi = b / 6f * Mathf.PI * 2f;
                    Vector3 n = new Vector3(Mathf.Cos(ang) * Mathf.Cos(phi), Mathf.Sin(ang) * Mathf.Cos(phi), Mathf.Sin(phi));
                    verts.Add(ring + n * TubeRadius);
                    norms.Add(n);
                }
            }
            for (int a = 0; a < 14; a++)
            {
                for (int b = 0; b < 6; b++)
                {
                    // q is the same tube position on the next ring around. Each cell gives two
                    // triangles, 168 in all.
                    int p = a * 7 + b;
                    int q = p + 6 + 1;
                    tris.Add(p); tris.Add(q); tris.Add(p + 1);
                    tris.Add(q); tris.Add(q + 1); tris.Add(p + 1);
                }
            }
            linkMesh = new Mesh { name = "PepsimanChainLink" };
            linkMesh.SetVertices(verts);
            linkMesh.SetNormals(norms);
            linkMesh.SetTriangles(tris, 0);
            linkMesh.RecalculateBounds();
        }

        private struct Node
        {
            public Transform link;
            public Vector3 restLocal;
            public Vector3 normalLocal; // chest-local outward normal of his surface at this point
            /// <summary>
            /// 0 at his back, 1 at the front; this sets stiffness, damping and sag.
            /// </summary>
            public float soft;

            /// <summary>
            /// World-space position and velocity, unlike restLocal and normalLocal, which are in
            /// chest space.
            /// </summary>
            public Vector3 p;
            public Vector3 v;
        }
    }
}
