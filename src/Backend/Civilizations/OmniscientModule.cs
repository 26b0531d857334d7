/*
 * Implements a position scanner that reports every target and every point as detected, on behalf
 * of one civilization. Its ID and owner come from that civilization. It has no navigation node,
 * and its scanner position is a default-constructed Vec3, so anything using it gets detection
 * without a location.
 */
namespace Backend.Civilizations
{
    using Backend.Core;
    using Backend.Galaxy;
    using Backend.Leaders;
    using Backend.Notifications;
    using GameCore.Utils;

    [GameData]
    public class OmniscientModule : ObjectBase, IPositionScanner
    {
        private Civilization owner;

        public OmniscientModule() {
        }

        public OmniscientModule(Civilization owner) : base(owner.universe) {
            this.owner = owner;
        }

        public bool DetectPosition(IPositionDetectable detectable) {
            return true;
        }

        public bool DetectPosition(Vec3 pos) {
            return true;
        }

        public NavigationNode GetCurrentNavigationNode() {
            return null;
        }

        public int GetID() {
            return this.owner.ID;
        }

        public Civilization GetOwner() {
            return this.owner;
        }

        public Vec3 GetScannerPosition() {
            return new Vec3();
        }

        bool IPositionScanner.IsDeleted() {
            return base.IsDeleted();
        }
    }
}
