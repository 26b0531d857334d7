using Backend.Diplomacy;

/// <summary>
/// Two civilizations changed their diplomatic status, for example to war.
/// </summary>
public class MessageDiplomaticDeclaration : Message
{
    public Relationship.DiplomaticStatus type;
}
