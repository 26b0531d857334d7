/*
 * Link kinds; Basic is the zero value and so the default.
 */
namespace Backend.Galaxy {
    public enum LinkType {
        Basic,
        Advanced
    }
}
