/*
 * Holds one side's combat entries and string metadata, merging repeated entries by identifier and
 * uniqueID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Backend;

/// This class contains everything that happens to either the attacker or defender forces.
public class CombatItemContainer
{
    public bool isAttacker;
    public int fleetID = -1;
    public int civilizationID = -1;
    public float militaryPower = -1;

    public List<CombatItem> items = new List<CombatItem>();
    public Dictionary<string, string> extraInfo = new Dictionary<string, string>();

    public CombatItemContainer(bool isAttacker)
    {
        this.isAttacker = isAttacker;
    }

    /// <summary>
    /// An existing key has its value overwritten.
    /// </summary>
    public void AddExtraInfo(string key, string val)
    {
        if (!extraInfo.ContainsKey(key))
            extraInfo.Add(key, val);
        else extraInfo[key] = val;
    }
    /// <summary>
    /// A missing key yields an empty string rather than an exception.
    /// </summary>
    public string GetExtraInfo(string key)
    {
        if (!extraInfo.ContainsKey(key))
            return "";
        return extraInfo[key];
    }
    /// <summary>
    /// Adding "x" twice with the default uniqueID gives one item with quantity 2; the health passed
    /// on the second call is ignored.
    /// </summary>
    public void AddItem(string id, int quantity = 1, float health = 0, int uniqueID = -1)
    {
        CombatItem existingItem = null;

        for(int i = 0; i < items.Count; i++)
        {
            if(items[i].identifier.Equals(id) && items[i].uniqueID == uniqueID)
            {
                existingItem = items[i];
                break;
            }
        }

        if(existingItem == null)
        {
            existingItem = new CombatItem(id, isAttacker, quantity, health, uniqueID);
            items.Add(existingItem);
        }
        else {
            existingItem.quantity += quantity;
        }
    }
}
