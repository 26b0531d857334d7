/*
 * Keeps the first started Loader as the shared Instance across scene loads; later copies remove
 * their own component.
 */
using UnityEngine;

public class Loader : MonoBehaviour
{
	static Loader _instance;

	public static Loader Instance{ get { return _instance; } }
	public string fileToLoad;
	public string pathToLoad;

	public virtual void Start(){
		DontDestroyOnLoad (this);
		
		if (_instance != null) {
			
			Destroy (this);
		}else{
			
			_instance = this;
		}
	}
}
