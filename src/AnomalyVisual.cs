using UnityEngine;
using Backend.Core;

public class AnomalyVisual : NavNodeVisual
{  
    /// <summary>
    /// Unlike StarIcon, this visual has no scale handling. It only carries the node data and the
    /// in-range marker settings.
    /// </summary>
    public GameObject anomaly; // anomaly object (something in the center of the orbit to show that the planet is an Anomaly with a distinct symbol)
    public bool showInRangeIcon = false;
    public Texture inRangeIcon;
    private ID<Backend.Galaxy.Anomaly> anomalyData;
    
    public ID<Backend.Galaxy.Anomaly> AnomalyData 
    { 
        get 
        { 
            return this.anomalyData; 
        } 
        set 
        { 
            this.anomalyData = value;
            // The GameObject is named after the anomaly. The setter dereferences obj and throws if
            // it is null.
            this.name = anomalyData.obj.Name;
        } 
    }
}
