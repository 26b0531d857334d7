/*
 * Holds the client-side view of one celestial node: its source body, blocking civilization,
 * explored and visible flags, and a wrapped settlement, arranged in a parent/child tree. It is
 * filled either from a live CelestialBody, which counts as explored and visible, or from the local
 * civilization's KnownNodeData. The matching Refresh method updates it later and keeps the
 * settlement wrapper while the settlement ID is unchanged. SetParent keeps both sides of a tree
 * link in step, and the HasSameContent overloads append readable differences to a caller's string.
 */
using UnityEngine;

using System;

using System.Collections;
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Settlements;

public class VisualNodeData
{
    protected CelestialBody sourceReference;

    /// <summary>
    /// Null means the node is not blocked, which is exactly what IsBlocked tests.
    /// </summary>
    Civilization blocker;

    bool explored;
    bool visible;

    VisualSettlementData settlement;


    VisualNodeData parent;
    List<VisualNodeData> childs = new List<VisualNodeData>();
    //--------------------------

    protected Reporter report = new Reporter(String.Empty);

    /// <summary>
    /// Only CelestialBody sources are accepted: null or any other NavigationNode type throws before
    /// any state is set. The parent link is made before the first refresh.
    /// </summary>
    protected VisualNodeData(NavigationNode source, VisualNodeData parent)
    {
        if (source == null)
        {
            throw Reporter.InvalidOperationException("Unable to create VisualNode. (" + GetType() + ") Source is null.");
        }

        if (!(source is CelestialBody))
        {
            throw Reporter.InvalidOperationException("Unable to create VisualNode. (" + GetType() + ") Source isn't a CelestialBody. \n" + source.ToString());
        }
        report.SetObject(this);
        sourceReference = source as CelestialBody;
        SetParent(parent);
        RefreshFromSource();
    }

    /// <summary>
    /// This path leaves report without an object and takes sourceReference from the known data
    /// rather than from an argument.
    /// </summary>
    public VisualNodeData(KnownNodeData source, VisualNodeData parent)
    {
        SetParent(parent);
        RefreshFromKnownData(source);
    }



    #region Public properties
    public int ID
    {
        get { return sourceReference.ID; }
    }

    public VisualNodeData Parent
    {
        get { return parent; }
    }

    public virtual string Name
    {
        get { return sourceReference.Name; }
    }

    public string ShortName
    {
        get { return sourceReference.ToStringShort(); }
    }

    public Type SourceType
    {
        get { return sourceReference.GetType(); }
    }

    //--------------------------
    public Civilization Blocker
    {
        get { return blocker; }
    }

    public bool IsBlocked()
    {
        return (blocker != null);
    }
    //--------------------------

    //AUXILIARY
    public bool IsExplored()
    {
        return explored;
    }
    public bool IsVisible()
    {
        return visible;
    }
    /// <summary>
    /// Content counts as revealed exactly when the node is explored.
    /// </summary>
    public bool IsContentRevealed()
    {
        return IsExplored();
    }
    //--------------------------

    //Content
    public CelestialBody NodeSource
    {
        get { return sourceReference; }
    }

    public VisualSettlementData Settlement
    {
        get { return settlement; }
    }

    public bool HasSettlement()
    {
        return (settlement != null);
    }


    //--------------------------
    //Childs
    public IEnumerable<VisualNodeData> Childs
    {
        get { return childs; }
    }

    public int ChildsCount
    {
        get { return childs.Count; }
    }
    #endregion

    public override string ToString()
    {
        return "VisualNodeData (" + sourceReference.DebugShortName() + ")";
    }

    /// <summary>
    /// Returns a new list of the children that are of type T, in stored order, or an empty list
    /// when none match.
    /// </summary>
    public List<T> GetChilds<T>() where T : VisualNodeData
    {
        List<T> toReturn = new List<T>();
        foreach (var child in childs)
        {
            if (child is T)  
            {
                toReturn.Add(child as T);
            }
        }
        return toReturn;
    }

    public virtual void RefreshFromSource()
    {

        blocker = sourceReference.Blocker;

        // A live source is always treated as explored and visible, unlike RefreshFromKnownData,
        // which copies both flags.
        explored = true;
        visible = true;


        if (sourceReference.Settlement != null)
        {
            //First time setup
            if (settlement == null || sourceReference.Settlement.ID != settlement.ID)
            {
                if (sourceReference.Settlement is Colony)
                {
                    settlement = new VisualColonyData(sourceReference.Settlement as Backend    .Settlements.Colony);
                }
                else if (sourceReference.Settlement is NodeDevelopment)
                {
                    settlement = new VisualDevelopData(sourceReference.Settlement as Backend.Settlements.NodeDevelopment);                    
                }
                else
                {
                    report.Warning("Unknown type of Settlement (" + sourceReference.Settlement.GetType().Name);
                }
            }
            else
            {
                settlement.RefreshFromSource();
            }
        }
        else
        {
            settlement = null;
        }
    }

