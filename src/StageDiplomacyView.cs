/*
 * Stage for the diplomacy screen. It keeps the front end's own lists of known major and
 * independent civilizations: Init seeds them from the backend, and messages from the late message
 * sink add to them. Launch swaps in the stage camera and pushes the diplomacy UI state, and End
 * undoes those steps in reverse. ShowEmperor loads each race's emperor model lazily, caches the
 * instances by name, and shows one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using UnityEngine;

public class StageDiplomacyView : Stage {
  public Transform emperorContainer;

  public static string Identifier = "DiplomaticScreen";

  private GameObject emperor;
  public BlackFade blackFade;

  /// <summary>
  /// Race of the emperor on display; empty means none. End clears it, so the next ShowEmperor loads
  /// again even for the same race.
  /// </summary>
  private string currentEmperorRace = string.Empty;

  /// <summary>
  /// Every emperor instance created so far, kept inactive while unused and looked up again by
  /// GameObject name.
  /// </summary>
  private List<GameObject> emperors = new List<GameObject>();

  private List<MajorCivilization> knowMajorCivilizationsInFrontEnd = new List<MajorCivilization>();
  private List<IndependentCivilization> knowIndependentsCivilizationInFrontEnd = new List<IndependentCivilization>();

  /// <summary>
  /// Set by Launch; -1 is both the default and the value Launch gets when no ID is given.
  /// </summary>
  int diplomacyViewMajorCivilizationID = -1;

  public List<MajorCivilization> GetKnowMajorCivilizationsInFrontEnd()
  {
    return knowMajorCivilizationsInFrontEnd;
  }

  public List<IndependentCivilization> GetKnowIndependentsCivilizationsInFrontEnd()
  {
    return knowIndependentsCivilizationInFrontEnd;
  }

  /// <summary>
  /// Non-major civilizations always give false, because only a successful cast to MajorCivilization
  /// reaches the lookup.
  /// </summary>
  public bool KnowMajorCivilizationInFrontEnd(Civilization civilization)
  {
    MajorCivilization majorCivilization = null;

    if(civilization.IsMajorCivilization())
    {
      majorCivilization = civilization as MajorCivilization;
    }

    if(majorCivilization == null)
    {
      return false;
    }

    return knowMajorCivilizationsInFrontEnd.Contains(majorCivilization);
  }

  public bool KnowIndependentCivilizationInFrontEnd(IndependentCivilization independentCivilization)
  {
    return knowIndependentsCivilizationInFrontEnd.Contains(independentCivilization);
  }
  public void Init() {
    RefreshKnowDataFromBackend();
  }

  public override void OnStageLoaded() {
    base.OnStageLoaded();
    // Registered on the late sink here and removed again in OnStageDestroyed, so messages arrive
    // only while the stage exists.
    VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageAudienceFrontend>(this);
    VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageIndependentFirstContact>(this);
  }

  public override void OnStageDestroyed()
  {
    VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageAudienceFrontend>(this);
    VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageIndependentFirstContact>(this);
    base.OnStageDestroyed();
  }

  /// <summary>
  /// Swaps the camera only when SceneInfo has one, then pushes UIStateDiplomacy and loads its data.
  /// </summary>
  public void Launch(int diplomacyViewMajorCivilizationID = -1) {
    this.diplomacyViewMajorCivilizationID = diplomacyViewMajorCivilizationID;

    Camera diplomacyViewCamera = gameObject.GetComponent<SceneInfo>().SceneCamera;
    if(diplomacyViewCamera != null)
    {
      GameStage.Ref.ChangeCamera(diplomacyViewCamera);
    }

    UIStateDiplomacy diplomacyView = UIManager.Get().PushState<UIStateDiplomacy>();
    diplomacyView.LoadDiplomacyData();
  }

  public override void OnStageEnabled()
  {
    base.OnStageEnabled();
    this.blackFade.Reset();
  }

  public void ShowEmperor(string raceName) {
    //if it's not our stage, return
    if(GameStage.Ref.CurrentStage != this) {
      return;
    }

    // The name is passed through ShieldResource before the comparison, so the cache key is the
    // returned name rather than the caller's.
    raceName = Client.Get().ShieldResource(raceName, true); //Overriden by some Civs (!), tried to make this mod-friendly
    // Asking again for the race already shown does nothing and starts no second coroutine.
    if (currentEmperorRace.Equals(raceName)) {
      return;
    }
    
    currentEmperorRace = raceName;
    StartCoroutine(InstantiateEmperor(0.1f));
  }

  private IEnumerator InstantiateEmperor(float delay) {
    // The old emperor is hidden at once, before the 0.1 second wait, so two models never show
    // together.
    if (emperor != null) emperor.SetActive(false);

    yield return new WaitForSeconds(delay);

    emperor = emperors.FirstOrDefault(e => e.name.ToUpper() == currentEmperorRace.ToUpper());
    if (emperor == null) {
      GameObject emperorPrefab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/DiplomacyView/" + currentEmperorRace, true);

      //Added rotation, was at least for some CIVs not always default... leading to "spare emperors" which did not bow (since it was rotated 180°)
      emperor = (GameObject)Instantiate(emperorPrefab, emperorContainer.position, emperorContainer.rotation);
      emperor.name = currentEmperorRace;
      Animator emperorAnimatorComponent = emperor.GetComponentsInChildren<Animator>(true).FirstOrDefault();
      if (emperorAnimatorComponent != null)
      {
        GameObject emperorAnimatorGameObject = emperorAnimatorComponent.gameObject;
        // The first Animator is searched for among inactive children too, and it gets at most one
        // CharacterAnimatorEventListener.
        if (emperorAnimatorGameObject != null && emperorAnimatorGameObject.GetComponent<CharacterAnimatorEventListener>() == null)
        {
          emperorAnimatorGameObject.AddComponent<CharacterAnimatorEventListener>();
        }
      }
      emperor.transform.parent = emperorContainer;
      emperors.Add(emperor);
    }

    emperor.SetActive(true);

    // reset position
    emperor.transform.localScale = new Vector3(1,1,1);
    emperor.transform.localEulerAngles = new Vector3(0,0,0);
    emperor.transform.localPosition = Vector3.zero;

    if ((emperor.GetComponent<HologramCharPosOffset>() != null)) {
      emperor.GetComponent<HologramCharPosOffset>().Animate();
    }
  }

  public override void OnMessage(Message message)
  {
    // Exact type checks, so a subclass of either message type matches neither branch.
    if(message.GetType() == typeof(MessageAudienceFrontend))
    {
      MessageAudienceFrontend messageAudienceFront = message as MessageAudienceFrontend;
      // Only introduction audiences addressed to the local civilization count; in that case the
      // sender becomes known.
      if(messageAudienceFront != null &&
          messageAudienceFront.GetTargetID() == Client.GetUniverse().GetLocalCivID() &&
          messageAudienceFront.GetAudienceEventData().GetEventKey() == AudienceEvent.EventKey.AUDIENCE_INTRODUCTION
        )
      {
        MajorCivilization civ = Client.GetUniverse().GetCivilizationByID(messageAudienceFront.GetSenderID()) as MajorCivilization;

        // The Contains checks keep both lists free of duplicates when a message repeats.
        if(!knowMajorCivilizationsInFrontEnd.Contains(civ))
        {
          knowMajorCivilizationsInFrontEnd.Add(civ);
        }
      }
    }
    else if(message.GetType() == typeof(MessageIndependentFirstContact))
    {

      MessageIndependentFirstContact independentMessage = message as MessageIndependentFirstContact;

      if(!knowIndependentsCivilizationInFrontEnd.Contains(independentMessage.civ))
      {
        knowIndependentsCivilizationInFrontEnd.Add(independentMessage.civ);
      }
    }
  }

  /// <summary>
  /// Clears both lists and rebuilds them: majors are the targets of the local player's diplomatic
  /// relationships, and independents come from knownIndependentCivilizations.
  /// </summary>
  void RefreshKnowDataFromBackend()
  {
    //reset know from frontend data
    knowMajorCivilizationsInFrontEnd.Clear();
    knowIndependentsCivilizationInFrontEnd.Clear();

    //Check if you met some major
    knowMajorCivilizationsInFrontEnd.AddRange(
      Client.GetLocalPlayerCivilization().diplomacy.relationships.Values.Select(m => m.target)
    );

    MajorCivilization myCiv = Client.GetLocalPlayerCivilization() as MajorCivilization;
    knowIndependentsCivilizationInFrontEnd.AddRange(myCiv.knownIndependentCivilizations);
    
  }

  /// <summary>
  /// Reverses Launch: pops the diplomacy UI, pops the stage, restores the camera, reports the
  /// screen as closed under Identifier, and last pops UIStateClearScreen.
  /// </summary>
  public override void End()
  {
    blackFade.Reset();

    currentEmperorRace = string.Empty;
    
    UIManager.Get().PopState<UIStateDiplomacy>(true);

    GameStage.Ref.PopStage();
    GameStage.Ref.RestoreCamera();

    Client.Get().OnMessage(new MessageOnScreenClosed(StageDiplomacyView.Identifier));
    UIManager.Get().PopState<UIStateClearScreen>(true);
  }
}
