/*
 * Routes messages to receivers registered per message type and per object ID, where ID -1 stands
 * for receivers not tied to one object. RegisterObserver and UnregisterObserver maintain the
 * nested type → ID → receiver-list map, creating and pruning levels as needed. Dispatch finds
 * every registered type the message is an instance of and passes each ID map to DoDispatchByType.
 * That method sends MessageObjectChanged messages to the changed object's receivers, then any
 * message to the -1 receivers. DispatchSafe makes the calls and drops destroyed receivers. A
 * separate debugData map with the same keying serves GetDebugDataFor and ContainsReceiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class MessageSink : MessageSinkLayer
{
    /// <summary>
    /// Example: a receiver registered for MessageObjectChanged with ID 7 sits at
    /// messageObservers[typeof(MessageObjectChanged)][7].
    /// </summary>
    private Dictionary<Type, Dictionary<int, List<IMessageReceiver>>> messageObservers = new Dictionary<Type, Dictionary<int, List<IMessageReceiver>>>();
    /// <summary>
    /// Only read in this class; Reset replaces messageObservers alone, so this map survives it.
    /// </summary>
    private Dictionary<Type, Dictionary<int, List<DebugData>>> debugData = new Dictionary<Type, Dictionary<int, List<DebugData>>>();
    public class DebugData
    {
        public string name="";
        public string callstack = "";

        public DebugData()
        {
            name = string.Empty;
            callstack = string.Empty;
        }

        public DebugData(string name,string callstack)
        {
            this.name = name;
            this.callstack = callstack;
        }
    }
    /// <summary>
    /// Exposes the live key collection. Registering a new type while enumerating it throws
    /// InvalidOperationException.
    /// </summary>
    public IEnumerable<Type> RegisteredTypes
    {
        get { return messageObservers.Keys; }
    }

    public int RegisteredTypesCount
    {
        get { return messageObservers.Count; }
    }

    /// <summary>
    /// Returns null for an unregistered type, otherwise the live ID map.
    /// </summary>
    public Dictionary<int, List<IMessageReceiver>> GetListenersByType(Type type)
    {
        Dictionary<int, List<IMessageReceiver>> listeners = null;
        messageObservers.TryGetValue(type, out listeners);
        return listeners;
    }

    public void Reset()
    {
        messageObservers = new Dictionary<Type, Dictionary<int, List<IMessageReceiver>>>();
    }

    /// <summary>
    /// A receiver is stored once per (type, ID) pair but may appear under several IDs or types.
    /// </summary>
    public void RegisterObserver<T>(IMessageReceiver receiver, int baseObjectID = -1)
        where T : Message
    {
        if (!messageObservers.ContainsKey(typeof(T)))
        {
            messageObservers.Add(typeof(T), new Dictionary<int, List<IMessageReceiver>>());
        }

        var messageByType = messageObservers[typeof(T)];
        if (!messageByType.ContainsKey(baseObjectID))
        {
            messageByType.Add(baseObjectID, new List<IMessageReceiver>());
        }
        List<IMessageReceiver> messageReceivers = messageByType[baseObjectID];
        if (!messageReceivers.Contains(receiver))
        {
            messageReceivers.Add(receiver);
        }
    }

    /// <summary>
    /// Empty lists and empty type maps are removed so RegisteredTypesCount and Dispatch do not see
    /// leftovers.
    /// </summary>
    public void UnregisterObserver<T>(IMessageReceiver receiver, int baseObjectID = -1)
        where T : Message
    {

        if (!messageObservers.ContainsKey(typeof(T)))
        {
            return;
        }

        var messageByType = messageObservers[typeof(T)];
        if (!messageByType.ContainsKey(baseObjectID))
        {
            return;
        }

        var messageReceivers = messageByType[baseObjectID];
        if (!messageReceivers.Contains(receiver))
        {
            return;
        }

        
        messageReceivers.Remove(receiver);
        if (messageReceivers.Count == 0)
        {
            messageByType.Remove(baseObjectID);
            if (messageByType.Count == 0)
            {
                messageObservers.Remove(typeof(T));
            }
        }
    }

    public void Dispatch(Message msg)
    {
        // Matching maps are gathered first, so receivers registering or unregistering inside
        // OnMessage do not change messageObservers while it is being enumerated, which would
        // throw.
        var messagesByTypeList = new List<Dictionary<int, List<IMessageReceiver>>>();

        foreach (KeyValuePair<Type, Dictionary<int, List<IMessageReceiver>>> pair in messageObservers)
        {
            var type = pair.Key;
            // Matches base types too. A receiver registered under both a base and a derived
            // message type is called once for each.
            if (type.IsInstanceOfType(msg))
            {
                messagesByTypeList.Add(pair.Value);
            }
        }

        foreach (var messagesByType in messagesByTypeList)
        {
            DoDispatchByType(msg, messagesByType);
        }
    }

    private void DoDispatchByType(Message msg, Dictionary<int, List<IMessageReceiver>> messagesByType)
    {
        if (messagesByType == null)
        {
            return;
        }
        
        // Example: a change to object 7 reaches receivers under ID 7 first, then those under -1. A
        // negative ID skips the object-specific step.
        if (msg.IsType<MessageObjectChanged>())
        {
            int objectBaseID = ((MessageObjectChanged)msg).GetObjectBaseID();
            if (objectBaseID >= 0 && messagesByType.ContainsKey(objectBaseID))
            {
                List<IMessageReceiver> listenersList = messagesByType[objectBaseID];
                DispatchSafe(listenersList, msg);
            }
        }

        if (messagesByType.ContainsKey(-1))
        {
            List<IMessageReceiver> listenersList = messagesByType[-1];

            DispatchSafe(listenersList, msg);
        }
    }
    /// <summary>
    /// Walks a snapshot of the list and drops dead receivers from the live list, so removals made
    /// during the pass do not shift the entries still to be visited.
    /// </summary>
    private void DispatchSafe(List<IMessageReceiver> listenersList, Message msg)
    {
        IMessageReceiver[] snapshot = listenersList.ToArray();
        int callbackIndex = snapshot.Length;
        
        for (int i = 0; i < callbackIndex; ++i)
        {
           
            IMessageReceiver T = snapshot[i];
            if(T==null)
            {
                Reporter.LogWarning("MessageSink still referencing deleted object, removing from the list but please check the correct unregister call. "+msg.GetType());
                listenersList.Remove(T);
                continue;
            }
           
             // Unity's overloaded == on the MonoBehaviour-typed expression reports destroyed
             // objects as null even though the reference is not.
             if (T is UnityEngine.MonoBehaviour && (T as UnityEngine.MonoBehaviour) == null)
             {
                 Reporter.LogWarning("MessageSink still referencing deleted object, removing from the list but please check the correct unregister call. " + msg.GetType());
                 listenersList.Remove(T);
                 continue;
             }
             // Skips receivers removed from the live list earlier in this same pass, e.g.
             // unregistered by a previous receiver's OnMessage.
             if (!listenersList.Contains(T))
             {
                 continue;
             }
             T.OnMessage(msg);
        }
    }
    /// <summary>
    /// Uses the same null and destroyed-object tests as DispatchSafe, without removing anything.
    /// </summary>
    public bool HasInvalidRegisteredObjects(Type type)
    {
        if (type == null)
        {
            return false;
        }
        Dictionary<int, List<IMessageReceiver>> messagesByType = null;
        if (!this.messageObservers.TryGetValue(type, out messagesByType))
        {
            return false;
        }

        if (messagesByType == null)
        {
            return false;
        }

        foreach (var messagerByType in messagesByType.Values)
        {
            foreach (var i in messagerByType)
            {
                if (IsInvalid(i))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static bool IsInvalid(IMessageReceiver receiver)
    {
        if (receiver == null)
        {
            return true;
        }

        if (receiver is UnityEngine.MonoBehaviour && receiver as UnityEngine.MonoBehaviour == null)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Any miss, including an index outside 0..Count-1, yields a new empty DebugData rather than
    /// null.
    /// </summary>
    public DebugData GetDebugDataFor(Type type, int receiverIndex,int objectBaseID=-1)
    {
        if (type == null)
        {
            return new DebugData();
        }
        Dictionary<int, List<DebugData>> messagesByType = null;
        if (!this.debugData.TryGetValue(type, out messagesByType))
        {
            return new DebugData();
        }

        if (messagesByType == null)
        {
            return new DebugData();
        }

       
        List<DebugData> receiverData = null;
        if (!messagesByType.TryGetValue(objectBaseID, out receiverData))
        {
            return new DebugData();
        }
        if ( receiverIndex< 0 || receiverIndex >= receiverData.Count)
        {
            return new DebugData();
        }
        return  receiverData[receiverIndex];
    }
    /// <summary>
    /// Compares names case-insensitively via ToLower. A null receiverName throws
    /// NullReferenceException once an entry is reached.
    /// </summary>
    public bool ContainsReceiver(Type type, string receiverName)
    {
        if (type == null)
        {
            return false;
        }
        Dictionary<int, List<DebugData>> messagesByType = null;
        if (!this.debugData.TryGetValue(type, out messagesByType))
        {
            return false;
        }

        if (messagesByType == null)
        {
            return false;
        }

        foreach (var messagerByType in messagesByType.Values)
        {
            foreach (var i in messagerByType)
            {
                if (i.name.ToLower() == receiverName.ToLower())
                {
                    return true;
                }
            }
        }
        return false;
    }
}
