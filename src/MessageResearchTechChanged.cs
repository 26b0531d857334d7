/// <summary>
/// Message carrying the key of a newly selected research technology.
/// </summary>
public class MessageResearchTechChanged : Message {
    public string selectedTechKey;

	public MessageResearchTechChanged(string tech_area)
	{
        selectedTechKey = tech_area;
	}
}
