// Stand-in for the Unity engine (not the real engine): assets in the player's Resources folder.
// An asset is the file <name>.json in UnityPlayer.ResourcesPath, read with Newtonsoft.Json into a
// new ScriptableObject the way the engine serializes one:
// - the fields serialized are the public ones and the [SerializeField] ones (an auto-property's
//   field is named <Name>k__BackingField), of the class and its bases; properties, readonly,
//   [NonSerialized] and other non-public fields are not; [JsonIgnore] and [JsonProperty] names do not
//   apply; a value stored under a field's [FormerlySerializedAs] name is read into the field;
// - a field typed as a ScriptableObject class holds a new asset of that class (the same rules
//   apply to plain [Serializable] classes); a field typed as an interface or an abstract class
//   needs "$type" with the concrete ScriptableObject class (full or short name);
// - an asset that several fields share is one object: "$id" on the one place that writes it out,
//   {"$ref": id} on the others (in any order in the file);
// - once the whole file is read, each new asset gets Awake, then OnEnable; the root asset is named
//   after the file. Each Load reads the file again into new assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        /// <summary>Null when the file does not exist or the type is not a ScriptableObject type.</summary>
        public static Object Load(string path, Type systemTypeInstance) =>
            Read(Path.Combine(UnityPlayer.ResourcesPath, path + ".json"), systemTypeInstance);

        /// <summary>Reads an asset file by the rules above (also used by the editor's AssetDatabase).</summary>
        internal static Object Read(string file, Type systemTypeInstance)
        {
            if (!File.Exists(file) || !typeof(ScriptableObject).IsAssignableFrom(systemTypeInstance)) return null;

            var resolver = new AssetContractResolver();
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ContractResolver = resolver,
                SerializationBinder = resolver,
                ReferenceResolverProvider = () => new AssetReferences(),
                TypeNameHandling = TypeNameHandling.Auto,
                MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
                ObjectCreationHandling = ObjectCreationHandling.Replace,
            });

            JObject json;
            using (var reader = new JsonTextReader(File.OpenText(file)) { DateParseHandling = DateParseHandling.None })
            {
                json = JObject.Load(reader);
            }

            var definitions = new Dictionary<string, JObject>();
            foreach (var definition in json.DescendantsAndSelf().OfType<JObject>().Where(o => o["$id"] != null))
                definitions[(string)definition["$id"]] = definition;
            DefineBeforeUse(json, definitions, new HashSet<string>());
            var asset = serializer.Deserialize(new JTokenReader(json), systemTypeInstance) as Object;
            if (asset is null) return null;
            if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileNameWithoutExtension(file);
            foreach (var created in resolver.Created) created.Enable();
            return asset;
        }

        /// <summary>
        /// The reader resolves a "$ref" only after its "$id": where a "$ref" comes first in the
        /// file, the asset written out under the "$id" moves there and a "$ref" takes its place.
        /// </summary>
        private static void DefineBeforeUse(JToken token, Dictionary<string, JObject> definitions, HashSet<string> defined)
        {
            if (token is JObject reference && reference["$ref"] != null)
            {
                var id = (string)reference["$ref"];
                if (defined.Contains(id) || !definitions.TryGetValue(id, out var definition)) return;
                definition.Replace(new JObject { ["$ref"] = id });
                reference.Replace(definition);
                token = definition;
            }

            if (token is JObject asset && asset["$id"] != null) defined.Add((string)asset["$id"]);
            foreach (var child in token.Children().ToArray()) DefineBeforeUse(child, definitions, defined);
        }

        /// <summary>Reads fields by the engine's rules and makes assets through ScriptableObject.</summary>
        internal sealed class AssetContractResolver : DefaultContractResolver, ISerializationBinder
        {
            /// <summary>The assets made while reading, in order.</summary>
            public readonly List<ScriptableObject> Created = new List<ScriptableObject>();

            private static bool UsesEngineRules(Type type) =>
                typeof(ScriptableObject).IsAssignableFrom(type) || type.IsDefined(typeof(SerializableAttribute), false);

            private static bool IsSerialized(FieldInfo field) =>
                (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && !field.IsInitOnly &&
                !field.IsDefined(typeof(NonSerializedAttribute), false) &&
                !typeof(Delegate).IsAssignableFrom(field.FieldType);

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                if (!UsesEngineRules(objectType)) return base.GetSerializableMembers(objectType);
                var fields = new List<MemberInfo>();
                for (var type = objectType; type != typeof(ScriptableObject) && type != typeof(object); type = type.BaseType)
                {
                    var declared = type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                  BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    fields.InsertRange(0, declared.Where(IsSerialized));
                }

                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (member is FieldInfo field && UsesEngineRules(field.DeclaringType))
                {
                    property.PropertyName = field.Name;
                    property.Ignored = false;
                    property.Readable = true;
                    property.Writable = true;
                }

                return property;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = base.CreateProperties(type, memberSerialization);
                if (!UsesEngineRules(type)) return properties;
                foreach (var property in properties.ToArray())
                {
                    var formerNames = property.AttributeProvider?.GetAttributes(typeof(FormerlySerializedAsAttribute), false);
                    foreach (FormerlySerializedAsAttribute former in formerNames ?? Array.Empty<Attribute>())
                    {
                        if (properties.Any(p => p.PropertyName == former.oldName)) continue;
                        properties.Add(new JsonProperty
                        {
                            PropertyName = former.oldName,
                            UnderlyingName = property.UnderlyingName,
                            PropertyType = property.PropertyType,
                            DeclaringType = property.DeclaringType,
                            ValueProvider = property.ValueProvider,
                            Readable = false,
                            Writable = true,
                        });
                    }
                }

                return properties;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (typeof(ScriptableObject).IsAssignableFrom(objectType) && !objectType.IsAbstract)
                {
                    contract.DefaultCreator = () =>
                    {
                        var asset = ScriptableObject.CreateWithoutMessages(objectType);
                        Created.Add(asset);
                        return asset;
                    };
                    contract.DefaultCreatorNonPublic = false;
                }

                return contract;
            }

            /// <summary>"$type" may name only a concrete ScriptableObject class, by full or short name.</summary>
            public Type BindToType(string assemblyName, string typeName)
            {
                var type = assemblyName == null ? null : Type.GetType($"{typeName}, {assemblyName}");
                if (type == null)
                {
                    var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(UnityPlayer.TypesOf).ToArray();
                    type = types.FirstOrDefault(t => t.FullName == typeName) ?? types.FirstOrDefault(t => t.Name == typeName);
                }

                if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
                    throw new JsonSerializationException($"\"$type\": \"{typeName}\" is not a concrete ScriptableObject class.");
                return type;
            }

            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.FullName;
            }
        }

        /// <summary>The "$id"s read so far; a "$ref" must name one of them.</summary>
        private sealed class AssetReferences : IReferenceResolver
        {
            private readonly Dictionary<string, object> _assets = new Dictionary<string, object>();

            public void AddReference(object context, string reference, object value)
            {
                if (!_assets.TryAdd(reference, value))
                    throw new JsonSerializationException($"\"$id\": \"{reference}\" is used twice.");
            }

            public object ResolveReference(object context, string reference) =>
                _assets.TryGetValue(reference, out var value)
                    ? value
                    : throw new JsonSerializationException($"\"$ref\": \"{reference}\" names no \"$id\".");

            public bool IsReferenced(object context, object value) => false;

            public string GetReference(object context, object value) => throw new NotSupportedException("Assets are only read.");
        }
    }
}
