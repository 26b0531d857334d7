/*
 * An attribute with no properties, usable as a marker on declarations.
 */
using System;

public class Networked : Attribute
{
    public Networked()
    {
    }
}
