using System;
using UnityEngine;

namespace TypeReferences
{
    /// <summary>
    /// An abstract attribute which can be used to restrict the selectable types to a meaningful subset.
    /// </summary>
    public abstract class ClassTypeConstraintAttribute : PropertyAttribute
    {
        private bool _allowAbstract = false;
        private ClassGrouping _grouping = ClassGrouping.ByNamespaceFlat;


        /// <summary>
        /// Organizational grouping of types.
        /// </summary>
        public ClassGrouping Grouping { get { return _grouping; } set { _grouping = value; } }

        /// <summary>
        /// If set, abstract types will be allowed as the selection.
        /// </summary>
        public bool AllowAbstract { get { return _allowAbstract; } set { _allowAbstract = value; } }


        public virtual bool IsConstraintSatisfied(Type type)
        {
            // By default abstract types are rejected; setting AllowAbstract accepts every type.
            return AllowAbstract || !type.IsAbstract;
        }
    }
}
