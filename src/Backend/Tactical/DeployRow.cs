/*
 * Plain data holders for laying out a deployment: a row of squadrons with its hull class mass, a
 * row's length and top box position, and an axis-aligned box with size and position helpers.
 */
using System;
using System.Collections.Generic;

using GameCore.Utils;
namespace Backend.Tactical
{
    [GameData()]
    public class DeployRow
    {
        public List<TacticalSquadron> squadronList;
        public int hullClassMass;
    }

    [GameData()]
    public class RowInfo
    {
        public float rowLenght;
        public float topBoxPos;
    }

    [GameData()]
    public class Box2D
    {
        public float width;
        public float height;
        public Vec2 pos;

        public Box2D ()
        {
        }

        public Box2D (Vec2 pos, float width, float height)
        {
            this.pos = pos;
            this.width = width;
            this.height = height;
        }

        public float GetArea()
        {
            return width * height;
        }

        public float GetPerimeter()
        {
            return 2 * width + 2 * height;
        }

        public float GetHypotenuse()
        {
            return (float)Math.Sqrt(width * width + height * height);
        }

        public Vec2 GetCenter()
        {
            // pos is the box's top-left corner and y decreases going down, so pos (0,10) with
            // width 4 and height 6 gives the centre (2,7).
            return new Vec2(pos.x + width / 2f, pos.y - height / 2f);
        }
    }



}
