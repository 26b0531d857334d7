/*
 * Unity property attribute that stores a Type given at construction.
 */
using System;
using UnityEngine;

public class BitMaskAttribute : PropertyAttribute
{
    public Type propType;
    public BitMaskAttribute(Type pType)
    {
        propType = pType;
    }
}