    public virtual void RefreshFromKnownData(KnownNodeData knownData)
    {
        if (knownData == null)
        {
            // The early return happens only when report.Warning returns true; otherwise the
            // refresh continues.
            if (report.Warning("Unable to refresh VisualNode. (" + GetType() + ") Source is null."))
            {
                return;
            }
        }

        // Data owned by a civilization other than the local client's is rejected in the same way.
        if (knownData.DataOwner.ID != Backend.Core.Client.GetLocalCivilizationID())
        {
            if (report.Warning("Unable to refresh VisualNode. (" + GetType() + ") Knowndata doesn't belong to this client."))
            {
                return;
            }
        }

        sourceReference = knownData.NodeBase as CelestialBody;
        blocker = knownData.Blocker;
        explored = knownData.IsExplored();
        visible = knownData.IsVisible();

        RefreshFromKnownSettlementData(knownData.KnownSettlement);
    }

    /// <summary>
    /// Matches the settlement handling in RefreshFromSource but maps KnownColonyData and
    /// KnownDevelopmentData; a null argument clears the settlement.
    /// </summary>
    public void RefreshFromKnownSettlementData(KnownSettlementData knownSettlement)
    {
        if (knownSettlement != null)
        {
            //First time setup
            if (settlement == null || knownSettlement.ID != settlement.ID)
            {
                if (knownSettlement is KnownColonyData)
                {
                    settlement = new VisualColonyData(knownSettlement as KnownColonyData);
                }
                else if (knownSettlement is KnownDevelopmentData)
                {
                    settlement = new VisualDevelopData(knownSettlement as KnownDevelopmentData);
                }
                else
                {
                    report.Warning("Unknown type of KnownSettlementData (" + knownSettlement.GetType().Name);
                }
            }
            else
            {
                settlement.RefreshFromKnownData(knownSettlement);
            }
        }
        else
        {
            settlement = null;
        }
    }

    /// <summary>
    /// Detaches from the old parent's child list before attaching to the new one, so a node is
    /// listed under at most one parent. Passing null only detaches.
    /// </summary>
    public void SetParent(VisualNodeData parent)
    {
        if (this.parent != null)
        {
            this.parent.childs.Remove(this);
        }
        this.parent = parent;
        if (this.parent != null)
        {
            this.parent.childs.Add(this);
        }
    }


    /// <summary>
    /// Only this view's blocker changes; the next refresh overwrites it from the source or the
    /// known data.
    /// </summary>
    public void ChangeBlockState(Civilization blocker)
    {
        this.blocker = blocker;
    }



    //--------------

    public virtual bool HasSameContent(NavigationNode nodeToCompare, ref string diff)
    {


        // The argument is cast to CelestialBody on each access, and settlement contents are
        // compared only when both sides have one.
        if (this.settlement != null && (nodeToCompare as CelestialBody).Settlement == null)
        {
            diff += "\n   HAS Settlement ||| NO Settlement";

        }
        else if (this.settlement == null && (nodeToCompare as CelestialBody).Settlement != null)
        {
            diff += "\n   No Settlement ||| HAS Settlement";
        }
        else if (this.settlement != null)
        {
            this.settlement.HasSameContent((nodeToCompare as CelestialBody).Settlement, ref diff);
        }


        if (blocker != nodeToCompare.Blocker)
        {
            diff += "\n  isBlocked:" + blocker + " ||| " + nodeToCompare.Blocker;
        }


        // Returns true only if diff is still empty, so a caller that passes a non-empty string
        // gets false even when nothing new differs. For example, starting from "" with only the
        // blocker differing adds one line and returns false.
        return diff == String.Empty;
    }

    /// <summary>
    /// Besides settlement and blocker, this overload also compares the explored and visible flags,
    /// which a live source always sets to true.
    /// </summary>
    public virtual bool HasSameContent(KnownNodeData nodeToCompare, ref string diff)
    {
        
        if (this.settlement != null && nodeToCompare.KnownSettlement == null)
        {
            diff += "\n   HAS Settlement ||| NO Settlement";

        }
        else if (this.settlement == null && nodeToCompare.KnownSettlement != null)
        {
            diff += "\n   No Settlement ||| HAS Settlement";
        }
        else if (this.settlement != null)
        {
            
            this.settlement.HasSameContent(nodeToCompare.KnownSettlement, ref diff);
        }
        
        if (blocker != nodeToCompare.Blocker)
        {
            diff += "\n  isBlocked:" + blocker + " ||| " + nodeToCompare.Blocker ;
        }

        if (IsExplored() != nodeToCompare.IsExplored())
        {
            diff += "\n  exploration:  " + IsExplored() + " ||| " + nodeToCompare.IsExplored() ;
        }

        if (IsVisible() != nodeToCompare.IsVisible())
        {
            diff += "\n  visibility:  " + IsVisible() + " ||| " + nodeToCompare.IsVisible() ;
        }


        return diff == String.Empty;
    }

    internal int GetStarID()
    {
        return sourceReference.GetStar().ID;
    }
}
