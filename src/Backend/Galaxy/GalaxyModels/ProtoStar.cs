using UnityEngine;
using Geometry;
using Geometry.Structures;
using GameCore.Utils;
using System.Collections.Generic;

namespace Backend.Galaxy.GalaxyModels
{
    /// <summary>
    /// Implements a star clustering system.
    /// 
    /// Acts as an obstacle structure in the star forming process.
    /// </summary>
    public class ProtoStar
    {
        // Constraint area around star.
        Circle separationBody;
        /// <summary>
        /// Only the separation circle's center is reported as the position; the constraining circle
        /// runs ahead during a move and is realigned when the move ends.
        /// </summary>
        Circle constrainingBody;
        Vec2 velocity;
        Vec2 lastVelocity;


        public ProtoStar(Vec2 initialPosition, float starSeparation)
        {
            separationBody = new Circle(initialPosition, starSeparation);
            // The tiny fixed radius lets the constraining body be treated almost as a point when
            // tested against boundary segments.
            constrainingBody = new Circle(initialPosition, 0.01f);
            velocity = Vec2.Zero;
        }

        

        public Vec2 GetPosition()
        {
            
            return separationBody.center;
        }

        public float GetRadiusOfInfluence()
        {
            return separationBody.radius;
        }

        public float GetConstrainingRadius()
        {
            return constrainingBody.radius;
        }

        public Circle GetMotionRange()
        {
            // The reach for one update is the constraining radius plus the pending speed, so
            // boundaries outside this circle cannot be hit this step.
            return new Circle(constrainingBody.center, constrainingBody.radius + velocity.Length);
        }

        /// <summary>
        /// Apply an incremental force to the attraction body.
        /// </summary>
        /// <param name="force">Force to apply.</param>
        public void ApplyForce(Vec2 force)
        {
            // Forces accumulate until the next position update, which consumes and zeroes the
            // velocity.
            velocity += force;
        }

        /// <summary>
        /// Undo the last movement along the force application.
        /// Assumes lossless dynamics (i.e. no additional velocity or acceleration sources).
        /// </summary>
        public void RevertMovement()
        {
            // Only the last update's displacement is subtracted, so a single step can be undone, and
            // undoing twice in a row moves nothing because lastVelocity is zeroed.
            constrainingBody.center -= lastVelocity;
            separationBody.center = constrainingBody.center;
            velocity = Vec2.Zero;
            lastVelocity = Vec2.Zero;
        }

        /// <summary>
        /// Updates position by sampling current movement.
        /// </summary>
        public void UpdatePosition(List<Segment2d> potentialBoundaries)
        {
            // A zero velocity leaves both bodies untouched and keeps lastVelocity from the
            // previous move.
            if (velocity != Vec2.Zero)
            {
                lastVelocity = velocity;
                // The boundary list is consumed: each pass removes one segment, so the caller's
                // list is empty afterwards.
                if (potentialBoundaries.Count > 0)
                {
                    Vec2 totalDisplacement = Vec2.Zero;
                    Vec2 displacement;
                    int moveBoundaryIndex = -1;
                    // Constrain movement once per potential boundary.
                    for (int passage = potentialBoundaries.Count - 1; passage >= 0; --passage)
                    {
                        // Index 0 is the default slide direction when no boundary cuts the motion
                        // short.
                        moveBoundaryIndex = 0;
                        displacement = velocity;
                        // Find the shortest displacement towards the nearest obstacle.
                        for (int index = 0; index < potentialBoundaries.Count; ++index)
                        {
                            Vec2 distanceToImpact = GetDistanceToImpact(potentialBoundaries[index]);

                            // A boundary wins only if it stops the body strictly sooner than the
                            // remaining velocity.
                            if (displacement.LengthSq > distanceToImpact.LengthSq)
                            {
                                displacement = distanceToImpact;
                                moveBoundaryIndex = index;
                            }
                        }

                        // A blocked move keeps the leftover velocity for sliding; an unblocked
                        // move spends all of it.
                        if (displacement.LengthSq < velocity.LengthSq)
                        {
                            velocity -= displacement;

                        }
                        else
                        {
                            displacement = velocity;
                            velocity = Vec2.Zero;
                        }

                        totalDisplacement += displacement;
                        constrainingBody.center += displacement;

                        // Slide the remaining movement along the hit boundary.
                        
                        velocity = Vec2.Project(velocity, potentialBoundaries[moveBoundaryIndex].Director).Normal() * velocity.Length;
                        potentialBoundaries.RemoveAt(moveBoundaryIndex);
                    }
                    
                    // Rebuilds the center from the pre-move position so the per-pass increments
                    // are not applied twice.
                    constrainingBody.center = separationBody.center + totalDisplacement;
                    
                    
                }
                // Any velocity left after the last slide is applied freely, and both circles end
                // on the same center.
                constrainingBody.center = constrainingBody.center + velocity;
                lastVelocity = constrainingBody.center - separationBody.center;
                separationBody.center = constrainingBody.center;
                velocity = Vec2.Zero;
            }
        }

        /// <summary>
        /// Returns the vector from the constraining center to where it would stop against one
        /// segment, never longer than the current velocity.
        /// </summary>
        private Vec2 GetDistanceToImpact(Segment2d boundarySegment)
        {
            Vec2 impactPoint = DistanceChecks.GetIntersectionPoint(boundarySegment, velocity, constrainingBody);
            Vec2 displacement = impactPoint - constrainingBody.center;
            
            // Error check: impossible to move as far with this collision.
            if (displacement.LengthSq > velocity.LengthSq)
            {
                // Return displacement of velocity.
                displacement = velocity;
            }

            return displacement;
        }


    }

}
