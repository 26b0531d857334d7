/*
 * States a spy can be in, including training, transit, capture and death.
 */
namespace Backend.Espionage {
    public enum SpyState {
        Training,
        Unassigned,
        InTransit,
        Active,
        Sleeping,
        Captured,
        Deceased
    }
}
