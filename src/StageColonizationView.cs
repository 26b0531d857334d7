using System.Collections;
using System.Linq;
using UnityEngine;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;

/// <summary>
/// Stage that plays the colonization cinematic of the local player's race on the new colony's
/// biome, with music, ambience and subtitles, then hands back to the galaxy, whose camera goes on
/// to the planet view.
/// </summary>
public class StageColonizationView : Stage
{
    public static string Identifier = "ColonizationScreen";

    // Cinematic path. {0} is the race file name, {1} the biome key.
    const string prefabPath = "ContentPrefabs/Cinematics/Colonization/{0}/Colonization_{1}";
    const string placeHolderPrefabPath = "ContentPrefabs/Cinematics/Colonization/PlaceHolder/Colonization_Placeholder";

    public float cinematicDuration = 12f;
    public float skipButtonDelay = 1f;

    private VisualPlanetData planet;
    private UIStateColonization uiState;
    private CinematicSubtitlePlayer subtitlePlayer;
    private bool testMode;

    public void SetPlanet(VisualPlanetData planet)
    {
        this.planet = planet;
    }

    public VisualPlanetData GetPlanet()
    {
        return planet;
    }

    public override void OnStageEnabled()
    {
        base.OnStageEnabled();
        if (planet == null)
            return;

        testMode = false;
        uiState = UIManager.Get().PushState<UIStateColonization>();
        Launch(Client.GetLocalPlayerCivilization().race, planet.Biome);
    }

    public void LaunchTest(RaceType race, PlanetBiomeType biome)
    {
        testMode = true;
        Launch(race, biome);
    }

    private void Launch(RaceType race, PlanetBiomeType biome)
    {
        string path = string.Format(prefabPath, race.filename, biome.key);
        GameObject prefab = AssetManager.Get().Resource<GameObject>(path, false);
        if (prefab == null)
        {
            Debug.LogWarning("[StageColonizationView] Can not find colonization cinematic at [" + path + "], using the placeholder.");
            prefab = AssetManager.Get().Resource<GameObject>(placeHolderPrefabPath, false);
        }
        if (prefab != null)
        {
            GameObject clone = Instantiate(prefab);
            clone.transform.SetParent(transform);
            clone.transform.localPosition = Vector3.zero;
        }

        // Custom races have no narration, so they get no subtitles either.
        if (!race.isCustom)
        {
            subtitlePlayer = gameObject.GetComponent<CinematicSubtitlePlayer>();
            if (subtitlePlayer == null)
                subtitlePlayer = gameObject.AddComponent<CinematicSubtitlePlayer>();
            Canvas canvas = GetComponentsInChildren<Canvas>(true).FirstOrDefault(m => m.gameObject.name == "Canvas");
            subtitlePlayer.Init(race.filename.ToUpper(), "colonization", Localization.Get().GetCurrentSubtitleLanguage(), canvas);
        }

        AudioManager.Ref.Play("COLONIZATION_MUSIC", null, false, race.filename);
        AudioManager.Ref.Play("COLONIZATION_AMBIENCE", null, false, biome.key);

        StartCoroutine(PlayCinematic());
    }

    private IEnumerator PlayCinematic()
    {
        yield return new WaitForSeconds(skipButtonDelay);
        if (!testMode)
            uiState.ShowSkipButton();

        yield return new WaitForSeconds(cinematicDuration - skipButtonDelay);
        if (testMode)
        {
            StopAmbienceAndSFX();
            ColonizationVisualTestTool tool = GetComponent<ColonizationVisualTestTool>();
            if (tool != null)
                tool.OnCinematicEnd();
        }
        else
        {
            ExitCinematic();
        }
    }

    public void StopAmbienceAndSFX()
    {
        AudioManager.Ref.StopChannel("Music", false);
        AudioManager.Ref.StopChannel("Ambience", false);
        AudioManager.Ref.StopChannel("SFX", false);
    }

    /// <summary>
    /// Removes the cinematic clones and the subtitles; the stage itself stays.
    /// </summary>
    public void UnloadResources()
    {
        foreach (Transform child in transform.Cast<Transform>().ToList())
        {
            if (child.GetComponentInChildren<Canvas>(true) != null)
                continue;
            child.SetParent(null);
            Destroy(child.gameObject);
        }
        if (subtitlePlayer != null)
            subtitlePlayer.Exit();
    }

    /// <summary>
    /// Ends the cinematic, skipped or finished: back to the galaxy stage, and the sequencer may go
    /// on with the messages it held for this colonization.
    /// </summary>
    public void ExitCinematic()
    {
        StopAllCoroutines();
        StopAmbienceAndSFX();
        UnloadResources();
        if (testMode)
            return;

        // the colonization state and the transition under it (StageGalaxyView.RunColonizationSequence): the new
        // colony's planet screen is on top again
        UIManager.Get().PopState("StarToPlanetTransition");
        GameStage.Ref.PopStage();
        GameStage.Ref.RestoreCamera();
        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-11);
        Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
        planet = null;
    }
}
