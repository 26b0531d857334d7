// Stand-in for Scaleform's Unity camera, manager and creation parameters (no Flash player): only the members the game
// calls or overrides. The manager keeps the movie list; a movie counts as loaded on the frame after it is added, when
// its root is handed to the movie's own OnRegisterSWFCallback as a loaded Flash file would; each frame every loaded
// movie gets Update.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Scaleform
{
	public class SFCamera : MonoBehaviour
	{
		public static Event simulatedEvent;

		protected SFManager SFMgr;
		public Movie currentFocusedMovie;
		public Movie lastFocusSent;

		public bool HasFocus { get; private set; } = true;

		public static SFMovieCreationParams CreateMovieCreationParams(string swfName, int depth, byte[] movieData, Color32 backgroundColor, bool overrideBackgroundColor)
		{
			return new SFMovieCreationParams { MovieName = swfName };
		}

		// No player, so no licence key is needed or checked.
		public void SF_SetKey(string key) { }

		public IEnumerator Init()
		{
			SFMgr = new SFManager();
			yield break;
		}

		public SFManager GetSFManager() { return SFMgr; }

		public virtual void OnGUI() { }

		public virtual void LateUpdate()
		{
			foreach (Movie movie in SFMgr.GetMovieList().ToArray())
			{
				if (movie.loadedRoot == null)
				{
					movie.loadedRoot = new Value(null, movie.MovieID);
					var register = movie.GetType().GetMethod("OnRegisterSWFCallback", new[] { typeof(Value) });
					if (register != null)
						((System.Action<Value>)System.Delegate.CreateDelegate(typeof(System.Action<Value>), movie, register))(movie.loadedRoot);
				}
				movie.Update();
			}
		}

		public virtual void OnDestroy() { }

		public virtual void OnApplicationMinimized(bool focus) { HasFocus = focus; }

		public virtual void SWFFocus(Movie movie)
		{
			currentFocusedMovie = movie;
			lastFocusSent = movie;
		}

		public virtual bool movieListenOver(Movie movie) { return true; }
	}

	public class SFManager
	{
		readonly List<Movie> movies = new List<Movie>();
		int lastMovieID;

		internal int NewMovieID() { return ++lastMovieID; }

		// A movie the game precaches (Movie.PreCache) waits off the list, unloaded, until the game shows it and clears
		// the mark (UIManager.AddSWF); the game finds it meanwhile among its own loading movies.
		public List<Movie> GetMovieList() { return movies.FindAll(m => !m.PreCache); }
		public int GetNumMovies() { return movies.Count; }
		public void AddMovie(Movie movie) { movies.Add(movie); }
		public void AddToReleaseList(int movieID) { movies.RemoveAll(m => m.MovieID == movieID); }

		// No text is drawn, so language and key lookup have nothing to act on.
		public void ApplyLanguage(string language) { }
		public void SetLocalizateKeyDelegate(System.Func<string, string> localizeKey) { }

		public bool ReplaceTexture(int movieID, string textureName, Texture texture) { return true; }
	}

	public class SFMovieCreationParams
	{
		public string MovieName;
		public ScaleModeType TheScaleModeType;
		public bool IsInitFirstFrame;
	}
}
