/*
 * Contract for espionage notifications, each tied to an agent by its ID.
 */
namespace Backend.Espionage {
    public interface IEspionageNotification {
        int AgentID { get; }
    }
}
