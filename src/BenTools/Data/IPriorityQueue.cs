/*
 * Priority queue that is also a list: Push returns an int, and Update takes an index.
 */
using System;
using System.Collections;

namespace BenTools.Data {
    public interface IPriorityQueue : IList, ICollection, ICloneable {
        int Push ( object O );
        object Pop ();
        object Peek ();
        void Update ( int i );
    }
}
