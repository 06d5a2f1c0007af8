// Stand-in for the Unity engine: the game objects, components and asset bundles that the plug-in
// and the start use, with no scene, rendering or real asset format behind them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // Creates the component and at once calls its Awake, private or not, as the engine does.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    // A bundle here is text, one prefab a line: its name, then its components, each a word
    // "Type" or "Type.field=value".
    public class AssetBundle
    {
        private readonly Dictionary<string, string[]> prefabs = new Dictionary<string, string[]>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                    {
                        bundle.prefabs[words[0]] = words.Skip(1).ToArray();
                    }
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!prefabs.TryGetValue(name, out var components))
            {
                return null;
            }
            var prefab = new GameObject(name);
            foreach (var word in components)
            {
                var parts = word.Split(new[] { '.', '=' }, 3);
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(parts[0])).First(t => t != null);
                var component = prefab.AddComponent(type);
                if (parts.Length == 3)
                {
                    var field = type.GetField(parts[1]);
                    field.SetValue(component, Convert.ChangeType(parts[2], field.FieldType));
                }
            }
            return prefab as T;
        }
    }
}
