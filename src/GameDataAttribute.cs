/*
 * Declares an attribute that carries an integer order, zero by default.
 */
using System;

public class GameDataAttribute : Attribute
{
    public int order = 0;

    public GameDataAttribute()
    {
    }
}
