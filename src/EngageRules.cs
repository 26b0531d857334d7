/*
 * Maps each EngageType to one EngageAction; HasActions reports whether any mapping exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[GameDataAttribute]
public class EngageRules
{
    public Dictionary<EngageType, EngageAction> actions = new Dictionary<EngageType, EngageAction>();
    public EngageRules() { }

    public bool HasActions()
    {
        return actions.Count() > 0;
    }
}
