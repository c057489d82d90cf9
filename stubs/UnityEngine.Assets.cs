// Stands in for asset loading: asset bundles (UnityEngine.AssetBundle) and loading by address
// (UnityEngine.AddressableAssets.Addressables, with the handle from
// UnityEngine.ResourceManagement.AsyncOperations). Addresses are answered by the game stand-in's
// catalogue (RoR2.GameCatalogue), at once.
//
// A bundle here is a JSON text file that describes its assets:
//   { "assets": [ ASSET, ... ] }
//   ASSET:  { "type": TYPE, "name": NAME, MEMBER: VALUE, ... }
//           TYPE is a full type name, looked up in every loaded assembly (UnityEngine.TYPE
//           first, so engine types may go without their namespace). A "GameObject" asset is an
//           OBJECT tree (below); any other asset is made and each MEMBER sets the field or
//           property of that name (public or not). A Material also takes "shader" (a shader
//           name) and "properties"
//           ({ "_Name": number | [r, g, b, a] | {"asset": NAME} | null, ... }).
//   OBJECT: { "name": NAME, "active": true, "layer": 0,
//             "position": [x, y, z], "rotation": [x, y, z, w], "scale": [x, y, z],  (local)
//             "components": [ { "type": TYPE, MEMBER: VALUE, ... }, ... ],
//             "children": [ OBJECT, ... ] }
//           A "Transform" or "RectTransform" entry fills the object's own transform.
//   VALUE, read as the member's type: a number, string or bool; an enum by name or number;
//           Vector2/3/4, Quaternion and Color as arrays of numbers; a Matrix4x4 as 16 numbers,
//           row by row; arrays and List<T> as arrays of VALUEs; any other struct or class as an
//           object of its members; and references:
//           {"ref": "path/to/child"}: the object at that path of child names below the asset's
//             root ("" is the root itself), as a GameObject, its Transform, or the component of
//             the member's type on it; add "component": TYPE when the member's type is too wide
//             to say which;
//           {"asset": NAME}: another asset of the same bundle.
// GameObject assets are prefabs: they are built under HostLoop.PrefabRoot and never wake.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        // Null, with an error logged, when there is no such file.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                new BundleReader(bundle.assets).Read(document.RootElement.GetProperty("assets"));
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type) =>
            assets.FirstOrDefault(asset => type.IsInstanceOfType(asset) && string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase));
    }

    // Builds a bundle's assets from its description: first every object, then their members, so
    // references may point forward.
    sealed class BundleReader
    {
        readonly List<Object> assets;
        // Other assets' members first, then the components'.
        readonly List<(object target, JsonElement members, GameObject root)> fills = new List<(object, JsonElement, GameObject)>();
        int assetFills;

        internal BundleReader(List<Object> assets) { this.assets = assets; }

        internal void Read(JsonElement list)
        {
            foreach (JsonElement entry in list.EnumerateArray())
            {
                Type type = Resolve(entry.GetProperty("type").GetString());
                if (type == typeof(GameObject))
                {
                    assets.Add(Build(entry, HostLoop.PrefabRoot.transform, null));
                    continue;
                }
                var asset = (Object)Activator.CreateInstance(type, true);
                // Named at once, so references by name find it before its members are read.
                if (entry.TryGetProperty("name", out JsonElement name)) asset.name = name.GetString();
                assets.Add(asset);
                fills.Insert(assetFills++, (asset, entry, null));
            }
            foreach (var (target, members, root) in fills) Fill(target, members, root);
        }

        GameObject Build(JsonElement e, Transform parent, GameObject root)
        {
            JsonElement[] components = e.TryGetProperty("components", out JsonElement c) ? c.EnumerateArray().ToArray() : new JsonElement[0];
            bool rect = components.Any(component => Resolve(component.GetProperty("type").GetString()) == typeof(RectTransform));
            var go = new GameObject(e.GetProperty("name").GetString(), rect);
            root ??= go;
            // Placed under the inactive parent first, so nothing added below wakes.
            go.transform.Reparent(parent, false);
            if (e.TryGetProperty("active", out JsonElement active)) go.m_ActiveSelf = active.GetBoolean();
            if (e.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
            if (e.TryGetProperty("position", out JsonElement position)) go.transform.localPosition = (Vector3)Convert(position, typeof(Vector3), root);
            if (e.TryGetProperty("rotation", out JsonElement rotation)) go.transform.localRotation = (Quaternion)Convert(rotation, typeof(Quaternion), root);
            if (e.TryGetProperty("scale", out JsonElement scale)) go.transform.localScale = (Vector3)Convert(scale, typeof(Vector3), root);
            foreach (JsonElement component in components)
            {
                Type type = Resolve(component.GetProperty("type").GetString());
                Component target = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
                fills.Add((target, component, root));
            }
            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray()) Build(child, go.transform, root);
            return go;
        }

        void Fill(object target, JsonElement members, GameObject root)
        {
            foreach (JsonProperty member in members.EnumerateObject())
            {
                if (member.Name == "type") continue;
                if (target is Material material && member.Name == "properties")
                {
                    foreach (JsonProperty property in member.Value.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Number) material.SetFloat(property.Name, property.Value.GetSingle());
                        else if (property.Value.ValueKind == JsonValueKind.Array) material.SetColor(property.Name, (Color)Convert(property.Value, typeof(Color), root));
                        else material.SetTexture(property.Name, (Texture)Convert(property.Value, typeof(Texture), root));
                    }
                    continue;
                }
                MemberInfo info = Member(target.GetType(), member.Name)
                    ?? throw new InvalidDataException("No member " + member.Name + " on " + target.GetType().FullName + ".");
                if (info is FieldInfo field) field.SetValue(target, Convert(member.Value, field.FieldType, root));
                else ((PropertyInfo)info).SetValue(target, Convert(member.Value, ((PropertyInfo)info).PropertyType, root));
            }
        }

        static MemberInfo Member(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, flags);
                if (property != null && property.SetMethod != null) return property;
                FieldInfo field = t.GetField(name, flags);
                if (field != null) return field;
            }
            return null;
        }

        object Convert(JsonElement value, Type type, GameObject root)
        {
            if (value.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return value.GetString();
            if (type == typeof(bool)) return value.GetBoolean();
            if (type.IsEnum)
                return value.ValueKind == JsonValueKind.String ? Enum.Parse(type, value.GetString()) : Enum.ToObject(type, value.GetInt64());
            if (type.IsPrimitive) return System.Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
            if (type == typeof(Shader) && value.ValueKind == JsonValueKind.String) return Shader.Find(value.GetString());
            if (value.ValueKind == JsonValueKind.Array)
            {
                JsonElement[] items = value.EnumerateArray().ToArray();
                float F(int i) => i < items.Length ? items[i].GetSingle() : 0f;
                if (type == typeof(Vector2)) return new Vector2(F(0), F(1));
                if (type == typeof(Vector3)) return new Vector3(F(0), F(1), F(2));
                if (type == typeof(Vector4)) return new Vector4(F(0), F(1), F(2), F(3));
                if (type == typeof(Quaternion)) return new Quaternion(F(0), F(1), F(2), F(3));
                if (type == typeof(Color)) return new Color(F(0), F(1), F(2), items.Length > 3 ? F(3) : 1f);
                if (type == typeof(Matrix4x4))
                {
                    Matrix4x4 m = default;
                    for (int i = 0; i < 16; i++) m[i / 4, i % 4] = F(i);
                    return m;
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(type.GetElementType(), items.Length);
                    for (int i = 0; i < items.Length; i++) array.SetValue(Convert(items[i], type.GetElementType(), root), i);
                    return array;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (JsonElement item in items) list.Add(Convert(item, type.GetGenericArguments()[0], root));
                    return list;
                }
            }
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("asset", out JsonElement asset))
            {
                string name = asset.GetString();
                return assets.FirstOrDefault(a => type.IsInstanceOfType(a) && a.name == name)
                    ?? throw new InvalidDataException("No " + type.Name + " asset named " + name + ".");
            }
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("ref", out JsonElement reference))
            {
                string path = reference.GetString();
                Transform node = path.Length == 0 ? root.transform : root.transform.Find(path)
                    ?? throw new InvalidDataException("No object at " + path + " in " + root.name + ".");
                if (value.TryGetProperty("component", out JsonElement component)) return node.GetComponent(Resolve(component.GetString()));
                return typeof(Component).IsAssignableFrom(type) ? node.GetComponent(type) : node.gameObject;
            }
            if (value.ValueKind == JsonValueKind.Object)
            {
                object made = Activator.CreateInstance(type, true);
                Fill(made, value, root);
                return made;
            }
            throw new InvalidDataException("Cannot read " + value + " as " + type.FullName + ".");
        }

        static Type Resolve(string name)
        {
            foreach (string full in new[] { "UnityEngine." + name, name })
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type type = assembly.GetType(full);
                    if (type != null) return type;
                }
            throw new InvalidDataException("Unknown type " + name + ".");
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    // Loads finish at once; a coroutine that yields the handle goes on at the next step.
    public struct AsyncOperationHandle<TObject> : IPendingYield
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
        public bool IsDone => true;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject>((TObject)RoR2.GameCatalogue.Find(key.ToString(), typeof(TObject)));
    }
}
