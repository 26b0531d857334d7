/*
 * Signature matching Unity's log callback: message, stack trace and log type.
 */
using UnityEngine;

namespace Backend.Core {
    public delegate void UnityLogCallback ( string condition, string stackTrace, LogType type );
}
