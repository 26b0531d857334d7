/// <summary>
/// Message carrying a Stage and isOpen, which is true by default.
/// </summary>
public class MessageGameStageOpened : Message
{
  public Stage openedStage;
  public bool isOpen;

  public MessageGameStageOpened(Stage stageToReport, bool openned = true)
  {
    this.openedStage = stageToReport;
    this.isOpen = openned;
  }
}
