using UnityEngine;
using Backend.Settlements;


/// <summary>
/// Holds the data of a colony structure, looked up
/// by its key, for other Game UI elements
/// </summary>
public class StructureInfo : MonoBehaviour
{
    // The Colony Structure Data from the game data
    // This data is accessible for other components to pull
    // other data from
    ColonyStructureType structureData;

    public StructureInfo()
    { }

    /// <summary>
    /// Gets the name of the structure
    /// </summary>
    public string StructureName {
        get {
            // Both getters read structureData without a check, so they must not be used until
            // BuildIcon has returned true at least once.
            return structureData.GetName();
        }
    }

    /// <summary>
    /// Gets the key of the structure
    /// </summary>
    public string StructureKey {
        get {
            return structureData.key;
        }
    }

    void Start()
    {

    }
	
	void Update ()
    {
		
	}

    /// <summary>
    /// Takes the structure's key and loads the structure's
    /// data from the game data
    /// </summary>
    public bool BuildIcon(string structureKey)
    {
        // Null and empty keys are rejected before the game data lookup.
        if (structureKey == null || structureKey == string.Empty) {
            Debug.LogError("Invalid structure key, unable to build icon");
            return false;
        }
        if (!SerializedData<ColonyStructureType>.Has(structureKey)) {
            Debug.LogError("Structure key not found in game data!");
            return false;
        }
        // Only reached when the key is non-empty and present in the game data, so a failed call
        // leaves any previously loaded structure data unchanged.
        structureData = SerializedData<ColonyStructureType>.Get(structureKey);
        return true;
    }
}
