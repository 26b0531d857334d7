/*
 * Builds the protobuf-net RuntimeTypeModel used by GameSerializer by reflecting over the assembly
 * that contains Universe, without relying on protobuf attributes. Build first registers
 * [GameStaticData] types as key-only surrogates. It then collects [GameData] types sorted by their
 * order value, appends a fixed set of closed generic types and the Unity vector surrogates, and
 * hands the list to ParseTypes. ParseTypes adds each type with numbered fields, pulls in missing
 * base classes until none remain, and links each [GameData] type to its base as a subtype. The
 * model is compiled in place and only then published to GameSerializer.Model.
 */
namespace Backend.Core
{
	using ProtoBuf;
	using ProtoBuf.Meta;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using UnityEngine;

	[GameData]
	public class StringPacket : Packet
	{
		public string message;

		/// <summary>
		/// Kept for deserialization: AddType sets UseConstructor, so the model creates instances
		/// through this constructor before filling fields.
		/// </summary>
		public StringPacket()
		{
		}

		/// <summary>
		/// Used when sending; message is the only declared field, so AddType gives it tag 1 in this
		/// type's model entry.
		/// </summary>
		public StringPacket(string message) : base(PacketType.StringPacket)
		{
			this.message = message;
		}
	}

	[GameData]
	public class PacketRequestChecksum : Packet
	{
		/// <summary>
		/// Declares no fields, so its model entry has no members of its own; it differs from other
		/// packets only by the subtype tag AddAsSubType gives it.
		/// </summary>
		public PacketRequestChecksum()
		{
		}
	}

	[GameData]
	public class PacketChecksum : Packet
	{
		public PacketChecksum()
		{
		}
	}

	[GameData]
	public class PacketSync : Packet
	{
		/// <summary>
		/// Registered as a reference member: a byte array is a class with no generic arguments, and
		/// byte is not a static-data type, so AddType reaches its final branch and sets AsReference
		/// and SupportNull.
		/// </summary>
		public byte[] data;

		public PacketSync()
		{
		}

		public PacketSync(byte[] data) : base(PacketType.Sync)
		{
			this.data = data;
		}
	}

    public static class ProtoBufModelBuilder
    {
        /// <summary>
        /// Filled by AddGameStaticDataType; AddType checks it so that these types, arrays of them
        /// and generics over them are written by value rather than as references, so it must be
        /// complete before any AddType call.
        /// </summary>
        static List<Type> staticDataSurrogateTypes = new List<Type>();

        /// <summary>
        /// Assigned at the start of Build, before any registration, and copied to
        /// GameSerializer.Model only after CompileInPlace succeeds.
        /// </summary>
        static RuntimeTypeModel Model;

        /// <summary>
        /// Reports only that Build has created Model; it does not tell whether the later steps of
        /// Build completed.
        /// </summary>
        public static bool IsBuilded()
        {
            return Model != null;
        }

        /// <summary>
        /// Returns the first public method marked with the attribute, or null; GetMethods returns
        /// public methods only, inherited ones included, so a non-public callback is not found. The
        /// two methods below search the same way.
        /// </summary>
        private static MethodInfo GetPostDeserializeMethod(Type type)
        {
            MethodInfo[] methods = type.GetMethods();
            if (methods == null)
                return null;

            foreach (MethodInfo m in methods)
            {
                if (m.GetCustomAttributes(typeof(GameDataPostDeserializeCallback), false).Length > 0)
                {
                    return m;
                }
            }

            return null;
        }

        private static MethodInfo GetPreSerializeMethod(Type type)
        {
            MethodInfo[] methods = type.GetMethods();
            if (methods == null)
                return null;

            foreach (MethodInfo m in methods)
            {
                if (m.GetCustomAttributes(typeof(GameDataPreSerializeCallback), false).Length > 0)
                {
                    return m;
                }
            }

            return null;
        }

