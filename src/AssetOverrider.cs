/*
 * Component with separate propagation settings for materials, meshes and audio, all defaulting to
 * None; Start runs ForceOverride once when the component starts.
 */
using UnityEngine;

public class AssetOverrider : MonoBehaviour 
{



    public AssetOverriderPropagation materials = AssetOverriderPropagation.None;
    public AssetOverriderPropagation meshes = AssetOverriderPropagation.None;
    public AssetOverriderPropagation audios = AssetOverriderPropagation.None;

    
	public void Start () {
		
		ForceOverride ();
	}
	
	public void ForceOverride () {
		
        if(materials == AssetOverriderPropagation.Current)
        {
            
        }

	}
}
