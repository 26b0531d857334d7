/*
 * Computes and compares integer checksums over chosen int and float members of an object, for
 * checking that two copies of game state agree. A CheckSum instance is first given field and
 * method names through AddField and AddMethod. GetChecksum then sums their values, scaling floats
 * by precision and truncating them, and CompareTo counts the members that differ. The static
 * helpers walk an IChecksum tree, where each node supplies its own CheckSum object and child list,
 * and either sum checksums or compare two trees child by child.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using GameCore.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class CheckSum
{
    private List<FieldInfo> intList = new List<FieldInfo>();
    private List<FieldInfo> floatList = new List<FieldInfo>();
    private List<MethodInfo> intMethodList = new List<MethodInfo>();
    private List<MethodInfo> floatMethodList = new List<MethodInfo>();
    /// <summary>
    /// Scale applied to floats before truncating them to int. For example, 1.2345 becomes 1234 and
    /// -1.2345 becomes -1234, so differences smaller than 1/precision can go unnoticed.
    /// </summary>
    public float precision = 1000;

    public static string value;
    public static string value_ccheck;

    /// <summary>
    /// Looks up the field on the instance's runtime type with default binding, so only public
    /// fields are found. A missing field, or one not of type int or float, throws
    /// InvalidOperationException.
    /// </summary>
    public void AddField(object instance, string name) {
        FieldInfo f = instance.GetType().GetField(name);
        if (f == null) {
            throw new InvalidOperationException("field '" + name + "' not found");
        }

        if (f.FieldType == typeof(int)) {
            intList.Add(f);
        }
        else if (f.FieldType == typeof(float)) {
            floatList.Add(f);
        }
        else {
            throw new InvalidOperationException("field '" + name + "' uses an unsupported type : " + f.FieldType + ". Use int or float.");
        }
    }

    public void AddMethod(object instance, string name) {
        // GetMethod throws AmbiguousMatchException when the name is overloaded. The method is
        // later invoked with no arguments, so it must take none.
        MethodInfo m = instance.GetType().GetMethod(name);
        if (m == null) {
            throw new InvalidOperationException("method '" + name + "' not found");
        }

        if (m.ReturnType == typeof(int)) {
            intMethodList.Add(m);
        }
        else if (m.ReturnType == typeof(float)) {
            floatMethodList.Add(m);
        }
        else {
            throw new InvalidOperationException("method '" + name + "' uses an unsupported type : " + m.ReturnType + ". Use int or float.");
        }

    }

    /// <summary>
    /// Adds up every registered member's value. For an int field of 5 and a float field of 2.5, the
    /// result is 5 + 2500 = 2505. The sum wraps on int overflow in the default unchecked context.
    /// </summary>
    public int GetChecksum(object instance) {

        int checkSum = 0;
        if (instance == null) {
            throw new InvalidOperationException("there is no instance set");
        }

        foreach (FieldInfo f in intList) {
            int? i = f.GetValue(instance) as int?;
            checkSum += i.Value;
        }

        foreach (FieldInfo f in floatList) {
            float? i = f.GetValue(instance) as float?;
            checkSum += (int)(i.Value * precision);
        }

        foreach (MethodInfo m in intMethodList) {
            int? i = m.Invoke(instance, null) as int?;
            checkSum += i.Value;
        }

        foreach (MethodInfo m in floatMethodList) {
            float? i = m.Invoke(instance, null) as float?;
            checkSum += (int)(i.Value * precision);
        }

        return checkSum;

    }

    /// <summary>
    /// Returns how many registered members differ between the two instances and logs each one.
    /// Floats are compared after the same scaling and truncation, so 1.0001 and 1.0004 count as
    /// equal.
    /// </summary>
    public int CompareTo(object instance1, object instance2) {
        int cs = 0;

        foreach (FieldInfo f in intList) {
            int? i1 = f.GetValue(instance1) as int?;
            int? i2 = f.GetValue(instance2) as int?;
            int v1 = i1.Value;
            int v2 = i2.Value;
            if (v1 != v2) {
                Debug.Log(f.Name + " ( " + v1 + " ) != " + f.Name + " ( " + v2 + " ). instance1:" + instance1.ToString() + " instance2:" + instance2.ToString());
                ++cs;
            }
        }

        foreach (FieldInfo f in floatList) {
            float? i1 = f.GetValue(instance1) as float?;
            float? i2 = f.GetValue(instance2) as float?;
            int v1 = (int)(i1.Value * precision);
            int v2 = (int)(i2.Value * precision);
            if (v1 != v2) {
                Debug.Log(f.Name + " ( " + i1.Value + " ) != " + f.Name + " ( " + i2.Value + " ) ");
                ++cs;
            }
        }

        foreach (MethodInfo m in intMethodList) {
            int? i1 = m.Invoke(instance1, null) as int?;
            int? i2 = m.Invoke(instance2, null) as int?;
            int v1 = i1.Value;
            int v2 = i2.Value;
            if (v1 != v2) {
                Debug.Log(m.Name + " ( " + v1 + " ) != " + m.Name + " ( " + v2 + " ) ");
                ++cs;
            }
        }

        foreach (MethodInfo m in floatMethodList) {
            float? i1 = m.Invoke(instance1, null) as float?;
            float? i2 = m.Invoke(instance2, null) as float?;
            int v1 = (int)(i1.Value * precision);
            int v2 = (int)(i2.Value * precision);
            if (v1 != v2) {
                Debug.Log(m.Name + " ( " + i1.Value + " ) != " + m.Name + " ( " + i2.Value + " ) ");
                ++cs;
            }
        }

        return cs;
    }

    /// <summary>
    /// The node's own members come from its checksum object, and each child adds its own result
    /// recursively. A missing checksum object or a null child throws.
    /// </summary>
    public static int CalculateCheckSum(IChecksum cs) {
        if (cs.GetChecksumObject() == null) {
            throw new NullReferenceException(string.Empty + cs.GetChecksumName() + " has no checksum object");
        }

        int val = cs.GetChecksumObject().GetChecksum(cs);
        List<IChecksum> children = cs.GetSubChecksums();
        if (children != null) {
            foreach (IChecksum subCS in children) {
                if (subCS == null) {
                    throw new NullReferenceException("null children in " + cs.GetChecksumName());
                }
                val += CalculateCheckSum(subCS);
            }
        }

        return val;
    }

    /// <summary>
    /// Counts children per exact runtime type. An empty list returns null just as a null list does,
    /// so CompareChecksum treats the two alike.
    /// </summary>
    public static Dictionary<System.Type, int> GetTypesCounts(List<IChecksum> list) {
        if (list == null) {
            return null;
        }

        if (list.Count == 0) {
            return null;
        }

        Dictionary<System.Type, int> countMap = new Dictionary<System.Type, int>();
        foreach (IChecksum subCS in list) {
            if (countMap.ContainsKey(subCS.GetType())) {
                countMap[subCS.GetType()]++;
            }
            else {
                countMap.Add(subCS.GetType(), 1);
            }
        }
        return countMap;
    }

    public static int CompareChecksum(
        IChecksum c1,
        IChecksum c2,
        string context1 = "",
        string context2 = "") {
        // Uses c1's checksum object for both nodes, so c2 must hold the same registered members.
        int val = c1.GetChecksumObject().CompareTo(c1, c2);
        if (val > 0) {
            Debug.Log(string.Empty + val + " differences found between\n" + context1 + c1.GetChecksumName() + " and\n" + context2 + c2.GetChecksumName());
        }

        List<IChecksum> children1 = c1.GetSubChecksums();
        List<IChecksum> children2 = c2.GetSubChecksums();
        Dictionary<System.Type, int> map1 = GetTypesCounts(children1);
        Dictionary<System.Type, int> map2 = GetTypesCounts(children2);

        // Neither side has children, so only the member differences count.
        if (map1 == null && map2 == null) {
            return val;
        }

        // Children on one side only add a single difference and stop the descent.
        if (map1 != null && map2 == null) {
            Debug.Log(context1 + c1.GetChecksumName() + " have children but\n" + context2 + c2.GetChecksumName() + " has none");
            return val + 1;
        }

        if (map1 == null && map2 != null) {
            Debug.Log(context2 + c2.GetChecksumName() + " have children but\n" + context1 + c1.GetChecksumName() + " has none");
            return val + 1;
        }

        // Removes types whose counts match, so map2 ends up holding only the types that differ or
        // exist on only one side.
        foreach (System.Type key in map1.Keys) {
            if (map2.ContainsKey(key)) {
                if (map1[key] == map2[key]) {
                    map2.Remove(key);
                }
            }
            else {
                map2.Add(key, 0);
            }
        }

        // Each type whose count differs adds one difference, and the children are not compared
        // further. Example: two Fleet children against three adds 1.
        if (map2.Count > 0) {
            Debug.Log("Checksum Compare: different children count/types for " + context1 + c1.GetChecksumName() + " and \n" + context2 + c2.GetChecksumName());
            Debug.Log("-------------");
            foreach (System.Type key in map2.Keys) {
                Debug.Log("[" + key + "] " + (map1.ContainsKey(key) ? map1[key] : 0) + " != " + (map2.ContainsKey(key) ? map2[key] : 0));
                ++val;
            }
            Debug.Log("-------------");
            return val;
        }

        // The type counts now match, so children are paired by position and must be listed in the
        // same order on both sides. The context grows as a dotted path, for example A and then
        // A.B.
        for (int i = 0; i < children1.Count; i++) {
            val += CompareChecksum(children1[i], children2[i], context1 + (context1.Length > 0 ? "." : string.Empty) + c1.GetChecksumName(), context2 + (context2.Length > 0 ? "." : string.Empty) + c2.GetChecksumName());
        }

        return val;
    }
}
