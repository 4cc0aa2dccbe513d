// Stand-in for Unity's AssetBundle: LoadFromFile reads the stand-in's own plain text format (below), not Unity's binary one.
//
// Format: first line "standin-assetbundle"; '#' starts a comment; one asset per unindented line:
//   texture <name> <width> <height> [r,g,b,a]                  blank texture (one colour, default grey)
//   mesh <name> <minx,miny,minz> <maxx,maxy,maxz> [shapes=A,B]  a box mesh with those bounds and blend shapes
//   clip <name> <length> [loop]                                 animation clip
//   controller <name> [layers=Base,Upper] [clips=a,b]           animator controller with those clips
//   material <name> [shader=S] [tex=<texture>] [color=r,g,b,a]
//   gameobject <name> [node options]                            a prefab; the lines indented below it are its
//     <child> [node options]                                    children, two spaces per level
// Node options: pos=x,y,z rot=x,y,z (euler) scale=s|x,y,z layer=n inactive
//   mr=<mesh> (MeshFilter + MeshRenderer)  smr=<mesh> (SkinnedMeshRenderer) bones=a,b (node names) rootbone=n
//   mat=<material>  animator=<controller>  box=cx,cy,cz,sx,sy,sz  sphere=cx,cy,cz,r  capsule=cx,cy,cz,r,h
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, (string kind, string[] line, List<(int depth, string[] tok)> nodes)> defs = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> made = new(StringComparer.OrdinalIgnoreCase);
        GameObject holder;
        static readonly List<AssetBundle> loaded = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != "standin-assetbundle") { Debug.LogError($"Failed to read data for the AssetBundle '{Path.GetFileName(path)}'."); return null; }
            var b = new AssetBundle { name = Path.GetFileName(path) };
            List<(int, string[])> nodes = null;
            for (int i = 1; i < lines.Length; i++)
            {
                var raw = lines[i]; int hash = raw.IndexOf('#'); if (hash >= 0) raw = raw.Substring(0, hash);
                if (raw.Trim().Length == 0) continue;
                int indent = raw.Length - raw.TrimStart(' ').Length;
                var tok = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (indent > 0 && nodes != null) { nodes.Add((indent / 2, tok)); continue; }
                if (tok.Length < 2) continue;
                nodes = tok[0] == "gameobject" ? new List<(int, string[])> { (0, tok[1..]) } : null;
                b.defs[tok[1]] = (tok[0], tok, nodes);
            }
            loaded.Add(b);
            return b;
        }
        /// <summary>
        /// This always gives null in this stub, whereas Unity loads a bundle from the given bytes.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] data) => null;
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded;
        public bool Contains(string n) => defs.ContainsKey(n);
        /// <summary>
        /// This gives the bare asset names used as keys here, whereas Unity returns the assets'
        /// full lowercase paths.
        /// </summary>
        public string[] GetAllAssetNames() { var l = new List<string>(defs.Keys); return l.ToArray(); }
        public void Unload(bool unloadAllLoadedObjects) { loaded.Remove(this); if (unloadAllLoadedObjects) { foreach (var o in made.Values) DestroyImmediate(o); if (holder) DestroyImmediate(holder); } made.Clear(); }

        public T LoadAsset<T>(string n) where T : Object => LoadAsset(n, typeof(T)) as T;
        public Object LoadAsset(string n) => LoadAsset(n, typeof(Object));
        public Object LoadAsset(string n, Type type)
        {
            if (n == null) return null;
            n = Path.GetFileNameWithoutExtension(n);
            if (!defs.ContainsKey(n)) return null;
            if (!made.TryGetValue(n, out var o) || !o) made[n] = o = Make(n);
            return type.IsInstanceOfType(o) ? o : null;
        }
        public T[] LoadAllAssets<T>() where T : Object
        {
            var l = new List<T>();
            foreach (var k in defs.Keys) if (LoadAsset(k, typeof(T)) is T t) l.Add(t);
            return l.ToArray();
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static float[] Fs(string s) => Array.ConvertAll(s.Split(','), F);
        static Vector3 V(string s) { var f = Fs(s); return f.Length == 1 ? Vector3.one * f[0] : new Vector3(f[0], f[1], f[2]); }
        static Dictionary<string, string> Opts(string[] tok, int from)
        {
            var d = new Dictionary<string, string>();
            for (int i = from; i < tok.Length; i++) { int e = tok[i].IndexOf('='); d[e < 0 ? tok[i] : tok[i][..e]] = e < 0 ? "" : tok[i][(e + 1)..]; }
            return d;
        }
        T Get<T>(string n) where T : Object => n == null ? null : LoadAsset(n, typeof(T)) as T;

        Object Make(string n)
        {
            var (kind, t, nodes) = defs[n];
            var o = Opts(t, 2);
            switch (kind)
            {
                case "texture":
                    {
                        var tex = new Texture2D((int)F(t[2]), (int)F(t[3])) { name = n };
                        var c = t.Length > 4 ? Fs(t[4]) : new[] { 0.5f, 0.5f, 0.5f, 1f };
                        Array.Fill(tex.px, new Color(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1));
                        return tex;
                    }
                case "mesh":
                    {
                        var m = Mesh.Primitive(PrimitiveType.Cube); m.name = n;
                        Vector3 mn = V(t[2]), mx = V(t[3]);
                        var v = m.vertices;
                        for (int i = 0; i < v.Length; i++) v[i] = mn + Vector3.Scale(v[i] + Vector3.one * 0.5f, mx - mn);
                        m.vertices = v; m.RecalculateBounds();
                        if (o.TryGetValue("shapes", out var sh)) foreach (var s in sh.Split(',')) m.AddBlendShapeFrame(s, 100, new Vector3[v.Length], null, null);
                        return m;
                    }
                case "clip":
                    return new AnimationClip { name = n, length = F(t[2]), isLooping = o.ContainsKey("loop") };
                case "controller":
                    {
                        var c = new RuntimeAnimatorController { name = n };
                        if (o.TryGetValue("layers", out var ly)) c.layers = ly.Split(',');
                        if (o.TryGetValue("clips", out var cl)) c.animationClips = Array.ConvertAll(cl.Split(','), x => Get<AnimationClip>(x) ?? new AnimationClip { name = x });
                        return c;
                    }
                case "material":
                    {
                        var m = new Material(Shader.Find(o.TryGetValue("shader", out var s) ? s : "Standard")) { name = n };
                        if (o.TryGetValue("tex", out var tx)) m.mainTexture = Get<Texture2D>(tx);
                        if (o.TryGetValue("color", out var c)) { var f = Fs(c); m.color = new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1); }
                        return m;
                    }
                case "gameobject":
                    return Build(nodes);
            }
            return null;
        }

        // Builds the prefab tree under an inactive holder, so it stays an asset: nothing of it runs until instantiated.
        GameObject Build(List<(int depth, string[] tok)> nodes)
        {
            if (!holder) { holder = new GameObject("AssetBundle " + name); holder.SetActive(false); }
            var stack = new List<Transform>(); var all = new Dictionary<string, Transform>();
            var pending = new List<(GameObject go, Dictionary<string, string> o)>();
            GameObject root = null;
            foreach (var (depth, tok) in nodes)
            {
                var go = new GameObject(tok[0]);
                var parent = depth == 0 ? holder.transform : stack[Math.Min(depth, stack.Count) - 1];
                go.transform.SetParent(parent, false);
                if (stack.Count > depth) stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(go.transform);
                all.TryAdd(tok[0], go.transform);
                root ??= go;
                var o = Opts(tok, 1);
                if (o.TryGetValue("pos", out var p)) go.transform.localPosition = V(p);
                if (o.TryGetValue("rot", out var r)) go.transform.localEulerAngles = V(r);
                if (o.TryGetValue("scale", out var s)) go.transform.localScale = V(s);
                if (o.TryGetValue("layer", out var l)) go.layer = (int)F(l);
                pending.Add((go, o));
            }
            foreach (var (go, o) in pending)
            {
                o.TryGetValue("mat", out var matName);
                var mat = Get<Material>(matName);
                if (o.TryGetValue("mr", out var mr))
                {
                    go.AddComponent<MeshFilter>().sharedMesh = Get<Mesh>(mr);
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
                if (o.TryGetValue("smr", out var sm))
                {
                    var r = go.AddComponent<SkinnedMeshRenderer>();
                    r.sharedMesh = Get<Mesh>(sm); r.sharedMaterial = mat;
                    if (o.TryGetValue("bones", out var bs)) r.bones = Array.ConvertAll(bs.Split(','), x => all.TryGetValue(x, out var bt) ? bt : null);
                    if (o.TryGetValue("rootbone", out var rb) && all.TryGetValue(rb, out var rbt)) r.rootBone = rbt;
                }
                if (o.TryGetValue("animator", out var an)) go.AddComponent<Animator>().runtimeAnimatorController = Get<RuntimeAnimatorController>(an);
                if (o.TryGetValue("box", out var bx)) { var f = Fs(bx); var c = go.AddComponent<BoxCollider>(); c.center = new Vector3(f[0], f[1], f[2]); c.size = new Vector3(f[3], f[4], f[5]); }
                if (o.TryGetValue("sphere", out var sp)) { var f = Fs(sp); var c = go.AddComponent<SphereCollider>(); c.center = new Vector3(f[0], f[1], f[2]); c.radius = f[3]; }
                if (o.TryGetValue("capsule", out var cp)) { var f = Fs(cp); var c = go.AddComponent<CapsuleCollider>(); c.center = new Vector3(f[0], f[1], f[2]); c.radius = f[3]; c.height = f[4]; }
                if (o.ContainsKey("inactive")) go.SetActive(false);
            }
            return root;
        }
    }
}
