// Stand-in for Unity's AssetBundle and Resources: not Unity. A bundle here is a YAML text read from
// a stream: its mixers (name: [groups]) and its prefabs (name: {Component: {field: value}}), each
// component found by type name and its fields set by reflection. The prefabs are assets: their
// components wake only in the copies that Object.Instantiate makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;
using YamlDotNet.RepresentationModel;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> _assets = new();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            YamlStream yaml = new();
            // The reader disposes the stream once it has been read, while Unity leaves the stream
            // to the caller, who must keep it open while the bundle is in use.
            using (StreamReader reader = new(stream)) yaml.Load(reader);
            YamlMappingNode root = (YamlMappingNode)yaml.Documents[0].RootNode;

            AssetBundle bundle = new();
            List<AudioMixer> mixers = new();
            if (root.Children.TryGetValue(new YamlScalarNode("mixers"), out YamlNode mixerNodes))
                foreach (var (mixerName, groups) in ((YamlMappingNode)mixerNodes).Children)
                    mixers.Add(new AudioMixer(mixerName.ToString(), ((YamlSequenceNode)groups).Select(g => g.ToString()).ToArray()));
            bundle._assets.AddRange(mixers);

            // Text that is not such YAML, or has no prefabs key, throws here, while Unity's loader
            // gives null for data it cannot read.
            foreach (var (prefabName, componentNodes) in ((YamlMappingNode)root.Children[new YamlScalarNode("prefabs")]).Children)
            {
                GameObject prefab = new(prefabName.ToString(), true);
                foreach (var (typeName, fields) in ((YamlMappingNode)componentNodes).Children)
                {
                    Component component = prefab.AddComponent(FindComponentType(typeName.ToString()));
                    foreach (var (field, value) in ((YamlMappingNode)fields).Children)
                        SetMember(component, field.ToString(), value.ToString(), mixers);
                }
                bundle._assets.Add(prefab);
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => _assets.OfType<T>().FirstOrDefault(a => a.name == name);

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();

        private static Type FindComponentType(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t))
            ?? throw new InvalidDataException($"Unknown component type {typeName} in asset bundle");

        private static void SetMember(Component component, string memberName, string text, List<AudioMixer> mixers)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = component.GetType().GetField(memberName, flags);
            PropertyInfo property = field == null ? component.GetType().GetProperty(memberName, flags) : null;
            Type type = field?.FieldType ?? property?.PropertyType
                ?? throw new InvalidDataException($"{component.GetType().Name} has no member {memberName}");

            object value;
            if (type == typeof(AudioMixerGroup))
            {
                string[] path = text.Split('/');
                value = mixers.First(m => m.name == path[0]).FindMatchingGroups(path[1]).First();
            }
            else if (type.IsEnum) value = Enum.Parse(type, text);
            else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

            if (field != null) field.SetValue(component, value);
            else property.SetValue(component, value);
        }
    }

    public static class Resources
    {
        /// <summary>Every object not destroyed, assets included, of the type.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => !o.destroyed).ToArray();
    }
}
