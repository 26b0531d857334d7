/*
 * Top-level application states: initial, splash, menu, loading and in game.
 */
using Backend.Core;
using Backend.MatchSetup;
using GameCore.Utils;
using UnityEngine;

public enum GameState
{
	Initial,
	Splash,
	Menu,
	Loading,
	Game,
}
