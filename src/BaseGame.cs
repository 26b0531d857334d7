/*
 * Game controller contract for turn passing, connection failure, migration, entering the players
 * stage, quit requests, and loading a universe with its configuration.
 */
using System.Collections;
using Backend.Core;
using Backend.MatchSetup;

public interface BaseGame
{
	bool CanPassTurn();

	void OnConnectionFailed();

	void DoChangeTurn();

	void OnMigrationComplete();

	void OnEnteredPlayersStage();

	void RequestApplicationQuit(bool calledByOnApplicationQuit = false);

	IEnumerator Load(Universe u, ConfigGame config);
}
