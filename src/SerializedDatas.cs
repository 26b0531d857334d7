using Backend;
using QiHe.Yaml.Grammar;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Interface so there does not always need to be a relationship between serialize and data class
/// </summary>
public interface ISerializedData
{

}

/// <summary>
/// Data object that can be serialized.
/// Checks for any possible yaml fields of class DataType, that can be serialized.
/// Each entry in the yaml file to an instance of DataClass in RAM depending on the seriealized variables they are filled in..
/// </summary>
/// <typeparam name="DataType"></typeparam>
public class SerializedData<DataType> : ISerializedData where DataType : SerializedData<DataType>, new()
{
    /// <summary>
    /// Unique lookup name of this record; also the only field used by Equals and GetHashCode, so
    /// two records of the same type with the same key compare equal.
    /// </summary>
    public string key;
    public int dataID;
    /// <summary>
    /// Field name to display text for every value the data file actually changed; the GetStats and
    /// GetTacticalStats methods read only from here. Reference values end in '&amp;' so EnrichText
    /// can tell them apart.
    /// </summary>
    protected Dictionary<string, string> modifiedValues = new Dictionary<string, string>();


    public SerializedData()
    {
    }


    /// <summary>
    /// Shared by all records of one DataType (one table per closed generic type). A later stub with
    /// the same key replaces the earlier entry.
    /// </summary>
    protected static Dictionary<string, DataType> hashTable = new Dictionary<string, DataType>();   // Dictionary to all instances of DataClass
    public static int globalDataID = 0;


    /// <summary>
    /// Uses Refelction to find fields in DataClass to fill with deserialized values
    /// </summary>
    /// <param name="source"></param>
    public void DeSerializeMapping(Mapping source)
    {
        if (source == null)
        {
            Debug.LogError("Unable to deserialize null mapping"); 
            return;
        }

        // Runs before any field is set, so overrides see the record still at its defaults.
        PreDeSerializeMapping();

        // Loop through each entry in the DataObject in the Dictionary with specified key (string)
        // And call the reflection method to assign class fields based on yaml fields
        foreach (MappingEntry entry in source.Entries)
        {
            // A bad entry is logged and skipped, so one malformed value never stops the remaining
            // fields of this record from loading.
            try
            {
                DeSerializeMappingEntry(entry);
            }
            catch(Exception e)
            {
                Debug.LogError("Error parsing " + GetType().ToString() + ". Key '" + key + "' on Variable '" + entry.Key + "' with value '" + entry.Value + "'.");
                Debug.LogException(e);
            }
        }

        // Runs after every entry, including failed ones, so overrides may see partly filled
        // fields.
        PostDeSerializeMapping();
    }

    public virtual void PreDeSerializeMapping()
    {

    }

    public virtual void PostDeSerializeMapping()
    {

    }

