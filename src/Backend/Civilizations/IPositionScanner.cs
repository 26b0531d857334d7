/*
 * Contract for a scanner owned by a civilization that checks detection of either a bare position
 * or an IPositionDetectable, and exposes its position and navigation node.
 */
using Backend.Galaxy;
using GameCore.Utils;

namespace Backend.Civilizations {
    public interface IPositionScanner {
        bool DetectPosition ( Vec3 pos );
        bool DetectPosition ( IPositionDetectable detectable );
        Civilization GetOwner ();
        int GetID ();
        bool IsDeleted ();
        NavigationNode GetCurrentNavigationNode ();
        Vec3 GetScannerPosition ();
    }
}
