/*
 * Plays an intro movie from the RawImage's MovieTexture with its audio, then fades out through
 * CustomCameraPostFX and hides itself and the effect object. The static isAnimating flag stays
 * true from Start until OnFadeOut, and LoginScreen polls it before showing its canvas. When
 * ShowIntroCinematic is off, Start goes straight to OnFadeOut.
 */
using UnityEngine;
using Backend;

public class CinematicIntro : MonoBehaviour {
	
	public float initTime = 0.5f;
	public float endTime = 0.2f;
	
	private MovieTexture movTexture;
	private UnityEngine.UI.RawImage rim;
	
	private const int TARGET_FRAMERATE = 200;
	public static bool isAnimating = false;
	public CustomCameraPostFX vfx;
	
	private bool skipping;
	
	void Start ()
	{
		var settings = UserSettings.GetSettings(UserSettings.Type.Interface);
        
        if(!settings.GetBool("ShowIntroCinematic"))
		{
			skipping = true;
            OnFadeOut();
			return;
		}

        Application.targetFrameRate = 60;
		
		isAnimating = true;
		rim = this.GetComponent<UnityEngine.UI.RawImage>();
		movTexture = (MovieTexture)rim.mainTexture;
		
		Invoke("Init",initTime);
		
		vfx.FadeOutEnd += new CustomCameraPostFX.OnFadeOutEnd(this.OnFadeOut);
		skipping = false;
	}
	
	void Init()
	{
		vfx.Reset();
		
		movTexture.Play ();
		rim.enabled = true;
		// The fade starts 3 seconds before the movie ends: a 10-second movie begins fading at 7
		// seconds, over endTime.
		Invoke ("EndMovie", movTexture.duration-3f);
		
		AudioSource aud = GetComponent <AudioSource>();
		aud.clip = movTexture.audioClip;
		aud.Play ();
	}
	
	void EndMovie() {
		vfx.StartFadeOut (endTime);
	}
	
	void Update(){
        if (skipping)
        {
            return;
        }
		
		if (Cursor.visible)
		{
			Cursor.visible = false;
		}
		
		var gameInput = GameInput.Get();

		if (gameInput.GetNavigationActionDown("CANCEL"))
		{
			skipping = true;
			// This also cancels a pending Init, so a skip before the movie starts fades out
			// without playing it.
			CancelInvoke();
			EndMovie ();
		}
	}
	
	void OnFadeOut()
	{
		if (LoginScreen.Instance != null)
			LoginScreen.Instance.OnSplashImageFadeOutEnd ();
		
		vfx.gameObject.SetActive(false);
		
		this.gameObject.SetActive(false);
		isAnimating = false;

		Cursor.visible = true;
	}
}
