/// <summary>
/// Message send when an stage gets loaded in the Herford game.
/// </summary>
public class MessageGameStageLoaded : Message
{
    public Stage loadedStage;

    /// <summary>
    /// UUIStatesController handles this message: it instantiates the stage's uiPrefab when that
    /// prefab has a UUIState.
    /// </summary>
    public MessageGameStageLoaded(Stage loadedStage)
    {
        this.loadedStage = loadedStage;
    }
}
