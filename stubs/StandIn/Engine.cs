// Stand-in for the Unity player loop: the host drives frames of fixed simulated time through Engine.Frame(),
// which runs the MonoBehaviour lifecycle, coroutines, Invoke, deferred Destroy, triggers and Instantiate's copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        public static Action physicsStep;
        public static bool quitRequested;
        public static int runningCoroutines => coroutines.Count;
        public static int frameCount;

        static readonly List<GameObject> objects = new();
        static readonly List<MonoBehaviour> behaviours = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, float at)> pendingDestroy = new();
        static readonly List<Inv> invokes = new();
        static int updateTick;
        static bool quitRaised;
        class Inv { public MonoBehaviour mb; public string name; public float at, rate; }

        // ---- registry ----
        internal static void Register(GameObject go) => objects.Add(go);
        public static IEnumerable<GameObject> AllGameObjects() { foreach (var g in objects.ToArray()) if (!g.destroyed) yield return g; }
        internal static IEnumerable<Object> FindAll(Type t, bool includeInactive)
        {
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) continue;
                if (t.IsInstanceOfType(g)) yield return g;
                foreach (var c in g.comps.ToArray()) if (t.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }
        internal static GameObject FindGameObject(string path)
        {
            if (path == null) return null;
            var parts = path.TrimStart('/').Split('/', 2);
            foreach (var g in objects.ToArray())
            {
                if (g.destroyed || !g.activeInHierarchy || g._name != parts[0]) continue;
                if (path.StartsWith("/") && g.transform.parent is not null) continue;
                if (parts.Length == 1) return g;
                var t = g.transform.Find(parts[1]);
                if (t && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> msgCache = new();
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static MethodInfo FindMessage(Type t, string name, int argc)
        {
            if (msgCache.TryGetValue((t, name + argc), out var m)) return m;
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Object); b = b.BaseType)
            {
                foreach (var mi in b.GetMethods(Inst))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition && (mi.GetParameters().Length == argc || argc < 0)) { m = mi; break; }
                if (m != null) break;
            }
            return msgCache[(t, name + argc)] = m;
        }
        /// Calls a message method by name (public or private), with an optional argument; answers its return value.
        public static object CallMessage(Object target, string name, object arg = null)
        {
            var m = FindMessage(target.GetType(), name, arg == null ? 0 : 1) ?? (arg == null ? null : FindMessage(target.GetType(), name, 0));
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
        static bool Has(Object t, string name) => FindMessage(t.GetType(), name, 0) != null;

        // ---- lifecycle ----
        internal static Component AddComponent(GameObject go, Type t)
        {
            if (go.destroyed) return null;
            foreach (RequireComponent r in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (rt != null && !typeof(Transform).IsAssignableFrom(rt) && go.GetComponent(rt) is null) AddComponent(go, rt);
            var c = Attach(go, t);
            if (go.activeInHierarchy) Wake(c);
            return c;
        }
        static Component Attach(GameObject go, Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = go;
            go.comps.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            if (c is Collider col) Physics.colliders.Add(col);
            return c;
        }
        static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.destroyed) return;
            if (!mb.awoken) { mb.awoken = true; mb.awokeFrame = frameCount; CallMessage(mb, "Awake"); }
            if (mb._enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) CallMessage(mb, "OnEnable");
        }
        static void Sleep(Component c)
        {
            if (c is MonoBehaviour mb && mb.awoken && mb._enabled) CallMessage(mb, "OnDisable");
            if (c is MonoBehaviour m2) StopCoroutines(m2, null);
        }
        internal static void EnabledChanged(Behaviour b)
        {
            if (b is not MonoBehaviour mb || mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            if (!mb.awoken) return;
            CallMessage(mb, mb._enabled ? "OnEnable" : "OnDisable");
        }
        // Called after a GameObject's activeSelf or parent changed; wasActive is its activeInHierarchy before.
        internal static void HierarchyActivation(GameObject go, bool wasActive)
        {
            if (go.destroyed || go.activeInHierarchy == wasActive) return;
            Walk(go, wasActive);
        }
        static void Walk(GameObject go, bool deactivate)
        {
            foreach (var c in go.comps.ToArray()) if (deactivate) Sleep(c); else Wake(c);
            foreach (var ch in go.transform.children.ToArray()) if (ch.gameObject._active) Walk(ch.gameObject, deactivate);
        }

        // ---- destroy ----
        internal static void DestroyLater(Object o, float t)
        {
            if (!Object.Alive(o)) return;
            pendingDestroy.Add((o, Time.time + t));
        }
        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            switch (o)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    var all = new List<GameObject>();
                    Gather(go, all);
                    if (active) foreach (var g in all) if (g.activeInHierarchy) foreach (var c in g.comps.ToArray()) Sleep(c);
                    foreach (var g in all) foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour mb && mb.awoken) CallMessage(mb, "OnDestroy");
                    go.transform._parent?.children.Remove(go.transform);
                    go.transform._parent = null;
                    foreach (var g in all) { g.destroyed = true; foreach (var c in g.comps) c.destroyed = true; }
                    break;
                // Destroying a Transform is ignored quietly here, where Unity refuses it and logs
                // an error.
                case Transform:
                    break;
                case Component c:
                    if (c.gameObject.activeInHierarchy) Sleep(c);
                    if (c is MonoBehaviour m && m.awoken) CallMessage(m, "OnDestroy");
                    c.gameObject.comps.Remove(c);
                    c.destroyed = true;
                    break;
                default:
                    CallMessage(o, "OnDisable"); CallMessage(o, "OnDestroy");
                    o.destroyed = true;
                    break;
            }
        }
        static void Gather(GameObject go, List<GameObject> all) { all.Add(go); foreach (var c in go.transform.children) Gather(c.gameObject, all); }

        // ---- coroutines and invokes ----
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator e)
        {
            var co = new Coroutine { owner = mb, routine = e };
            if (e == null) { co.done = true; return co; }
            if (!mb.gameObject.activeInHierarchy)
            {
                Debug.LogWarning($"Coroutine couldn't be started because the the game object '{mb.name}' is inactive!");
                co.done = true; return co;
            }
            co.stack.Push(e);
            coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour mb, object which)
        {
            foreach (var co in coroutines.ToArray())
                if (co.owner == (object)mb && (which == null || which == co || which == co.routine)) { co.done = true; coroutines.Remove(co); }
        }
        static void Step(Coroutine co)
        {
            co.wait = null;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); more = false; co.stack.Clear(); }
                if (!more)
                {
                    if (co.stack.Count > 0) co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; coroutines.Remove(co); }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator inner) { co.stack.Push(inner); continue; }
                if (cur is Coroutine c2 && c2.done) continue;
                if (cur is AsyncOperation ao && ao.isDone) continue;
                co.wait = cur;
                co.waitTick = updateTick;
                if (cur is WaitForSeconds ws) co.waitUntil = Time.time + ws.seconds;
                return;
            }
        }
        enum Phase { Fixed, Update, EndOfFrame }
        static void RunCoroutines(Phase p)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!Object.Alive(co.owner) || !co.owner.gameObject.activeInHierarchy) { co.done = true; coroutines.Remove(co); continue; }
                bool go = co.wait switch
                {
                    WaitForFixedUpdate => p == Phase.Fixed,
                    WaitForEndOfFrame => p == Phase.EndOfFrame,
                    WaitForSeconds => p == Phase.Update && co.waitTick < updateTick && Time.time >= co.waitUntil - 1e-5f,
                    Coroutine c2 => p == Phase.Update && c2.done,
                    _ => p == Phase.Update && co.waitTick < updateTick,
                };
                if (go) Step(co);
            }
        }
        internal static void AddInvoke(MonoBehaviour mb, string name, float t, float rate) =>
            invokes.Add(new Inv { mb = mb, name = name, at = Time.time + t, rate = rate });
        internal static void CancelInvoke(MonoBehaviour mb, string name) => invokes.RemoveAll(i => i.mb == (object)mb && (name == null || i.name == name));
        internal static bool IsInvoking(MonoBehaviour mb, string name) => invokes.Exists(i => i.mb == (object)mb && (name == null || i.name == name));
        static void RunInvokes()
        {
            foreach (var i in invokes.ToArray())
            {
                if (!Object.Alive(i.mb)) { invokes.Remove(i); continue; }
                if (Time.time < i.at - 1e-5f || !i.mb.gameObject.activeInHierarchy) continue;
                if (i.rate > 0) i.at += i.rate; else invokes.Remove(i);
                CallMessage(i.mb, i.name);
            }
        }

        // ---- the frame ----
        /// Runs one frame: FixedUpdate, physicsStep, triggers, Update, coroutines, LateUpdate, end of frame, destroys.
        public static void Frame()
        {
            frameCount++;
            Time.Advance();
            Starts();
            // Exactly one FixedUpdate pass runs per frame here, so fixed steps and frames stay one
            // to one. Unity instead runs as many fixed steps in a frame as the elapsed time calls
            // for, which may be none or several.
            Pass("FixedUpdate");
            Hook(physicsStep);
            Physics.Step();
            RunCoroutines(Phase.Fixed);
            Starts();
            updateTick++;
            Pass("Update");
            RunInvokes();
            RunCoroutines(Phase.Update);
            Pass("LateUpdate");
            RunCoroutines(Phase.EndOfFrame);
            Hook(EndOfFrame);
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time + 1e-5f) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(g => g.destroyed);
            Physics.colliders.RemoveAll(c => c.destroyed);
            if (quitRequested) Shutdown();
        }
        /// Ends the application as Unity does after Quit: OnApplicationQuit, then Application.quitting (once).
        /// Frame() calls it after a frame in which Application.Quit was called; a host leaving its loop otherwise may call it.
        public static void Shutdown()
        {
            quitRequested = true;
            if (quitRaised) return;
            quitRaised = true;
            foreach (var b in behaviours.ToArray()) if (b.awoken && !b.destroyed) CallMessage(b, "OnApplicationQuit");
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
        }
        static void Hook(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
                try { h(); } catch (Exception e) { Debug.LogException(e); }
        }
        /// Hook run at the end of every frame, after WaitForEndOfFrame coroutines (screenshots are written here).
        public static Action EndOfFrame;
        /// Runs frames until the simulated time has advanced by the given seconds or quit was requested.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-6f && !quitRequested) Frame();
        }
        static void Starts()
        {
            foreach (var b in behaviours.ToArray())
                if (!b.started && b.awoken && b.awokeFrame < frameCount && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    if (CallMessage(b, "Start") is IEnumerator e) StartCoroutine(b, e);
                }
        }
        static void Pass(string msg)
        {
            foreach (var b in behaviours.ToArray())
                if (b.started && !b.destroyed && b.isActiveAndEnabled && Has(b, msg)) CallMessage(b, msg);
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject or Component)
            {
                var srcGo = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                var root = CopyTree(srcGo, map);
                root._name = srcGo._name + "(Clone)";
                var rt = root.transform;
                var st = srcGo.transform;
                if (pos.HasValue)
                {
                    rt.SetParent(parent, false);
                    rt.position = pos.Value; rt.rotation = rot ?? Quaternion.identity;
                }
                else
                {
                    rt.localPosition = st.position; rt.localRotation = st.rotation; rt.localScale = st.lossyScale;
                    if (parent is not null) { if (worldStays) rt.SetParent(parent, true); else { rt.localPosition = st.localPosition; rt.localRotation = st.localRotation; rt.localScale = st.localScale; rt.SetParent(parent, false); } }
                }
                foreach (var pair in new List<KeyValuePair<object, object>>(map)) if (pair.Key is Component sc && pair.Value is Component dc) CopyFields(sc, dc, map);
                var all = new List<GameObject>();
                Gather(root, all);
                foreach (var go in all) objects.Add(go);
                foreach (var go in all) if (go.activeInHierarchy) foreach (var c in go.comps.ToArray()) Wake(c);
                return original is GameObject ? root : (Object)map[original];
            }
            // Other assets: a copy constructor when the type has one (Material), else a new instance with the fields copied.
            var ot = original.GetType();
            Object copy;
            if (ot.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { ot }, null) is { } cc)
                copy = (Object)cc.Invoke(new object[] { original });
            else
            {
                copy = ot.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                    ? (Object)Activator.CreateInstance(ot, true) : (Object)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(ot);
                CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            }
            copy._name = original._name + "(Clone)";
            return copy;
        }
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src._name, src.transform.GetType(), true) { layer = src.layer, tag = src.tag, _active = src._active, hideFlags = src.hideFlags };
            map[src] = go;
            var st = src.transform; var dt = go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            for (int i = 1; i < src.comps.Count; i++)
            {
                var sc = src.comps[i];
                var dc = Attach(go, sc.GetType());
                if (sc is Behaviour sb) ((Behaviour)dc)._enabled = sb._enabled;
                map[sc] = dc;
            }
            foreach (var ch in st.children)
            {
                var cg = CopyTree(ch.gameObject, map);
                cg.transform._parent = dt; dt.children.Add(cg.transform);
            }
            return go;
        }
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        /// <summary>
        /// Gathers every instance field, private ones included, leaving out only [NonSerialized]
        /// fields and delegates. Unity's Instantiate copies only public fields and those marked
        /// SerializeField, so there other private fields keep the value the constructor gave them.
        /// </summary>
        static FieldInfo[] Fields(Type t)
        {
            if (fieldCache.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component)
                 && b != typeof(Transform) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
                foreach (var fi in b.GetFields(Inst))
                    if (!fi.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) l.Add(fi);
            return fieldCache[t] = l.ToArray();
        }
        // Copies field values: references into the copied tree are remapped, arrays/lists and the game's
        // serializable classes are copied, other framework containers keep the new object's own value.
        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var fi in Fields(src.GetType()))
                fi.SetValue(dst, CopyValue(fi.GetValue(src), fi.FieldType, map, 0, fi.GetValue(dst)));
        }
        static object CopyValue(object v, Type ft, Dictionary<object, object> map, int depth, object fresh)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate) return v;
            // Past depth 8 the nested object is shared with the original rather than copied,
            // whereas Unity's serializer stops at depth 10 and logs a warning.
            if (depth > 8) return v;
            if (t.IsValueType)
            {
                if (t.Assembly == typeof(object).Assembly) return v;
                var fs = Fields(t);
                if (fs.Length == 0) return v;
                object box = v;
                foreach (var fi in fs) fi.SetValue(box, CopyValue(fi.GetValue(v), fi.FieldType, map, depth + 1, null));
                return box;
            }
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), t.GetElementType(), map, depth + 1, null), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, t.GetGenericArguments()[0], map, depth + 1, null));
                return nl;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return fresh;
            // A class without [Serializable] keeps the new object's own value, and when that value
            // is null the clone shares the original's instance. Unity does not serialize such a
            // field at all, so its clone keeps the constructor's value.
            if ((t.Attributes & TypeAttributes.Serializable) == 0) return fresh ?? v;
            if (map.TryGetValue(v, out var done)) return done;
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            map[v] = copy;
            foreach (var fi in Fields(t)) fi.SetValue(copy, CopyValue(fi.GetValue(v), fi.FieldType, map, depth + 1, null));
            return copy;
        }
    }
}
