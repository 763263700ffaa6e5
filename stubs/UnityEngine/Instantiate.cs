// Stand-in for Unity's Instantiate (a deep copy of the hierarchy whose references into the copied tree point at
// the copies; serialized fields only, as Unity copies) and for the placeholders that stand for absent prefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original is Component ? ((Component)original).go : null);
            if (src == null) return original.CloneAsset();
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            EngineLoop.defer++;
            try
            {
                root = Copy(src, null, src.depth, map);
                root.name = src.name + "(Clone)";
                root.clone = true;
                root.transform.position = position ?? src.transform.position;
                root.transform.rotation = rotation ?? src.transform.rotation;
                root.transform.localScale = src.transform.localScale;
                foreach (KeyValuePair<object, object> p in map.ToList())
                {
                    Component c = p.Key as Component;
                    if (c == null || c is Transform) continue;
                    foreach (FieldInfo f in Reflect.Fields(c.GetType()))
                    {
                        object v;
                        if (Reflect.Serialized(f) && Value(f.GetValue(c), map, 0, out v)) f.SetValue(p.Value, v);
                    }
                    if (c is Behaviour) ((Behaviour)p.Value).m_Enabled = ((Behaviour)c).m_Enabled;
                }
            }
            finally { EngineLoop.defer--; }
            EngineLoop.Sync(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject Copy(GameObject s, Transform parent, int depth0, Dictionary<object, object> map)
        {
            GameObject g = new GameObject(s.name, false);
            g.m_Active = s.m_Active; g.tag = s.tag; g.layer = s.layer; g.placeholder = s.placeholder; g.depth = s.depth - depth0;
            map[s] = g; map[s.transform] = g.transform;
            if (parent != null)
            {
                g.transform.parent = parent;
                g.transform.localPosition = s.transform.localPosition;
                g.transform.localRotation = s.transform.localRotation;
                g.transform.localScale = s.transform.localScale;
            }
            foreach (Component c in s.components.ToArray())
                if (!(c is Transform) && !c.destroyed) map[c] = g.AddRaw(c.GetType());
            foreach (Transform t in s.transform.children.ToArray())
                if (!t.destroyed) Copy(t.go, g.transform, depth0, map);
            return g;
        }

        // The copy of a serialized value: Objects re-pointed into the copy, arrays, lists and [Serializable] classes
        // copied in depth; false for what Unity does not serialize (the field keeps its initial value).
        static bool Value(object v, Dictionary<object, object> map, int depth, out object r)
        {
            r = v;
            if (v == null) return true;
            if (v is Object) { object m; if (map.TryGetValue(v, out m)) r = m; return true; }
            Type t = v.GetType();
            if (t.IsValueType || v is string) return true;
            if (depth > 7) return false;
            if (t.IsArray)
            {
                Array a = (Array)v;
                if (a.Rank != 1) return false;
                Array n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { object e; if (!Value(a.GetValue(i), map, depth + 1, out e)) return false; n.SetValue(e, i); }
                r = n; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList n = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)v) { object e; if (!Value(x, map, depth + 1, out e)) return false; n.Add(e); }
                r = n; return true;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly
                || (t.Namespace != null && t.Namespace.StartsWith("System"))) return false;
            object o = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object e;
                    if (Reflect.Serialized(f) && Value(f.GetValue(v), map, depth + 1, out e)) f.SetValue(o, e);
                }
            r = o; return true;
        }
    }

    static class Placeholders
    {
        // A chain of components filled in with placeholders stops at this depth below the placeholder's root.
        const int MaxDepth = 4;

        internal static bool CanAdd(Type t) { return typeof(Component).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(Transform) && !t.ContainsGenericParameters; }

        internal static Transform Child(GameObject parent, string name)
        {
            GameObject g = new GameObject(name, false);
            g.placeholder = true; g.depth = parent.depth + 1;
            g.transform.parent = parent.transform;
            g.transform.localPosition = Vector3.zero; g.transform.localRotation = Quaternion.identity; g.transform.localScale = Vector3.one;
            return g.transform;
        }

        // A field's object stands in a holder of its own (a placeholder of the same name), as a scene's label or button
        // stands in a panel: code that hides or asks the parent of a field's object reaches that holder.
        static Transform Held(GameObject parent, string name)
        {
            Transform h = Child(parent, name);
            h.go.depth = parent.depth;
            return Child(h.go, name);
        }

        // Gives each serialized field left null a value of its own, as a prefab would have: a placeholder child for
        // GameObject, Transform and component fields, a blank asset for other Objects, empty arrays, lists and strings.
        internal static void Fill(Component c)
        {
            GameObject g = c.go;
            foreach (FieldInfo f in Reflect.Fields(c.GetType()))
            {
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.GetValue(c) != null) continue;
                Type ft = f.FieldType;
                if (ft.IsArray) f.SetValue(c, Array.CreateInstance(ft.GetElementType(), new int[ft.GetArrayRank()]));
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(ft));
                else if (ft == typeof(string)) f.SetValue(c, "");
                else if (!typeof(Object).IsAssignableFrom(ft) || g.depth >= MaxDepth) continue;
                else if (IsPrefab(f) && (ft == typeof(GameObject) || CanAdd(ft))) f.SetValue(c, ft == typeof(GameObject) ? GameObject.Placeholder(f.Name) : GameObject.Placeholder(f.Name).AddComponent(ft, true));
                else if (ft == typeof(GameObject)) f.SetValue(c, Held(g, f.Name).gameObject);
                else if (ft == typeof(Transform)) f.SetValue(c, Held(g, f.Name));
                else if (typeof(Component).IsAssignableFrom(ft)) { if (CanAdd(ft) && !OnPath(g, ft) && !InScene(ft)) f.SetValue(c, Held(g, f.Name).gameObject.AddComponent(ft, true)); }
                else f.SetValue(c, Resources.Blank(ft, f.Name));
            }
        }

        // A prefab field (pfX, ...Prefab) holds a placeholder prefab outside the scene; other fields hold scene objects.
        static bool IsPrefab(FieldInfo f)
        {
            return f.Name.StartsWith("pf") && f.Name.Length > 2 && char.IsUpper(f.Name[2]) || f.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // A field of a game script's type whose object already stands in the scene (a page, a controller, a character)
        // refers to that object, which the code sets: it stays null. The game's UI parts (KUI*: rows, icons, the
        // header) and the engine's and NGUI's types are a prefab's own children. A scene-only type (a scene's controller) stays null too.
        static bool InScene(Type t)
        {
            return EngineSettings.SceneOnly.Contains(t) || t.Assembly != typeof(Object).Assembly && t.Assembly.GetName().Name != "Plugins"
                && !t.Name.StartsWith("KUI") && EngineLoop.Behaviours().Any(b => t.IsInstanceOfType(b) && !b.destroyed && b.go.inScene);
        }

        // True when T already stands on G's chain of placeholders, up to the root of the copy of one prefab.
        static bool OnPath(GameObject g, Type t)
        {
            for (Transform x = g.transform; x != null && x.go.placeholder; x = x.go.clone ? null : x.parent)
                if (x.go.components.Any(k => k.GetType() == t)) return true;
            return false;
        }
    }
}
