/*
 * Stages a galactic council election as a timed 3D scene. Launch clones the main and intro
 * cameras, builds emperor and candidate objects from council.electionResults and starts the intro.
 * Update then walks the StageState values in order, and most moves are state++. It reveals each
 * major civilization's vote once the previous animation ends plus timeBetweenVotes, pauses for the
 * local player's vote, then shows the tally and, with a winner, a victory animation. Time stamps
 * hold -1 while inactive and decide which branch of Update or Skip runs. Skip, reached through the
 * UI's Escape handler, hurries the current step; End closes the scene or shows the end-game popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.Civilizations;

public class StageGalacticCouncilView : Stage
{
    private UIStateGalacticCouncil stageUI;
    private GalacticCouncil council;

    public float candidateIntroDelay = 5f;

    public float emperorIntroDelay = 1f;
    public float emperorIntroLength = 6f;

    public int maxEmperors = 8;

    public GameObject emperorContainer;
    public GameObject leftTribune;
    public GameObject rightTribune;
    public float verticalTribuneOffset = -1f;

    public GameObject introCameraDirector;
    public Camera introCamera;
    public CouncilCamera mainSceneCamera;
    public GameObject TribunesBackground;
    public GameObject cameraStartPosition;

    public float victoriousCandidateRotation = 36f;

    /// <summary>
    /// The order matters: StartVotingSequence, OnEmperorFocused, ShowFinalResults and Skip advance
    /// with state++, so inserting or reordering values changes which state follows which.
    /// </summary>
    public enum StageState
    {
        Intro,
        VotingSequence,
        PlayerVote,
        FinalResults,
        VictoryDance,
        LeavingScene
    }

    private StageState state;
    public StageState State
    {
        get
        {
            return state;
        }
    }

    private MajorCivilization winner;

    /// <summary>
    /// Time the current vote animation finished, set by OnAnimationEnd or by the failsafe in
    /// Update; -1 while it has not. Update waits timeBetweenVotes past it before moving on.
    /// </summary>
    private float animationDoneTimeStamp = -1f;
    public float timeBetweenVotes = .5f;

    /// <summary>
    /// Time the current voter's reveal began; -1 while the camera is still moving toward a voter.
    /// Skip uses it to tell whether that voter's votes were already sent to the UI.
    /// </summary>
    private float animationStartTimeStamp = -1f;

    /// <summary>
    /// Index into sortedVoters of the voter being focused or shown.
    /// </summary>
    private int voterIndex;

    /// <summary>
    /// Seconds after a reveal starts before Update treats it as finished even without an
    /// OnAnimationEnd callback.
    /// </summary>
    public float votingAnimationFailsafe = 5f;

    /// <summary>
    /// Start of the intro camera animation; -1 once OnSceneIntroEnd runs, which stops the intro
    /// branch of Update.
    /// </summary>
    private float introTimeStamp = -1f;
    public float introLength =7f;

    public float candidateOffset = 1.5f;

    /// <summary>
    /// Set when the intro camera hands over; the candidates stay on display for
    /// candidateDisplayTime from here before voting starts.
    /// </summary>
    private float introEndTimeStamp = -1f;
    public float candidateDisplayTime = 3f;

    /// <summary>
    /// Set when the winner's victory animation ends; Update calls End once victoryDelayTime has
    /// passed.
    /// </summary>
    private float victoryDelayTimeStamp = -1f;
    public float victoryDelayTime = 2f;

    /// <summary>
    /// Clones of the scene cameras made in Launch, so they can be moved and animated without
    /// touching the originals; End destroys them.
    /// </summary>
    private CouncilCamera CameraDummyEnd;
    private Camera CameraDummyStart;
    private GameObject CameraDirectorDummyStart;

    /// <summary>
    /// Kept from the last MessagePlayerVictorius; when set, End shows the end-game popup instead of
    /// closing the scene.
    /// </summary>
    private MessagePlayerVictorius victoryMessage;

    /// <summary>
    /// Set by CastVote; until then OnAnimationEnd ignores animation ends during PlayerVote.
    /// </summary>
    private bool playerHasVoted;

    public virtual void Awake()
    {
    }
    /// <summary>
    /// Screen name sent in MessageOnScreenClosed when End closes the scene.
    /// </summary>
    public static string Identifier = "GalacticCouncilScreen";

    public override void Start()
    {
        SerializedData<EmperorAnimations>.ClearCollections();
        YamlHelper.LoadYamls(new List<string>() { "/DiplomacyView/CouncilVoterAnimations" });

        base.Start();

        // Election results arrive through OnMessage, which acts only while this stage is the
        // current one.
        Client.Get().RegisterMessageObserver<MessageCouncilElectionResult>(this);

        if (emperorContainer == null || leftTribune == null || rightTribune == null)
            Debug.LogError("Scene composition is incomplete, make sure emperor container and both tribunes are properly referenced.");
    }

    /// <summary>
    /// Keyed by civilization and filled with Add in PlaceEmperors, so both must be emptied between
    /// runs (End clears them) or a repeated key throws. candidates holds the two large candidate
    /// figures, separate from their tribune emperors.
    /// </summary>
    private Dictionary<Civilization, GameObject> emperors = new Dictionary<Civilization, GameObject>();
    private Dictionary<Civilization, GameObject> candidates = new Dictionary<Civilization, GameObject>();

    /// <summary>
    /// Major civilizations with the local player moved to the end, so the player always votes last.
    /// </summary>
    private List<Civilization> sortedVoters = new List<Civilization>();

    /// <summary>
    /// Resets every per-run field and timestamp, so a stage reused after End starts again from the
    /// intro.
    /// </summary>
    public void Launch(int civID = -1)
    {
        playerHasVoted = false;
        if (council == null)
            council = Client.GetUniverse().galacticCouncil;

        // Enable camera
        mainSceneCamera.gameObject.SetActive(true);

        // Create an invisible clone so we can move the camera around at will later without moving the actual camera object.
        CameraDummyEnd = (UnityEngine.Object.Instantiate(mainSceneCamera.gameObject, mainSceneCamera.transform.position, mainSceneCamera.transform.rotation) as GameObject).GetComponent<CouncilCamera>();
        // Keeps the clone beside the original in the hierarchy.
        CameraDummyEnd.transform.parent = mainSceneCamera.transform.parent;
        // We should do the same with the intro cut scene camera. The problem is that the animations are attached to the director

        CameraDirectorDummyStart = (UnityEngine.Object.Instantiate(introCameraDirector, introCameraDirector.transform.position, introCameraDirector.transform.rotation) as GameObject);
        CameraDirectorDummyStart.transform.parent = introCameraDirector.transform.parent;
        // The director clone is active only long enough to find its camera, because
        // GetComponentInChildren without includeInactive skips inactive objects.
        CameraDirectorDummyStart.SetActive(true);

        CameraDummyStart = CameraDirectorDummyStart.GetComponentInChildren<Camera>();

        CameraDirectorDummyStart.SetActive(false);

        // The originals and the intro clone stay disabled until RunSceneIntro switches to the
        // intro camera.
        mainSceneCamera.gameObject.SetActive(false);
        GameStage.Ref.RestoreCamera();

        state = StageState.Intro;

        //Disable in game options
        if (UIManager.Get().GetCurrentState() == UIManager.Get().GetState<UIStateInGameOptions>())
            UIManager.Get().PopState<UIStateInGameOptions>(true);

        //Setup State
        UIManager.Get().PushState(new UIState("ToGalacticCouncilViewTransition"));
        // The named transition state pushed just above is the one End pops by name when the scene
        // closes.
        UIManager.Get().GetCurrentState().Clear();

        UIManager.Get().PushState<UIStateGalacticCouncil>();

        stageUI = UIManager.Get().GetState<UIStateGalacticCouncil>();
        winner = null;
        animationDoneTimeStamp = -1f;
        animationStartTimeStamp = -1f;
        introEndTimeStamp = -1f;
        introTimeStamp = -1f;
        victoryDelayTimeStamp = -1f;
        voterIndex = 0;

        // PlaceEmperors must run first: RunSceneIntro reads sortedVoters and emperors.
        PlaceEmperors();
        RunSceneIntro();
    }

    private void RunSceneIntro()
    {
        // Update measures candidateIntroDelay and introLength from this time.
        introTimeStamp = Time.time;

        AudioManager.Ref.Play("MUSIC_GALACTIC_COUNCIL");

        // Without the intro clones the camera is not switched, but Update still ends the intro
        // after introLength.
        if (CameraDummyStart != null && CameraDirectorDummyStart != null)
        {
            CameraDummyEnd.gameObject.SetActive(false);
            CameraDirectorDummyStart.SetActive(true);
            // Stop before Play restarts the take from its beginning on every launch.
            CameraDirectorDummyStart.GetComponent<Animation>().Stop();
            CameraDirectorDummyStart.GetComponent<Animation>().Play("Take 001");
            GameStage.Ref.ChangeCamera(CameraDummyStart);

            // Hack so we don't create a build specific for assets baked in build.
            TribunesBackground.SetActive(false);

            CameraDirectorDummyStart.GetComponentInChildren<FadeTransition>().FadeIn();
        }

        // With no emperor intro time every emperor is shown at once, instead of OnSceneIntroEnd
        // revealing the hidden ones later.
        if (emperorIntroLength <= 0f)
        {
            // allow immediate voting
            for (int i = 0; i < sortedVoters.Count; ++i)
            {
                emperors[sortedVoters[i]].SetActive(true);
            }
        }
    }

    private void OnSceneIntroEnd()
    {
        // Clearing introTimeStamp ends the first Update branch; introEndTimeStamp starts the
        // candidate display timer, so the second branch calls StartVotingSequence
        // candidateDisplayTime later.
        introTimeStamp = -1f;
        introEndTimeStamp = Time.time;

        CameraDummyEnd.gameObject.SetActive(true);
        // The end camera is posed at cameraStartPosition before it becomes the active camera.
        MatchIntroCamera();
        GameStage.Ref.RestoreCamera();
        GameStage.Ref.ChangeCamera(CameraDummyEnd.GetComponent<Camera>());

        CameraDirectorDummyStart.SetActive(false);

        // Remove loading screen, modal walls etc.
        stageUI.OnIntroAnimationEnded();

        TribunesBackground.SetActive(true);

        for (int i = 0; i < sortedVoters.Count; ++i)
        {
            // skip directly to the idle pose for all non visible emperors
            if (!emperors[sortedVoters[i]].activeInHierarchy)
            {
                // Activation comes before SkipIntro so GetComponentInChildren, which ignores
                // inactive objects, can find the controller.
                emperors[sortedVoters[i]].SetActive(true);
                emperors[sortedVoters[i]].GetComponentInChildren<EmperorController>().SkipIntro();
            }
        }

        // Redistribution runs after every emperor is active.
        leftTribune.GetComponent<EmperorDistributor>().RedistributeEmperors();
        rightTribune.GetComponent<EmperorDistributor>().RedistributeEmperors();
    }


    /// <summary>
    /// Builds every emperor and both candidate figures hidden; the intro, OnSceneIntroEnd and the
    /// result steps reveal them later.
    /// </summary>
    private void PlaceEmperors()
    {
        // Reads the council from the universe directly rather than from the field set in Launch.
        GalacticCouncil council = Client.GetUniverse().galacticCouncil;

        sortedVoters = council.electionResults.Keys.Where(m => m is MajorCivilization).ToList();
        Civilization player = Client.GetLocalPlayerCivilization();
        // Remove then Add moves the player to the end; if the player is not among the results,
        // Remove does nothing and the player is still appended.
        sortedVoters.Remove(player);
        sortedVoters.Add(player);

        string resourcePath = "ContentPrefabs/GalacticCouncil/Emperors/";
        string placeholderPrefab = "PLACEHOLDER";
        GameObject prefab = null;

        // Example with five voters: Count / 2 is 2, so indices 0 and 1 go to the left tribune with
        // ResetAnimator(true), and indices 2 to 4, including the player, go to the right.
        for (int i = 0; i < sortedVoters.Count; ++i)
        {
            string shieldPath = Client.Get().ShieldResource(sortedVoters[i].race.filename);
            prefab = AssetManager.Get().Resource<GameObject>(resourcePath + shieldPath);

            GameObject emperorObject = UnityEngine.Object.Instantiate(prefab);
            // A prefab without an EmperorController is replaced by the placeholder, since every
            // later step looks that controller up.
            if (emperorObject.GetComponentInChildren<EmperorController>() == null)
            {
                var NotDefinedResourcePrefabErrorMassage = "[StageGalacticCouncilView] Emperor prefab: [{0}] not contains EmperorController Component! Using Emperor Placeholder: [{1}]";
                NotDefinedResourcePrefabErrorMassage = StringEnrichment.Format(NotDefinedResourcePrefabErrorMassage, resourcePath + shieldPath, resourcePath + placeholderPrefab);
                Client.LogError(NotDefinedResourcePrefabErrorMassage);
                UnityEngine.Object.DestroyImmediate(emperorObject);
                emperorObject = null;
                prefab = AssetManager.Get().Resource<GameObject>(resourcePath + placeholderPrefab);
                emperorObject = UnityEngine.Object.Instantiate(prefab);
            }
            
            emperors.Add(sortedVoters[i], emperorObject);
            emperors[sortedVoters[i]].GetComponentInChildren<EmperorController>().Empire = sortedVoters[i];
            emperors[sortedVoters[i]].GetComponentInChildren<EmperorController>().ResetAnimator(i < sortedVoters.Count / 2);
            emperors[sortedVoters[i]].transform.parent = transform;

            if (i < sortedVoters.Count / 2)
            {
                leftTribune.GetComponent<EmperorDistributor>().AddEmperor(emperors[sortedVoters[i]]);
            }
            else
            {
                rightTribune.GetComponent<EmperorDistributor>().AddEmperor(emperors[sortedVoters[i]]);
            }

            // Emperors start hidden; the intro or OnSceneIntroEnd activates them.
            emperors[sortedVoters[i]].SetActive(false);
        }

        resourcePath = "ContentPrefabs/GalacticCouncil/Candidates/";
        string shieldPathA = Client.Get().ShieldResource(council.candidateA.race.filename);
        // Candidate prefabs are loaded with false as the second argument, and a null result falls
        // back to the placeholder.
        prefab = AssetManager.Get().Resource<GameObject>(resourcePath + shieldPathA, false);
        if (prefab == null)
        {
            var placeholderPrefabA = "PLACEHOLDER";
            var NotDefinedResourcePrefabErrorMassage = "[StageGalacticCouncilView] Candidate prefab: [{0}] not contains EmperorController Component! Using Candidate Placeholder: [{1}]";
            NotDefinedResourcePrefabErrorMassage = StringEnrichment.Format(NotDefinedResourcePrefabErrorMassage, resourcePath + shieldPathA, resourcePath + placeholderPrefabA);
            Client.LogError(NotDefinedResourcePrefabErrorMassage);
            prefab = AssetManager.Get().Resource<GameObject>(resourcePath + placeholderPrefabA, false);
        }
        candidates.Add(council.candidateA, UnityEngine.Object.Instantiate(prefab));
        candidates[council.candidateA].transform.parent = transform;
        // Candidate A stands candidateOffset to the right of the container, B the same distance to
        // the left.
        RelocateEmperor(candidates[council.candidateA], Vector3.right * candidateOffset);
        candidates[council.candidateA].GetComponentInChildren<EmperorController>().Empire = council.candidateA;
        candidates[council.candidateA].GetComponentInChildren<EmperorController>().ResetAnimator(false);
        candidates[council.candidateA].SetActive(false);

        string shieldPathB = Client.Get().ShieldResource(council.candidateB.race.filename);
        prefab = AssetManager.Get().Resource<GameObject>(resourcePath + shieldPathB, false);
        if (prefab == null)
        {
            var placeholderPrefabB = "PLACEHOLDER";
            var NotDefinedResourcePrefabErrorMassage = "[StageGalacticCouncilView] Candidate prefab: [{0}] not contains EmperorController Component! Using Candidate Placeholder: [{1}]";
            NotDefinedResourcePrefabErrorMassage = StringEnrichment.Format(NotDefinedResourcePrefabErrorMassage, resourcePath + shieldPathB, resourcePath + placeholderPrefabB);
            Client.LogError(NotDefinedResourcePrefabErrorMassage);
            prefab = AssetManager.Get().Resource<GameObject>(resourcePath + placeholderPrefabB, false);
        }
        candidates.Add(council.candidateB, UnityEngine.Object.Instantiate(prefab));
        candidates[council.candidateB].transform.parent = transform;

        RelocateEmperor(candidates[council.candidateB], Vector3.left * candidateOffset);
        candidates[council.candidateB].GetComponentInChildren<EmperorController>().Empire = council.candidateB;
        candidates[council.candidateB].GetComponentInChildren<EmperorController>().ResetAnimator(true);
        candidates[council.candidateB].SetActive(false);

        // Only candidate B's figure is moved to the Tactical Shields layer.
        Unity3dExt.ChangeLayersRecursively(candidates[council.candidateB].transform, "Tactical Shields");
    }

    /// <summary>
    /// Called with the local player's choice; playerHasVoted is set first so the end of the
    /// player's vote animation can lead on to the final results.
    /// </summary>
    internal void CastVote(Civilization candidate)
    {
        playerHasVoted = true;
        Client.Send(new ActionCouncilVote(Client.GetLocalPlayerCivilization(), candidate, council));
    }

    public override void OnMessage(Message message)
    {
        base.OnMessage(message);

        if (GameStage.Ref.CurrentStage == this)
        {
            if (message is MessageCouncilElectionResult)
            {
                MessageCouncilElectionResult electionResult = message as MessageCouncilElectionResult;
                winner = electionResult.electionWinner;
                // The result message starts the reveal of the voter at voterIndex; winner is kept
                // for the tally poses and for the victory branch of Skip.
                ShowEmperorVote(sortedVoters[voterIndex]);
            }
            else if (message is MessagePlayerVictorius)
            {
                victoryMessage = message as MessagePlayerVictorius;
            }
        }
    }


    /// <summary>
    /// Moves Intro to VotingSequence. Independent civilizations are not in sortedVoters, so their
    /// votes go to the tally in one call here; for example two independents giving 2 and 3 votes to
    /// candidate A yield ShowVote(5, 0, 0).
    /// </summary>
    private void StartVotingSequence()
    {
        state++;
        introEndTimeStamp = -1f;

        candidates[council.candidateA].SetActive(false);
        candidates[council.candidateB].SetActive(false);

        leftTribune.GetComponent<EmperorDistributor>().RedistributeEmperors();
        rightTribune.GetComponent<EmperorDistributor>().RedistributeEmperors();
        leftTribune.GetComponent<EmperorDistributor>().OnVotingStarted();
        rightTribune.GetComponent<EmperorDistributor>().OnVotingStarted();

        int initialVotesForCandidateA = 0;
        int initialVotesForCandidateB = 0;
        int initialAbstentions = 0;

        List<Civilization> independentVoters = council.councilMembers.Where(civ => civ is IndependentCivilization).ToList();
        for (int i = 0; i < independentVoters.Count; i++)
        {
            Civilization voter = independentVoters[i];
            if (council.electionResults[voter].choice == council.candidateA)
                initialVotesForCandidateA += council.electionResults[voter].voteValue;
            else if (council.electionResults[voter].choice == council.candidateB)
                initialVotesForCandidateB += council.electionResults[voter].voteValue;
            else
                initialAbstentions += council.electionResults[voter].voteValue;
        }
        stageUI.ShowVote(initialVotesForCandidateA, initialVotesForCandidateB, initialAbstentions);
        // The first voter is focused without a camera move; OnEmperorFocused then shows its vote
        // or, for the player, asks for one.
        voterIndex = 0;
        FocusEmperor(sortedVoters[voterIndex], false);
    }

    /// <summary>
    /// Clears the end camera's focus and places it at cameraStartPosition with a fixed field of
    /// view; used when the intro ends and again for the final results.
    /// </summary>
    public void MatchIntroCamera()
    {
        // Adjust the end camera so transition is smoother
        CameraDummyEnd.FocusEmperor(null, null);
        CameraDummyEnd.transform.position = cameraStartPosition.transform.position;
        CameraDummyEnd.transform.rotation = cameraStartPosition.transform.rotation;
        CameraDummyEnd.GetComponent<Camera>().fieldOfView = 33;
    }

    /// <summary>
    /// Starts one voter's reveal. Only the bucket matching the choice gets that voter's voteValue,
    /// so each ShowVote call carries just the votes not yet sent. OnAnimationEnd is called back
    /// when the animation finishes.
    /// </summary>
    private void ShowEmperorVote(Civilization nextVoter)
    {
        animationStartTimeStamp = Time.time;

        int newCandidateAVotes = 0;
        int newCandidateBVotes = 0;
        int newAbstainingVotes = 0;
        if (council.electionResults[nextVoter].choice == council.candidateA)
            newCandidateAVotes = council.electionResults[nextVoter].voteValue;
        else if (council.electionResults[nextVoter].choice == council.candidateB)
            newCandidateBVotes = council.electionResults[nextVoter].voteValue;
        else
            newAbstainingVotes = council.electionResults[nextVoter].voteValue;

        stageUI.ShowVote(newCandidateAVotes, newCandidateBVotes, newAbstainingVotes);

        emperors[nextVoter].GetComponentInChildren<EmperorController>().PlayVote(council.electionResults[nextVoter], OnAnimationEnd);
    }

    /// <summary>
    /// Reparents under emperorContainer and resets scale and rotation, so the figure stands at the
    /// container position plus offset wherever it was before.
    /// </summary>
    private void RelocateEmperor(GameObject nextVoter, Vector3 offset)
    {
        nextVoter.transform.parent = emperorContainer.transform;

        nextVoter.transform.localScale = Vector3.one;
        nextVoter.transform.position = emperorContainer.transform.position + offset;
        nextVoter.transform.rotation = Quaternion.identity;

        // When a HologramCharPosOffset is present, its mesh position is updated for the new place
        // before it animates.
        if (nextVoter.GetComponentInChildren<HologramCharPosOffset>() != null)
        {
            nextVoter.GetComponentInChildren<HologramCharPosOffset>().UpdateMeshPosition();

            nextVoter.GetComponentInChildren<HologramCharPosOffset>().Animate();
        }
    }

    /// <summary>
    /// With smoothTransition the camera moves and calls OnEmperorFocused when done; otherwise it
    /// jumps and OnEmperorFocused runs at once, inside this call.
    /// </summary>
    private void FocusEmperor(Civilization nextVoter, bool smoothTransition)
    {
        EmperorController _controller = emperors[nextVoter].GetComponentInChildren<EmperorController>();
        if (smoothTransition)
        {
            CameraDummyEnd.FocusEmperor(_controller, OnEmperorFocused);
        }
        else
        {
            CameraDummyEnd.JumpToEmperor(_controller);
            OnEmperorFocused();
        }
    }


    /// <summary>
    /// The player's turn pauses the sequence: both timestamps are cleared so Update does not
    /// advance, the state becomes PlayerVote and the UI asks for a vote.
    /// </summary>
    private void OnEmperorFocused()
    {
        if (sortedVoters[voterIndex] == Client.GetLocalPlayerCivilization())
        {
            animationStartTimeStamp = -1f;
            animationDoneTimeStamp = -1f;

            UnityEngine.Debug.Log("Moving from " + state + " to " + (state + 1));
            state++;
            stageUI.RequestVote();
        }
        else
        {
            ShowEmperorVote(sortedVoters[voterIndex]);
        }
    }

    /// <summary>
    /// Moves PlayerVote to FinalResults, returns to the wide camera and shows both candidates
    /// posing for winner, which may be null.
    /// </summary>
    private void ShowFinalResults()
    {
        UnityEngine.Debug.Log("Moving from " + state + " to " + (state + 1));
        state++;

        MatchIntroCamera();

        voterIndex = council.councilMembers.Count;

        stageUI.ShowFinalResults();

        candidates[council.candidateA].SetActive(true);
        if (candidates[council.candidateA].GetComponentInChildren<EmperorController>() != null)
        {
            candidates[council.candidateA].GetComponentInChildren<EmperorController>().PoseForTally(winner);
        }

        candidates[council.candidateB].SetActive(true);
        if (candidates[council.candidateB].GetComponentInChildren<EmperorController>() != null)
        {
            candidates[council.candidateB].GetComponentInChildren<EmperorController>().PoseForTally(winner);
        }
    }

    /// <summary>
    /// A smooth move passes no callback; otherwise the camera attaches directly to the candidate.
    /// </summary>
    private void FocusCandidate(Civilization candidate, bool smoothTransition)
    {
        EmperorController _controller = candidates[candidate].GetComponentInChildren<EmperorController>();
        if (smoothTransition)
        {
            CameraDummyEnd.FocusEmperor(_controller, null);
        }
        else
        {
            CameraDummyEnd.AttachToCandidate(_controller);
        }
    }

    public override void End()
    {
        // Only the first EmperorController found under this object gets OnStageEnd.
        transform.GetComponentInChildren<EmperorController>().OnStageEnd();

        state = StageState.LeavingScene;
        // Without a victory message the scene closes and every per-run field is reset, so Launch
        // can run again; with one, the scene stays and the end-game popup takes over.
        if (victoryMessage == null)
        {
            UIManager.Get().PopState("ToGalacticCouncilViewTransition", true);
            GameStage.Ref.PopStage();
            GameStage.Ref.RestoreCamera();

            //send council screen closed message

            Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));

            leftTribune.GetComponent<EmperorDistributor>().Clear();
            rightTribune.GetComponent<EmperorDistributor>().Clear();
            emperors.Clear();

            foreach (GameObject candidate in candidates.Values)
            {
                UnityEngine.Object.Destroy(candidate);
            }

            // The camera clones from Launch are destroyed and their references nulled.
            UnityEngine.Object.Destroy(CameraDummyEnd.gameObject);
            UnityEngine.Object.Destroy(CameraDirectorDummyStart);
            CameraDummyEnd = null;
            CameraDirectorDummyStart = null;
            CameraDummyStart = null;
            candidates.Clear();

            winner = null;
            animationDoneTimeStamp = -1f;
            animationStartTimeStamp = -1f;
            introEndTimeStamp = -1f;
            introTimeStamp = -1f;
            victoryDelayTimeStamp = -1f;
            voterIndex = 0;
        }
        else
        {
            var popup = UIManager.Get().GetState<UIStateEndGamePopup>();
            // The popup is pushed only if none exists, so a repeated End neither stacks popups nor
            // calls OnGameEnded twice.
            if (popup == null)
            {
                UIManager.Get().PushState(new UIState("EmptyStateForever"));
                UIManager.Get().GetCurrentState().ClearUntil<UIStateStarmap>();

                MajorCivilization majorCiv = (Client.GetUniverse().GetObject(victoryMessage.CivID) as MajorCivilization);

                string victoryBridgeString = "VICTORY_DIPLOMATIC_AUDIO";

                // Keys come from the upper-cased race filename and victory type; a race filename
                // abc and a victory type Foo give ABC_VICTORY_TITLE and
                // ABC_VICTORY_FOO_DESCRIPTION.
                UIManager.Get().PushState(new UIStateEndGamePopup(Localization.Get().GetText(majorCiv.race.filename.ToUpper() + "_VICTORY_TITLE"), Localization.Get().GetText(majorCiv.race.filename.ToUpper() + "_VICTORY_" + victoryMessage.victoryType.ToString().ToUpper() + "_DESCRIPTION"), "assets/popup_headers/victory_diplomatic.png", victoryBridgeString, majorCiv));

                VelnotoGame game = VelnotoGame.Get();
                game.OnGameEnded(true, victoryMessage);
            }
        }
    }

    /// <summary>
    /// Hurries the current state by one step, after stopping any emperor audio that is still
    /// playing.
    /// </summary>
    public void Skip()
    {
        //stop vote
        AudioManager.Ref.StopChannel("Emperor");

        if (state == StageState.Intro)
        {
            // During the intro camera animation, jump to its end; between 0.5 s and
            // candidateDisplayTime after it, start voting. A skip in the first 0.5 s after the
            // intro ends does nothing.
            if (introTimeStamp != -1f && Time.time - introTimeStamp < this.introLength)
            {
                // progress fake intro and pull up UI of the actual scene
                CameraDummyStart.transform.position = CameraDummyEnd.transform.position;
                CameraDummyStart.transform.rotation = CameraDummyEnd.transform.rotation;

                // The candidates are shown here because Update's intro branch, which would reveal
                // them after candidateIntroDelay, will not run again.
                candidates[council.candidateA].SetActive(true);
                candidates[council.candidateB].SetActive(true);

                OnSceneIntroEnd();
            }
            else if (introEndTimeStamp != -1f && Time.time - introEndTimeStamp > .5f && (Time.time - introEndTimeStamp) < candidateDisplayTime)
            {
                // progress to the voting sequence
                StartVotingSequence();
            }
        }
        else if (state == StageState.VotingSequence)
        {
            // Nothing to skip once the player, always last, has been reached.
            if (voterIndex < sortedVoters.Count - 1)
            {
                emperors[sortedVoters[voterIndex]].GetComponentInChildren<EmperorController>().OnSkipSequence();

                int newCandidateAVotes = 0;
                int newCandidateBVotes = 0;
                int newAbstainingVotes = 0;

                // If the current voter's reveal has started, ShowEmperorVote already sent its
                // votes, so counting starts at the next voter. Example with five voters at index 1
                // mid-animation: voters 2 and 3 are summed and the camera moves to index 4, the
                // player.
                if (animationStartTimeStamp != -1f)
                    voterIndex++;

                while (voterIndex < sortedVoters.Count - 1)
                {
                    Civilization voter = sortedVoters[voterIndex];
                    if (council.electionResults[voter].choice == council.candidateA)
                        newCandidateAVotes += council.electionResults[voter].voteValue;
                    else if (council.electionResults[voter].choice == council.candidateB)
                        newCandidateBVotes += council.electionResults[voter].voteValue;
                    else
                        newAbstainingVotes += council.electionResults[voter].voteValue;

                    voterIndex++;
                }
                // Clearing both timestamps keeps Update from advancing while the camera moves;
                // OnEmperorFocused then asks for the player's vote.
                animationDoneTimeStamp = -1f;
                animationStartTimeStamp = -1f;
                stageUI.ShowVote(newCandidateAVotes, newCandidateBVotes, newAbstainingVotes);
                FocusEmperor(sortedVoters[voterIndex], true);
            }
        }
        else if (state == StageState.PlayerVote)
        {
            // Acts only once the player's own vote reveal has started.
            if (animationStartTimeStamp != -1f)
            {
                // Backdates the end by timeBetweenVotes plus one second, so the next Update passes
                // its wait at once and calls ShowFinalResults; with the default 0.5 s the stamp
                // lies 1.5 s in the past.
                animationDoneTimeStamp = Time.time - (timeBetweenVotes + 1);
                emperors[sortedVoters[voterIndex]].GetComponentInChildren<EmperorController>().OnSkipSequence();
            }
        }
        else if (state == StageState.FinalResults)
        {
            // Leaves only the winner's figure visible, or both when there is no winner.
            candidates[council.candidateA].SetActive(winner == null || winner == council.candidateA);
            candidates[council.candidateB].SetActive(winner == null || winner == council.candidateB);

            // With a winner the scene moves to VictoryDance; without one the end camera fades out,
            // and Update calls End once the fade is done.
            if (winner != null)
            {
                UnityEngine.Debug.Log("Moving from " + state + " to " + (state + 1));
                state++;

                stageUI.RemoveUI();

                // The winner's tribune emperor is taken out of both distributors and hidden, its
                // candidate figure moves to the container centre, and both tribunes shift by
                // verticalTribuneOffset.
                leftTribune.GetComponent<EmperorDistributor>().RemoveEmperor(emperors[winner]);
                rightTribune.GetComponent<EmperorDistributor>().RemoveEmperor(emperors[winner]);
                emperors[winner].SetActive(false);
                RelocateEmperor(candidates[winner], Vector3.zero);

                leftTribune.transform.position += Vector3.up * verticalTribuneOffset;
                rightTribune.transform.position += Vector3.up * verticalTribuneOffset;


                var emperorController = candidates[winner].GetComponentInChildren<EmperorController>();
                if (emperorController != null)
                {
                    emperorController.gameObject.transform.Rotate(Vector3.up, victoriousCandidateRotation);
                    // Its animation end sets victoryDelayTimeStamp through OnAnimationEnd, after
                    // which Update ends the scene.
                    emperorController.PlayResults(winner, OnAnimationEnd);
                }

                FocusCandidate(winner, false);
                AudioManager.Ref.Play(victoryMessage.victoryType.ToString().ToUpper());
            }
            else
            {
                // The fade starts only if none is running or finished, so repeated skips start it
                // once.
                if (!CameraDummyEnd.gameObject.GetComponentInChildren<FadeTransition>().IsActive && !CameraDummyEnd.gameObject.GetComponentInChildren<FadeTransition>().IsDone)
                {
                    CameraDummyEnd.gameObject.GetComponentInChildren<FadeTransition>().FadeOut();

                    stageUI.RemoveUI();
                }
            }
        }
    }

    /// <summary>
    /// Paces the scene as Skip hurries it: the intro (the candidates step in after candidateIntroDelay), the
    /// candidates' display, each vote after the last one's animation (or its failsafe) and timeBetweenVotes, the
    /// results after the player's vote, and the end once the results have faded out or the victory dance is over.
    /// </summary>
    public override void Update()
    {
        if (state == StageState.Intro && introTimeStamp != -1f)
        {
            candidates[council.candidateA].SetActive(Time.time - introTimeStamp >= candidateIntroDelay);
            candidates[council.candidateB].SetActive(Time.time - introTimeStamp >= candidateIntroDelay);
            if (Time.time - introTimeStamp >= introLength)
                OnSceneIntroEnd();
        }
        else if (state == StageState.Intro && introEndTimeStamp != -1f && Time.time - introEndTimeStamp >= candidateDisplayTime)
        {
            StartVotingSequence();
        }
        else if (state == StageState.VotingSequence || state == StageState.PlayerVote)
        {
            // A reveal running longer than votingAnimationFailsafe counts as finished even if
            // OnAnimationEnd never arrives.
            if (animationStartTimeStamp != -1f && animationDoneTimeStamp == -1f && Time.time - animationStartTimeStamp > votingAnimationFailsafe)
                animationDoneTimeStamp = Time.time;
            // Waits until timeBetweenVotes has passed since the animation ended; an end at 10 s
            // with 0.5 s spacing advances on the first frame after 10.5 s.
            if (animationDoneTimeStamp == -1f || Time.time - animationDoneTimeStamp <= timeBetweenVotes)
                return;
            animationDoneTimeStamp = -1f;
            animationStartTimeStamp = -1f;
            // In PlayerVote the finished animation is the player's own vote, the last one, so the
            // results follow; otherwise the next voter is focused smoothly.
            if (state == StageState.PlayerVote)
            {
                ShowFinalResults();
            }
            else
            {
                voterIndex++;
                FocusEmperor(sortedVoters[voterIndex], true);
            }
        }
        else if (state == StageState.FinalResults && CameraDummyEnd.GetComponentInChildren<FadeTransition>().IsDone
            || state == StageState.VictoryDance && victoryDelayTimeStamp != -1f && Time.time - victoryDelayTimeStamp > victoryDelayTime)
        {
            End();
        }
    }

    /// <summary>
    /// Null until a MessageCouncilElectionResult arrives, and again after End closes the scene
    /// without a victory.
    /// </summary>
    public MajorCivilization GetWinnerMajorCivilization()
    {
        return winner;
    }

    /// <summary>
    /// Callback for vote and victory animations. In VictoryDance it starts the victory delay;
    /// during PlayerVote it counts only after CastVote, so an ending before the player votes cannot
    /// trigger the results.
    /// </summary>
    private void OnAnimationEnd()
    {
        if (state == StageState.VictoryDance)
            victoryDelayTimeStamp = Time.time;
        else if (state != StageState.PlayerVote)
            animationDoneTimeStamp = Time.time;
        else if (state == StageState.PlayerVote && playerHasVoted)
            animationDoneTimeStamp = Time.time;
    }
}