    /// <summary>
    /// For one entry <>Key, Value</> the field of this class with the given EntryKey is looked up.
    /// The value is parsed according to the field type and set.
    /// </summary>
    /// <param name="entry"></param>
    public virtual void DeSerializeMappingEntry(MappingEntry entry)
    {

        string varName = null;
        object varValue = null;

        // The key must be a scalar; any other key node throws here and is caught and logged by
        // DeSerializeMapping.
        varName = ((Scalar)entry.Key).Text;

        // Non-scalar values pass null text; only sequences and references to other data types
        // still produce a value.
        varValue = HandleParsing(entry, varName, entry.Value is Scalar ?((Scalar)entry.Value).Text : null);
        
        // A null result leaves the field at its default and records nothing in modifiedValues.
        if (varValue != null)
        {
            // Full reflection approach. 
            FieldInfo field = GetType().GetField(varName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            // Makes sure the Field is defined in this particualr DataClass instance.
            // It will assing the value to the desired Var
            if (field != null)
            {
                // Converts to the declared field type; a value that cannot convert throws before
                // the field or modifiedValues change.
                object convertedValue = Convert.ChangeType(varValue, field.FieldType);
                object v = field.GetValue(this);

                // --------------------------------------------------------------
                // Modified Values Stuff from here
                if ( varValue is IList && ((varValue as IList).Count > 0) && (varValue as IList)[0] is ISerializedData)   // Saves in Yaml File like: [name1, name2]
                {   // In this case it has to be an arra
                    IList objectList = (varValue as IList);

                    string objectStringBuilding = string.Empty;
                    for(int i = 0; i < objectList.Count; i++)
                    {
                        // Every list element must declare a field called "name"; otherwise
                        // nameField is null and this throws.
                        FieldInfo nameField = objectList[i].GetType().GetField("name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                        objectStringBuilding += nameField.GetValue(objectList[i]) + "&";
                    }

                    modifiedValues[varName] = objectStringBuilding;
                }
                else if ( varValue is ISerializedData == true )                // If a custom type class this applies
                {
                    FieldInfo nameField = varValue.GetType().GetField("name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

                    // if the Value it holds is not null
                    if (nameField != null)
                    {
                        modifiedValues[varName] = nameField.GetValue(varValue) + "&";
                    }
                }
                else if (v != null)
                {
                    // Plain values are kept only when they differ from the field's current default
                    // in text form, e.g. default 0 and file value 5 stores "5", file value 0
                    // stores nothing.
                    if (v.ToString() != convertedValue.ToString())
                    {
                        modifiedValues[varName] = varValue.ToString();
                    }
                }
                // -------------------------------------------------------------- 


                field.SetValue(this, convertedValue);
            }
            else
            {
                // Unknown names are only logged, so misspelled keys in the data file never stop
                // loading.
                Debug.LogError("Error, property " + varName + " not defined as member of Class " + ToString());
            }
        }
    }

    /// <summary>
    /// Handles Parsing and In the SetValueFunc passes the correct parsed Value to be set.
    /// </summary>
    /// <param name="entry"></param>
    public virtual object HandleParsing(MappingEntry entry, string varName, string varValue)
    { 

        // Reflection based solution to the parsing problem 
        FieldInfo field = GetType().GetField(varName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);


        // Handle Array for ints, floats and strings
        if (field.FieldType == typeof(int[]))
        {
            // Sequence branches cast entry.Value straight to Sequence; a scalar under an
            // array-typed field throws an InvalidCastException.
            return ((Sequence)entry.Value).Entries.Select(e => Int32.Parse(e.ToString())).ToArray();
        }

        if (field.FieldType == typeof(float[]))
        {
            return ((Sequence)entry.Value).Entries.Select(e => Utils.ParseFloat(e.ToString())).ToArray();
        }

        if (field.FieldType == typeof(string[]))
        {
            return ((Sequence)entry.Value).Entries.Select(e => e.ToString()).ToArray();
        }

        if (field.FieldType == typeof(List<int>))
        {
            return ((Sequence)entry.Value).Entries.Select(e => Int32.Parse(e.ToString())).ToList();
        }

        if (field.FieldType == typeof(List<float>))
        {
            return ((Sequence)entry.Value).Entries.Select(e => Utils.ParseFloat(e.ToString())).ToList();
        }

        if (field.FieldType == typeof(List<string>))
        {
            return ((Sequence)entry.Value).Entries.Select(e => e.ToString()).ToList();
        }



        // ------------------------------------------------------------------
        // this method is only accessed on DataType fields that are any klass of ISerializedData (or sub-klass)
        // Finding a specific element of the ISerializedData sub-klass, by using their .Get("DataName")
        if ( typeof(ISerializedData).IsAssignableFrom(field.FieldType) )
        {
            // Looks up the target type's static Get, so the referenced key must already exist in
            // that type's table; an unknown key logs and yields null.
            MethodInfo method = field.FieldType.GetMethod("Get", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
            object result = method.Invoke(this, new object[] { varValue });
            return Convert.ChangeType(result, field.FieldType);
        }


        // If in the Data file it defines a $VAR_NAME, make the value be the var only
        // e.g. (weaponDamage = 10; colorSpeed = {$definedVarWeaponDamage, $definedVarColorSpeed} ) 
        // when parsing this particular line, the value will only contain 'definedVarColor' for the colorSpeed Colors
        if (varValue != null && varValue.Length > 0 && varValue[0] == '$')
        {
            // Only the leading '$' is removed; the rest is returned unchanged as a variable name.
            varValue = varValue.Substring(1);
        }

        return varValue;
    }

    // These functions are used by the GetStatsFunctions!
    public virtual List<string> GetStats()
    {
        List<string> all = new List<string>();

        foreach (string sv_key in modifiedValues.Keys)
        {
            // Internal flag, never shown as a tooltip line.
            if (sv_key == "forceAutoUpgrade")
                continue;

            string label_key = "TOOLTIP_STAT_LINKS_" + sv_key;
            if (Localization.Get().HasKey(label_key))
            {
                bool boolValue;
                // For these two flags a false value is hidden; true is shown like any other stat.
                if (sv_key == "empireUnique" || sv_key == "systemUnique")
                {
                    if (bool.TryParse(modifiedValues[sv_key], out boolValue) && boolValue == false)
                        continue;
                }

                // A zero value is never listed.
                if (modifiedValues[sv_key].Equals("0") == false)
                    all.Add(EnrichText(label_key, modifiedValues[sv_key]));
            }
            else
            {
                // Falls back to a label named after this record's key, for types whose single stat
                // has no generic label.
                label_key = "TOOLTIP_STAT_LINKS_" + this.key;
                if (Localization.Get().HasKey(label_key))
                {
                    if (modifiedValues[sv_key].Equals("0") == false)
                        all.Add(EnrichText(label_key, modifiedValues[sv_key]));
                }
            }
        }

        return all;
    }

    public virtual List<string> GetTacticalStats(bool fullInfo, Backend.Fleets.WeaponSlot slot)
    {
        List<string> lst = new List<string>();

        foreach (string sv_key in modifiedValues.Keys)
        {
            // Without fullInfo, cost, description and facing are hidden; size and
            // maxAngularVelocity are always hidden, whatever fullInfo is.
            if (!fullInfo && (sv_key == "cost" || sv_key == "description" || sv_key == "facing") || (sv_key == "size" || sv_key == "maxAngularVelocity"))
                continue;

            // maxDamage shares the damage label.
            string label_key = sv_key;
            if (label_key == "maxDamage")
                label_key = "damage";

            string key = "TOOLTIP_STAT_LINKS_" + label_key;
            string value = modifiedValues[sv_key];
            if (!Localization.Get().HasKey(key))
            {
                key = "TOOLTIP_STAT_LINKS_" + this.key;
                if (!Localization.Get().HasKey(key))
                    continue;
            }

            // Weapon values come from the slot, not from the data file, so they include its
            // modifiers. slot must be non-null whenever one of these keys is reached.
            if (key == "TOOLTIP_STAT_LINKS_damage")
            {
                float f = slot.DamageMax;
                value = f.ToString("0.##");
            }
            else if (key == "TOOLTIP_STAT_LINKS_tacticalCooldown")
            {
                float f = slot.Cooldown;
                value = f.ToString("0.#");
            }
            else if (key == "TOOLTIP_STAT_LINKS_armorPenetration")
            {
                float f = slot.ArmorPenetration;
                value = f.ToString("0");
            }
            else if (key == "TOOLTIP_STAT_LINKS_range")
            {
                float f = slot.Range;
                value = f.ToString("0");
            }
            else if (key == "TOOLTIP_STAT_LINKS_weaponHp" && slot.IsHeavyArmored())
            {
                // Stored hp scaled by the heavy-armor factor, e.g. "100" times 1.5 shows "150".
                float f = (float)Convert.ToDouble(value) * SerializedData<Backend.Fleets.ShipModuleModType>.Get("modifier_heavy_armor").armorFactor;
                value = f.ToString("0.#");
            }
            else if (key == "TOOLTIP_STAT_LINKS_cost")
            {
                float costFactor = slot.GetCostFactor();
                // Left as the raw file text when the factor is exactly 1.
                if (costFactor != 1)
                {
                    float f = (float)Convert.ToDouble(value) * costFactor;
                    value = f.ToString("0.##");
                }
            }

            lst.Add(EnrichText(key, value));
        }

        // Modifier lines are added even if the data file changed none of these fields.
        if (slot != null)
        {
            if (slot.HasAccuracyFactor())
            {
                float f = slot.Accuracy;
                string value = f.ToString("0.##");
                lst.Add(EnrichText("TOOLTIP_STAT_LINKS_accuracyFactor", value));
            }
            if (slot.IsFast())
            {
                float f = SerializedData<Backend.Fleets.ShipModuleModType>.Get("modifier_fast").speedFactor;
                string value = f.ToString("0.#");
                lst.Add(EnrichText("TOOLTIP_STAT_LINKS_travelSpeed", value));
            }
            if (slot.IsMIRV())
            {
                int i = SerializedData<Backend.Fleets.ShipModuleModType>.Get("modifier_mirv").mirvFragCount;
                string value = i.ToString();
                lst.Add(EnrichText("TOOLTIP_STAT_LINKS_mirvFragCount", value));
            }
            if (slot.IsECCM())
            {
                float f = SerializedData<Backend.Fleets.ShipModuleModType>.Get("modifier_eccm").jamResistFactor;
                string value = f.ToString("0.##");
                lst.Add(EnrichText("TOOLTIP_STAT_LINKS_jamResistFactor", value));
            }
            if (slot.IsEnveloping())
            {
                float f = SerializedData<Backend.Fleets.ShipModuleModType>.Get("modifier_enveloping").shieldDamage;
                string value = f.ToString("0.##");
                lst.Add(EnrichText("TOOLTIP_STAT_LINKS_shieldDamage", value));
            }
        }

        return lst;
    }

    public virtual List<string> GetTacticalStats(bool fullInfo = true)
    {
        List<string> lst = new List<string>();

        foreach (string sv_key in modifiedValues.Keys)
        {
            // Unlike the slot overload, only size is always hidden here.
            if (!fullInfo && (sv_key == "cost" || sv_key == "description" || sv_key == "facing") || sv_key == "size")
                continue;

            string label_key = sv_key;
            if (label_key == "maxDamage")
                label_key = "damage";

            string key = "TOOLTIP_STAT_LINKS_" + label_key;
            if (Localization.Get().HasKey(key))
            {
                lst.Add(EnrichText(key, modifiedValues[sv_key]));
            }
            else
            {
                key = "TOOLTIP_STAT_LINKS_" + this.key;
                if (Localization.Get().HasKey(key))
                {
                    lst.Add(EnrichText(key, modifiedValues[sv_key]));
                }
            }
        }

        return lst;
    }

    public virtual List<string> GetStats(bool positives)
    {
        List<string> all = new List<string>();

        // Costs count as neutral; every other attribute is treated as positive.
        List<string> neutralAttributes = new List<string> { "cost", "upkeep", "fleetSupportCost" };

        foreach (string sv_key in modifiedValues.Keys)
        {
            if (modifiedValues[sv_key].Equals("0"))
                continue;

            bool _positives = !(neutralAttributes.Contains(sv_key));

            // Keeps only the group asked for: positives when true, neutral attributes when false.
            if (positives && _positives || !positives && !_positives)
            {
                string label_key = "TOOLTIP_STAT_LINKS_" + sv_key;
                if (Localization.Get().HasKey(label_key))
                {
                    all.Add(EnrichText(label_key, modifiedValues[sv_key]));
                }
                else if (sv_key == "value")
                {
                    label_key = "TOOLTIP_STAT_LINKS_" + this.key;
                    if (Localization.Get().HasKey(label_key))
                    {
                        all.Add(EnrichText(label_key, modifiedValues[sv_key]));
                    }
                }
            }
        }

        return all;
    }

    public virtual string EnrichText(string id, string modifiedValue)
    {
        // Returns string with multiple entries
        if (modifiedValue.Contains("&"))
        {
            string conString = string.Empty;
            string[] stringList = modifiedValue.Split('&');
            for(int i = 0; i < stringList.Length; i++)
            {
                // Skips the empty piece after the trailing '&'.
                if (String.IsNullOrEmpty(stringList[i]))
                    continue;

                // Only pieces after index 0 get a leading separator, so an empty first piece would
                // leave the output starting with ", ".
                if (i > 0)
                {
                    conString += ", ";
                }
                conString += Localization.Get().GetText(stringList[i]);
            }
            modifiedValue = conString;
        }

        return StringEnrichment.Get().ParseAlternative(Localization.Get().GetText(id), modifiedValue);
    }

    /// <summary>
    /// Checks wether the class DataType has a instance with key "dataName". Result ist Bool if yes or no. 
    /// </summary>
    /// <param name="dataName"></param>
    /// <returns></returns>
    public static bool Has(string dataName)
    {
        // null passes this check and makes ContainsKey throw, unlike Get, which accepts null.
        if (dataName == string.Empty)
        {
            return false;
        }

        return hashTable.ContainsKey(dataName);
    }

    /// <summary>
    /// Returns a instance of the Dictionary Custom Objekttype or null
    /// </summary>
    /// <param name="dataName"></param>
    /// <returns></returns>
    public static DataType Get(string dataName)
    {
        if (string.IsNullOrEmpty(dataName))
            return null;

        try
        {
            // Relies on the exception to turn a missing key into a logged null result.
            return hashTable[dataName];
        }
        catch(KeyNotFoundException)
        {
            Backend.Core.Client.LogError(dataName + " was not properly loaded");
            return null;
        }
    }

    /// <summary>
    /// Converts the hashtable of SerializedDataobjects in to one Array of the specified DataClass and copies all entries in it.
    /// </summary>
    /// <param name="array"></param>
    public static void ToArray(out DataType[] array)
    {
        array = new DataType[hashTable.Values.Count];
        hashTable.Values.CopyTo(array, 0);
    }

    public static int getCount()
    {
        return hashTable.Values.Count;
    }

    public static DataType[] ToArray()
    {
        DataType[] entries = new DataType[hashTable.Values.Count];
        hashTable.Values.CopyTo(entries, 0);
        return entries;
    }

    public static List<string> KeysToList()
    {
        List<string> list = new List<string>();

        foreach(string key in hashTable.Keys)
        {
            list.Add(key);
        }

        return list;
    }

    /// <summary>
    /// For SerializedDataClasses this clears the dictionary (hash of instances).
    /// For class objects this can clear collections that are defined in the class only (objects inside the class).
    /// MethodInfo is used to search the collection objects for .Clear().
    /// This has been mainly written to reset the global IDs each gamestart.
    /// </summary>
    /// <param name="obj"></param>
    public static void ClearCollections(SerializedData<DataType> obj = null)
    {
        // Also resets the ID counter, even when only one instance's collections are cleared.
        globalDataID = 0;

        // Includes private fields as well as public ones
        BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | (obj != null ? BindingFlags.Instance : BindingFlags.Static) | BindingFlags.FlattenHierarchy;

        foreach (FieldInfo field in typeof(DataType).GetFields(bindingFlags))
        {
            object fieldObj = field.GetValue(obj);
            if (fieldObj != null && fieldObj is ICollection)
            {
                // Skips fields whose names contain "f__switch", so those dictionaries are never
                // cleared.
                if (field.ToString().Contains("f__switch") == true)
                {
                    continue;
                }

                // Collections with no public Clear method are left as they are.
                MethodInfo methodA = field.FieldType.GetMethod("Clear");

                if (methodA == null)
                {
                    continue;
                }

                methodA.Invoke(fieldObj, null);

            }
        }
    }

    /// <summary>
    /// Called on each key entry per yaml file. Will create a new class of DataType for each Key and call the Field setting function
    /// </summary>
    /// <param name="map"></param>
    /// <param name="e"></param>
    public static void DeSerializeYAMLMappingCreateStub(Mapping map, string key)
    {
        // Loading runs in two passes: every key gets a stub first, so references between records
        // resolve in the field pass whatever the file order.
        DataType d = new DataType();

        // Keys starting with "debug_" are never loaded.
        if (key.StartsWith("debug_"))
        {
            return;
        }

        d.key = key;
        hashTable[key] = d;
    }
    
    /// <summary>
    /// Sets fields in the DataClass instance with the specified key
    /// </summary>
    /// <param name="map"></param>
    /// <param name="key"></param>
    public static void DeSerializeYAMLMappingSetFields(Mapping map, string key)
    {
        if (key.StartsWith("debug_"))
        {
            return;
        }

        // Needs the stub from the first pass; without it Get logs and returns null, and the
        // resulting exception is logged below.
        DataType d = SerializedData<DataType>.Get(key);
        try
        {
            d.DeSerializeMapping(map);
        }
        catch (Exception e)
        {
            Debug.LogError("Error parsing " + typeof(DataType).ToString() + ", key '" + key + "'.");
            Debug.LogException(e);
        }

        
        
    }
    

    #region Instance Operators

    public override bool Equals(object obj)
    {
        return Equals(obj as SerializedData<DataType>);
    }

    public bool Equals(SerializedData<DataType> other)
    {
        if (ReferenceEquals(other, null))
            return false;

        if (ReferenceEquals(this, other))
            return true;

        // Records of different subclasses are never equal, even if the keys match.
        if (GetType() != other.GetType())
            return false;
       
        return (key == other.key);
    }

    public override int GetHashCode()
    {
        // Throws when key is still null, so records should not go into hashed collections before a
        // key is set.
        return key.GetHashCode();
    }

    public override string ToString()
    {
        return GetType().Name + " <" + key + ">";
    }

    public static bool operator ==(SerializedData<DataType> leftValue, SerializedData<DataType> rightValue)
    {
        if (ReferenceEquals(leftValue, null))
        {
            if (ReferenceEquals(rightValue, null))
                return true;

            return false;
        }

        return leftValue.Equals(rightValue);
    }

    public static bool operator !=(SerializedData<DataType> leftValue, SerializedData<DataType> rightValue)
    {
        return !(leftValue == rightValue);
    }

    #endregion //Operators
}
