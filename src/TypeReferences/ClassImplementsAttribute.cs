using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TypeReferences
{
    /// <summary>
    /// Restricts selectable types to those which implement the specified interface.
    /// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class ClassImplementsAttribute : ClassTypeConstraintAttribute
    {
        /// <summary>
        /// What interface type should the selectable type implement?
        /// </summary>
        public Type InterfaceType { get; private set; }


        public ClassImplementsAttribute()
        {
        }

        public ClassImplementsAttribute(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }


        /// <summary>
        /// Requires the base abstract check and a direct match with an interface from
        /// GetInterfaces.
        /// </summary>
        public override bool IsConstraintSatisfied(Type type)
        {
            if (base.IsConstraintSatisfied(type))
            {
                foreach (var interfaceType in type.GetInterfaces())
                {
                    // If InterfaceType was never set it stays null and no interface matches, so
                    // every type is rejected.
                    if (interfaceType == InterfaceType)
                        return true;
                }
            }

            return false;
        }
    }
}
