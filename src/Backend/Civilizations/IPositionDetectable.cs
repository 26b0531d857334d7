/*
 * Contract for anything a scanner can detect, giving its position, detection distance, range
 * multiplier, ID and deletion state.
 */
using GameCore.Utils;

namespace Backend.Civilizations {
    public interface IPositionDetectable {
        Vec3 GetDetectionPosition ();
        float GetDetectionDistance ();
        float GetDetectionRangeMultiplier ();
        int GetID ();
        bool IsDeleted ();
    }
}
