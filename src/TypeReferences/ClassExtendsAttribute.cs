using UnityEngine;
using System;

namespace TypeReferences
{
    /// <summary>
    /// Inherits from ClassTypeConstraintAttribute. Used to restrict assignable class types to just those classes which extend a specified class.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field, AllowMultiple = false )]
    public sealed class ClassExtendsAttribute : ClassTypeConstraintAttribute
    {
        #region Constructors

        public ClassExtendsAttribute()
        {
        }

        public ClassExtendsAttribute( Type baseType )
        {
            this.BaseType = baseType;
        }

        #endregion

        #region Properties

        public Type BaseType { get; private set; }

        #endregion

        #region Overrides

        /// <summary>
        /// A type passes only if the base constraint accepts it and it is assignable to BaseType.
        /// BaseType itself is rejected, so [ClassExtends(typeof(A))] excludes A.
        /// </summary>
        public override bool IsConstraintSatisfied( Type type )
        {
            return base.IsConstraintSatisfied( type ) && BaseType.IsAssignableFrom( type ) && type != BaseType;
        }

        #endregion
    }
}
