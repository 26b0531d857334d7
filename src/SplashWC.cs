/*
 * Plays a splash movie with its audio while the SecureLogin scene loads additively, then fades out
 * through CustomCameraPostFX. When ShowIntroCinematic is off, the scene still loads and OnFadeOut
 * runs at once, activating splashImg and deactivating this object. Otherwise Init runs after
 * initTime, tells LoginScreen the movie started, and schedules EndMovie for the full movie
 * duration. The fade's FadeOutEnd event then leads to OnFadeOut.
 */
using UnityEngine;
using Backend;

public class SplashWC : MonoBehaviour {

	public GameObject splashImg;

	public float initTime = 0.01f;
	public float endTime = 0.01f;

	private MovieTexture movTexture;
	private UnityEngine.UI.RawImage rim;

    private const int TARGET_FRAMERATE = 200;
    public static bool isAnimating = false;
	public CustomCameraPostFX vfx;

	void Start () {
        var skipIntro = !UserSettings.GetSettings(UserSettings.Type.Interface).GetBool("ShowIntroCinematic");
        if (skipIntro)
        {
        	Application.targetFrameRate = 60;
            Application.LoadLevelAdditiveAsync("SecureLogin");
            OnFadeOut();
            return;
        }

        Application.targetFrameRate = 60;

		isAnimating = true;
		rim = this.GetComponent<UnityEngine.UI.RawImage>();
		movTexture = (MovieTexture)rim.mainTexture;
	
		Invoke("Init",initTime);

		vfx.FadeOutEnd += new CustomCameraPostFX.OnFadeOutEnd(this.OnFadeOut);
        Application.LoadLevelAdditiveAsync("SecureLogin");
	}

	void Init(){
		vfx.Reset();
		movTexture.Play ();
		rim.enabled = true;

		Invoke ("EndMovie", movTexture.duration);

		AudioSource aud = GetComponent <AudioSource>();
		aud.clip = movTexture.audioClip;
		aud.Play ();

		// Instance stays null until some LoginScreen has run Awake, so the call is skipped before
		// that.
		if (LoginScreen.Instance != null)
        {
            LoginScreen.Instance.OnSplashMovieStart();
        }
    }

    void EndMovie(){        
        vfx.StartFadeOut (endTime);
	}

	void Update(){
        if (Cursor.visible)
        {
            Cursor.visible = false;
        }
	}

    void OnFadeOut()
    {
        splashImg.SetActive(true);
        this.gameObject.SetActive(false);
    }
}
