/*
 * Gives each subclass T one registered instance: the first Awake stores itself, and later copies
 * destroy their whole GameObject. The type check requires T to derive from SingletonMono<T>. Get
 * returns null until an instance has woken, and subclasses overriding Awake must call this one.
 */
using UnityEngine;

public class SingletonMono<T> : MonoBehaviour where T : MonoBehaviour
{
    private static SingletonMono<T> instance;
    
    public static T Get()
    {
        return instance as T;
    }
    
    public virtual void Awake()
    {
        if (!typeof (T).IsSubclassOf (typeof (SingletonMono<T>)))
        {
            Debug.LogError("Error creating Singleton<" + typeof(T)  +"> is not subclass of SingletonMono");
            return;
        }

        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
    }
        
    public virtual void OnApplicationQuit()
    {
        instance = null;
    }
}
