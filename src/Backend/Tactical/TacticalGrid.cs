using System;
using System.Collections.Generic;
using GameCore.Utils;

namespace Backend.Tactical
{
    /// <summary>
    /// Spatial queries of a battle over the objects given to the last FillGrid (refilled every
    /// step). Radius queries measure from the objects' centres; collisions use each object's own
    /// box (TacticalObject.CheckPointCollision).
    /// </summary>
    [GameData]
    public class TacticalGrid
    {
        public Battlefield battlefield;

        [NonSerialized]
        private List<TacticalObject> objects = new List<TacticalObject>();

        public TacticalGrid()
        {
        }

        public TacticalGrid(Battlefield battlefield)
        {
            this.battlefield = battlefield;
        }

        public void FillGrid(List<TacticalObject> tacticalObjects)
        {
            objects = new List<TacticalObject>(tacticalObjects);
        }

        public List<TacticalObject> GetObjectsOnRadio(Vec3 pos, float radius, Func<TacticalObject, bool> filter = null)
        {
            var result = new List<TacticalObject>();
            float radiusSq = radius * radius;
            foreach (var tacticalObject in objects)
            {
                if (!tacticalObject.IsDeleted() && Vec3.DistanceSq(tacticalObject.position, pos) <= radiusSq && (filter == null || filter(tacticalObject)))
                    result.Add(tacticalObject);
            }
            return result;
        }

        public List<TacticalObject> GetShipsOnRadio(Vec3 pos, int side, float radius)
        {
            return GetObjectsOnRadio(pos, radius, o => o is TacticalShip && (int)o.BattlefieldSide == side);
        }

        public List<TacticalObject> GetEnemyShipsOnRadio(TacticalObject from, float radius)
        {
            return GetObjectsOnRadio(from.position, radius, o => o is TacticalShip && o.BattlefieldSide != from.BattlefieldSide);
        }

        /// <summary>
        /// Enemy objects that point defence can shoot down (missiles, fighters...).
        /// </summary>
        public List<TacticalObject> GetEnemyPDTargeteableOnRadio(TacticalObject from, float radius)
        {
            return GetObjectsOnRadio(from.position, radius, o => o.isPDBlockeable && o.BattlefieldSide != TaskForce.BattlefieldSide.None && o.BattlefieldSide != from.BattlefieldSide && o.CanBeAttacked());
        }

        public TacticalObject CheckPointCollisionAgainstAllObjects(Vec3 point, Func<TacticalObject, bool> filter = null)
        {
            foreach (var tacticalObject in objects)
            {
                if (IsSolid(tacticalObject) && (filter == null || filter(tacticalObject)) && CheckPointCollisionAgainstObject(tacticalObject, point) != null)
                    return tacticalObject;
            }
            return null;
        }

        /// <summary>
        /// What a shot of owner's side hits at point: a solid object of another side (enemy ships,
        /// obstacles).
        /// </summary>
        public TacticalObject CheckPointCollisionAgainstObjects(TacticalObject owner, Vec3 point)
        {
            return CheckPointCollisionAgainstAllObjects(point, o => o != owner && o.BattlefieldSide != owner.BattlefieldSide);
        }

        public TacticalObject CheckPointCollisionAgainstObject(TacticalObject target, Vec3 point)
        {
            return target.CheckPointCollision(point, target.GetCollisionOffest(), target.GetCollisionBounds()) ? target : null;
        }

        /// <summary>
        /// The first object (nearest to from) that the segment from-to enters, among those a shot
        /// of owner's side can hit; hitPoint is where it enters.
        /// </summary>
        public TacticalObject CheckSegmentCollision(TacticalObject owner, Vec3 from, Vec3 to, out Vec3 hitPoint)
        {
            TacticalObject hit = null;
            float best = float.MaxValue;
            foreach (var tacticalObject in objects)
            {
                if (tacticalObject == owner || !IsSolid(tacticalObject) || tacticalObject.BattlefieldSide == owner.BattlefieldSide)
                    continue;

                float t;
                if (SegmentEntersBox(tacticalObject, from, to, out t) && t < best)
                {
                    best = t;
                    hit = tacticalObject;
                }
            }

            hitPoint = hit != null ? from + (to - from) * best : Vec3.zero;
            return hit;
        }

        private static bool IsSolid(TacticalObject obj)
        {
            return !obj.IsDeleted() && !obj.HasState(TacticalObject.State.Destroyed) && !(obj is TacticalProjectile) && !(obj is TacticalNebulae);
        }

        /// <summary>
        /// Slab test in the object's own frame, with the box CheckPointCollision uses; t is the
        /// entry point as a fraction of the segment (0 when from is inside).
        /// </summary>
        private static bool SegmentEntersBox(TacticalObject obj, Vec3 from, Vec3 to, out float t)
        {
            Vec3? offset = obj.GetCollisionOffest();
            Vec3 centre = offset != null ? obj.position - offset.Value : obj.position;
            Vec3 half = (obj.GetCollisionBounds() ?? obj.cachedBounds) * 0.5f;
            Vec3 a = (from - centre) * obj.rotation;
            Vec3 d = (to - centre) * obj.rotation - a;

            float tMin = 0f;
            float tMax = 1f;
            t = 0f;
            if (!Slab(a.x, d.x, half.x, ref tMin, ref tMax) || !Slab(a.y, d.y, half.y, ref tMin, ref tMax) || !Slab(a.z, d.z, half.z, ref tMin, ref tMax))
                return false;

            t = tMin;
            return true;
        }

        private static bool Slab(float start, float dir, float half, ref float tMin, ref float tMax)
        {
            if (Math.Abs(dir) < 1e-6f)
                return start >= -half && start <= half;

            float t1 = (-half - start) / dir;
            float t2 = (half - start) / dir;
            if (t1 > t2)
            {
                float tmp = t1;
                t1 = t2;
                t2 = tmp;
            }

            tMin = Math.Max(tMin, t1);
            tMax = Math.Min(tMax, t2);
            return tMin <= tMax;
        }
    }
}