        private static MethodInfo GetPostSerializeMethod(Type type)
        {
            MethodInfo[] methods = type.GetMethods();
            if (methods == null)
                return null;

            foreach (MethodInfo m in methods)
            {
                if (m.GetCustomAttributes(typeof(GameDataPostSerializeCallback), false).Length > 0)
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Registers one type with default behaviour off, so only the fields added here are
        /// serialized. Declared instance fields, public or not, get tags 1, 2, 3 in the order
        /// reflection returns them, skipping [ProtoIgnore] and [NonSerialized] fields. Adding,
        /// removing or reordering a field therefore shifts the tags of the fields after it.
        /// </summary>
        private static MetaType AddType(Type type)
        {
            MetaType mt = Model.Add(type, false);
            SetCallbacks(mt, type);

            if (type.IsClass || type.IsInterface)
                mt.AsReferenceDefault = true;

            // Enumerations not need to be treated like others
            if (type.IsEnum)
                return mt;

            // the instances are crated using a constructor
            mt.UseConstructor = true;

            int idx = 1;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (field.GetCustomAttributes(typeof(ProtoIgnoreAttribute), false).Length > 0)
                    continue;

                if (field.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length > 0)
                    continue;

                try
                {
                    // idx is incremented before AddField runs, so a field whose registration
                    // throws still uses up its number.
                    var valueMember = mt.AddField(idx++, field.Name);

                    if (field.FieldType == typeof(object))
                    {
                        // handle dynamic types (object type)
                        valueMember.DynamicType = true;
                        valueMember.AsReference = false;
                        valueMember.SupportNull = true;
                        continue;
                    }


                    Type[] genericTypes = field.FieldType.GetGenericArguments();
                    // Dictionaries are recognized by FullName text. isGenericList only means that
                    // the first generic argument is a class: List<Fleet> qualifies, List<int> does
                    // not.
                    bool isDictionary = field.FieldType.FullName.Contains("Generic.Dictionary");
                    bool isString = field.FieldType == typeof(string);
                    bool isGenericList = genericTypes.Length > 0 && genericTypes[0].IsClass;

                    if (isDictionary)
                    {
                        // don't serialize as reference
                        valueMember.AsReference = false;
                    }
                    else if (!field.FieldType.IsValueType && !field.FieldType.IsEnum && !isDictionary && field.FieldType.IsClass && !isString)
                    {
                        // Generic classes whose first argument is not a class keep the default
                        // settings the member got from AddField.
                        if (field.FieldType.IsGenericType && !isGenericList)
                            continue;

                        // Static-data values travel as their key through the surrogate, so
                        // reference tracking is turned off for them, for generics over them and
                        // for arrays of them.
                        if (staticDataSurrogateTypes.Contains(field.FieldType))
                        {
                            valueMember.AsReference = false;
                        }
                        else if (genericTypes.Length > 0)
                        {
                            bool ignoreReference = false;
                            // One static-data type among the generic arguments is enough to turn
                            // tracking off for the whole member.
                            foreach (Type gt in genericTypes)
                            {
                                if (field.FieldType.IsGenericType && staticDataSurrogateTypes.Contains(gt))
                                {
                                    ignoreReference = true;
                                    break;
                                }
                            }

                            if (ignoreReference)
                                valueMember.AsReference = false;
                            else
                            {
                                valueMember.AsReference = true;
                                valueMember.SupportNull = true;
                            }
                        }
                        else if (field.FieldType.IsArray && staticDataSurrogateTypes.Contains(field.FieldType.GetElementType()))
                        {
                            valueMember.AsReference = false;
                        }
                        else
                        {
                            // Other class members, arrays included, are tracked as references and
                            // may be null.
                            valueMember.AsReference = true;
                            valueMember.SupportNull = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing field is logged and skipped; the rest of the type is still
                    // registered.
                    Debug.LogError("Serializer: error while adding field " + field.Name + " type " + type + " : " + e.Message);
                }
            }

            return mt;
        }

        /// <summary>
        /// Links a type to its direct base as a subtype; static-data types and types deriving
        /// straight from object are left alone. Model[t] expects t to be defined already, which
        /// ParseTypes ensures by adding every type first.
        /// </summary>
        private static void ParseSubTypes(Type t)
        {
            if (staticDataSurrogateTypes.Contains(t))
                return;

            MetaType mt = Model[t];

            if ((t.IsClass || t.IsInterface) && t.BaseType != typeof(object) && t.BaseType != null)
                AddAsSubType(t.BaseType, mt.Type);
        }

        private static void SetCallbacks(MetaType mt, Type type)
        {
            var preSerializeMethod = GetPreSerializeMethod(type);
            var postSerializeMethod = GetPostSerializeMethod(type);
            var postDeserializeMethod = GetPostDeserializeMethod(type);
            mt.SetCallbacks(preSerializeMethod, postSerializeMethod, null, postDeserializeMethod);
        }

        private static void AddAsSubType(Type baseType, Type derivedType)
        {
            if (baseType.IsEnum)
                return;

            if (!Model.IsDefined(baseType))
                throw new InvalidOperationException("Type not defined : " + baseType + " ( derived = " + derivedType + " )");

            MetaType mtBase = Model[baseType];
            // Subtype tags start at 1000 and follow registration order: the first subtype added to
            // a base gets 1000, the second 1001. The order in which ParseTypes links types
            // therefore decides each tag, and the offset keeps these tags apart from field tags,
            // which count up from 1.
            int id = mtBase.GetSubtypes().Length + 1000;

            MetaType derived = mtBase.AddSubType(id, derivedType);
            // Callbacks and the reference default are applied to the MetaType returned by
            // AddSubType as well as in AddType.
            SetCallbacks(derived, derivedType);
            if ((derivedType.IsClass || derivedType.IsInterface))
                derived.AsReferenceDefault = true;
        }

        /// <summary>
        /// Adds t's base class when that base is neither object nor already in the model, and
        /// returns it so the caller can walk further up; otherwise returns null.
        /// </summary>
        private static Type AddBaseType(Type t)
        {
            if (t.IsClass && t.BaseType != null && t.BaseType != typeof(object) && !Model.IsDefined(t.BaseType))
            {
                AddType(t.BaseType);
                return t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Pairs a type with its [GameData] order so lists can be sorted by that value.
        /// </summary>
        class OrderedTypes
        {
            public Type type;
            public int order;

            public OrderedTypes(Type type, int order)
            {
                this.type = type;
                this.order = order;
            }
        };

        private static void ParseTypes(List<Type> types)
        {
            foreach (Type t in types)
                AddType(t);

            // Repeats until a pass adds no base, filling one level per pass: for C : B : A with
            // only C listed, B is added on the first pass and A on the second. The list is copied
            // because it grows during the pass.
            bool added = true;
            while (added)
            {
                added = false;
                List<Type> typesCopy = new List<Type>(types);
                foreach (Type t in typesCopy)
                {
                    Type tb = AddBaseType(t);
                    if (tb != null)
                    {
                        // A base without [GameData] is still registered, but it is never linked to
                        // its own base, because only [GameData] types reach ParseSubTypes.
                        if (tb.GetCustomAttributes(typeof(GameDataAttribute), false).Length == 0)
                            Client.LogWarning("Type " + t + " uses basetype " + tb + " which is not serializable [GameData].");
                        types.Add(tb);
                        added = true;
                    }
                }
            }

            var orderedList = new List<OrderedTypes>();
            foreach (Type t in types)
            {
                if (t.GetCustomAttributes(typeof(GameDataAttribute), false).Length > 0)
                {
                    GameDataAttribute gameDataAttrib = t.GetCustomAttributes(typeof(GameDataAttribute), false)[0] as GameDataAttribute;
                    orderedList.Add(new OrderedTypes(t, gameDataAttrib.order));
                }
            }

            // OrderBy is stable, so types with equal order keep their list order; this order fixes
            // the subtype tags assigned in AddAsSubType.
            var orderedTypes = orderedList.OrderBy(m => m.order).Select(m => m.type).ToList();
            foreach (Type t in orderedTypes)
            {
                ParseSubTypes(t);
            }
        }

        /// <summary>
        /// Makes a static-data type travel as its key. SerializedDataSurrogate&lt;T&gt; carries key
        /// as field 1, and the conversion back goes through SerializedData&lt;T&gt;.Get, so the
        /// receiver resolves the key against its own data.
        /// </summary>
        private static void AddGameStaticDataType(Type t)
        {
            staticDataSurrogateTypes.Add(t);
            Type surrogateType = typeof(SerializedDataSurrogate<>).MakeGenericType(t);
            var mt = Model.Add(surrogateType, true);
            mt.AddField(1, "key");

            mt = Model.Add(t, false);
            mt.AddField(2, "key");
            mt.SetSurrogate(surrogateType);
        }

        /// <summary>
        /// Closed generic constructions are not returned by the assembly scan, so these are listed
        /// by hand and appended after the sorted [GameData] types.
        /// </summary>
        private static void GenerateAdditionalTypes(ref List<Type> types)
        {
            types.Add(typeof(ID<ObjectBase>));
            types.Add(typeof(ID<Backend.Galaxy.Star>));
            types.Add(typeof(ID<Backend.Galaxy.Planet>));
            types.Add(typeof(ID<Backend.Civilizations.Civilization>));
            types.Add(typeof(ID<Backend.Fleets.Fleet>));
            types.Add(typeof(Dictionary<int, Player>));
            types.Add(typeof(List<Backend.Fleets.Split>));
            types.Add(typeof(List<Backend.AI.AIPlayerBase>));
            types.Add(typeof(List<Backend.Diplomacy.DealItem>));
        }

        /// <summary>
        /// Unity's Vector2 and Vector3 are written through the surrogate structs, whose implicit
        /// conversions copy the components.
        /// </summary>
        private static void GenerateSurrogates()
        {
            MetaType mt = Model.Add(typeof(Vector2), false);
            mt.AddField(1, "x");
            mt.AddField(2, "y");
            mt.SetSurrogate(typeof(Vector2Surrogate));

            mt = Model.Add(typeof(Vector3), false);
            mt.AddField(1, "x");
            mt.AddField(2, "y");
            mt.AddField(3, "z");
            mt.SetSurrogate(typeof(Vector3Surrogate));
        }

        public static void Build()
        {
            try
            {
                Model = TypeModel.Create();

                // Static-data types are registered before anything else so that
                // staticDataSurrogateTypes is complete when AddType classifies fields.
                foreach (Type t in Assembly.GetAssembly(typeof(Universe)).GetTypes())
                {
                    if (t.GetCustomAttributes(typeof(GameStaticDataAttribute), false).Length > 0)
                    {
                        AddGameStaticDataType(t);
                    }
                }

                List<Type> types = new List<Type>();
                var orderedList = new List<OrderedTypes>();

                foreach (Type t in Assembly.GetAssembly(typeof(Universe)).GetTypes())
                {
                    // Open generic definitions are skipped because they cannot be added to the
                    // model.
                    if (!t.IsGenericTypeDefinition && t.GetCustomAttributes(typeof(GameDataAttribute), false).Length > 0)
                    {
                        GameDataAttribute gameDataAttrib = t.GetCustomAttributes(typeof(GameDataAttribute), false)[0] as GameDataAttribute;
                        orderedList.Add(new OrderedTypes(t, gameDataAttrib.order));
                    }
                }

                types = orderedList.OrderBy(m => m.order).Select(m => m.type).ToList();

                // Generate additional types before generating surrogate for built in types
                GenerateAdditionalTypes(ref types);

                GenerateSurrogates();

                ParseTypes(types);

                Model.CompileInPlace();
            }
            catch (Exception e)
            {
                // Any failure is logged and rethrown as an InvalidOperationException that carries
                // only the message, and GameSerializer.Model is left unassigned.
                UnityEngine.Debug.LogError("Failed to create serializer model: " + e.Message);
                throw new InvalidOperationException("Failed to create serializer model: " + e.Message);
            }

            GameSerializer.Model = Model;
        }
    }

    public class SerializedDataSurrogate<T> where T : SerializedData<T>, new()
    {
        public string key;

        public SerializedDataSurrogate()
        {
        }

        public SerializedDataSurrogate(string key)
        {
            this.key = key;
        }

        /// <summary>
        /// Converts back from the wire: a null surrogate or null key yields default(T); otherwise
        /// the instance is looked up by key.
        /// </summary>
        public static implicit operator T(SerializedDataSurrogate<T> data)
        {
            if (data == null || data.key == null)
                return default(T);

            return SerializedData<T>.Get(data.key);
        }

        /// <summary>
        /// A null value, or one without a key, is written as a null surrogate.
        /// </summary>
        public static implicit operator SerializedDataSurrogate<T>(T data)
        {
            if (data == null || data.key == null)
                return null;

            return new SerializedDataSurrogate<T>(data.key);
        }
    }

    public struct Vector2Surrogate
    {
        public float x;
        public float y;

        public Vector2Surrogate(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2Surrogate(Vector2 value)
        {
            return new Vector2Surrogate(value.x, value.y);
        }
        public static implicit operator Vector2(Vector2Surrogate value)
        {
            return new Vector2(value.x, value.y);
        }
    }

    public struct Vector3Surrogate
    {
        public float x;
        public float y;
        public float z;

        public Vector3Surrogate(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector3Surrogate(Vector3 value)
        {
            return new Vector3Surrogate(value.x, value.y, value.z);
        }
        public static implicit operator Vector3(Vector3Surrogate value)
        {
            return new Vector3(value.x, value.y, value.z);
        }
    }
}
