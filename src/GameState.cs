using Backend.Core;
using Backend.Diagnostic;
using Backend.MatchSetup;
using Backend.Rand;
using GameCore.Linq.Extensions;
using GameCore.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Initial is 0, so an unassigned GameState reads as Initial.
/// </summary>
public enum GameState
{
	Initial,
	Splash,
	Menu,
	Loading,
	Game,
}
