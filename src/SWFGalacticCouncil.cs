using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using UnityEngine;

public class SWFGalacticCouncil : SWFMovie
{
	/// <summary>
	/// Cached council data for updating purposes.
	/// </summary>
	private GalacticCouncil council;

	/// <summary>
	/// Constructs a SWF from a file at the specified path.
	/// </summary>
	/// <param name='swfPath'>
	/// The on-disk location of the SWF file.
	/// </param>
	public SWFGalacticCouncil(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}

	#region SWF -> C#

	/// <summary>
	/// Populates our SWF with data from our proxy and is then invoked
	/// via the SWF. It also calls FillCandidates to display the candidates.
	/// </summary>
	public void FillScreen()
	{
		// cache proxy pointer
		council = Client.GetUniverse().galacticCouncil;

		// localize all text. do some concatenation.
		FlashString.Clear();
		// The SWF reads these fields by position, so the append order here must match the order
		// FillScreen expects on the SWF side.
		FlashString.Append(Localization.Get().GetText("FE_GALACTIC_COUNCIL"));
		FlashString.Append(Localization.Get().GetText("FE_GALACTIC_COUNCIL_DESCRIPTION"));
		string taproot = Localization.Get().GetText("FE_VOTE_FOR");
		taproot = StringEnrichment.Format(taproot, council.candidateA.Name);
		FlashString.Append(taproot);
		FlashString.Append(Localization.Get().GetText("FE_ABSTAIN_BUTTON"));
		FlashString.Append(Localization.Get().GetText("FE_VOTES_DOTS"));
		FlashString.Append(Localization.Get().GetText("FE_VICTORY"));
		FlashString.Append(Localization.Get().GetText("FE_CHANCELLOR_ELECTED"));
		FlashString.Append(Localization.Get().GetText("FE_RACES_TITLE"));
		FlashString.Append(Localization.Get().GetText("FE_DONE"));
		FlashString.Append(Localization.Get().GetText("FE_FINAL_RESULTS_UPPER"));
		// Raw numbers, not localized text; they share the same positional sequence as the strings
		// around them.
		FlashString.Append(council.TotalVotes());
		FlashString.Append(council.VotesNeededToWin());
		FlashString.Append(Localization.Get().GetText("FE_DONE"));
		FlashString.Append(Localization.Get().GetText("FE_SKIP"));
		FlashString.Append(Localization.Get().GetText("FE_UNDECIDED"));
		FlashString.Append(Localization.Get().GetText("FE_NOBODY_WON"));
		FlashString.Append(Localization.Get().GetText("FE_ABSTAINING"));
		string root = Localization.Get().GetText("FE_VOTE_FOR");
		root = StringEnrichment.Format(root, council.candidateB.Name);
		FlashString.Append(root);
		// The local player's own vote weight, shown as the starting count before anyone votes.
		int startingVotes = council.GetMemberVotes(Client.GetLocalPlayerCivilization());
		FlashString.Append("<p align='center'>" +
		                   $"<font size='20'><u>{Localization.Get().GetText("FE_VOTES_DOTS")}</u><br>" +
		                   $"{startingVotes}" + "</p>");
		// call SWF method
		CallSWFMethod("FillScreen", new object[] { FlashString.ToString() });
		// Runs after FillScreen so the candidate data arrives once the screen text is set; it
		// clears FlashString again, so it cannot run in between.
		FillCandidates();
	}

	/// <summary>
	/// Votes for the specified candidate ID.
	/// </summary>
	/// <param name="candidateID">Candidate ID.</param>
	public void VoteRace(int candidateID, int councilID)
	{
		// Stays null when the ID matches neither candidate, and CastVote then receives null.
		Civilization candidate = null;
		if (candidateID == council.candidateA.ID)
		{
			candidate = council.candidateA;
		}
		else if (candidateID == council.candidateB.ID)
		{
			candidate = council.candidateB;
		}
		// dispatch a stage message
		var stage = GameStage.Ref.GetStage<StageGalacticCouncilView>();
		stage.CastVote(candidate);
	}

	/// <summary>
	/// Function is invoked by our SWF when the intro animation is over.
	/// Tells our SWF we should show the candidates now.
	/// </summary>
	public void OnIntroAnimationEnded()
	{
		CallSWFMethod("ShowCandidates", new object[0]);
	}

	/// <summary>
	/// Fills the candidates.
	/// </summary>
	private void FillCandidates()
	{
		// Guards only this method; FillScreen already dereferences both candidates before calling
		// here.
		if (council == null || council.candidateA == null || council.candidateB == null)
		{
			Debug.LogError("no council or candidates");
			return;
		}
		// localize all text. do some concatenation.
		FlashString.Clear();
		// The numbered fields are positional indices read by the SWF; the two emperor names follow
		// at 9 and 10.
		FlashString.Append(council.ID);             // 0
		FlashString.Append(council.candidateA.Name);    // 1
		FlashString.Append(council.candidateA.race.color); // 2
		FlashString.Append(council.candidateA.race.logo); // 3
		FlashString.Append(council.candidateA.ID);  // 4
		FlashString.Append(council.candidateB.Name);    // 5
		FlashString.Append(council.candidateB.race.color); // 6
		FlashString.Append(council.candidateB.race.logo); // 7
		FlashString.Append(council.candidateB.ID);  // 8
		FlashString.Append(council.candidateA.EmperorName);
		FlashString.Append(council.candidateB.EmperorName);
		// call SWF method
		CallSWFMethod("FillCandidates", new object[] { FlashString.ToString() });
	}

	/// <summary>
	/// Skips votes and closes this SWF.
	/// </summary>
	public void OnSkipVotes()
	{
		// skip and close
		var stage = GameStage.Ref.GetStage<StageGalacticCouncilView>();
		stage.Skip();
	}

	/// <summary>
	/// User has closed the SWF.
	/// </summary>
	public void OnCloseClicked()
	{
		// skip and close
		var stage = GameStage.Ref.GetStage<StageGalacticCouncilView>();
		stage.Skip();
	}

	/// <summary>
	/// Shows the request for vote text and subtitle (Please cast your vote!)
	/// </summary>
	public void ShowRequestVote()
	{
		CallSWFMethod("ShowRequestVote", new object[0]);
	}

	/// <summary>
	/// Switches the SWF to its second step before pushing the counts, so the totals land on the
	/// visible step.
	/// </summary>
	public void ShowVote(int candidateA, int candidateB, int abstain)
	{
		CallSWFMethod("ShowStepTwo", new object[0]);
		CallSWFMethod("UpdateVotes", new object[] { candidateA, candidateB, abstain });
	}

	public void ShowFinalResults()
	{
		var stage = GameStage.Ref.GetStage<StageGalacticCouncilView>();
		// get defacto winner race (can be null)
		MajorCivilization winnerMajorCiv = stage.GetWinnerMajorCivilization();
		// get players that voted for candidateA and calculate total votes for candidateA
		// get players that voted for candidateB and calculate total votes for candidateB
		// get players that voted abstention
		FlashString.Clear();
		List<Civilization> candidateACivs = new List<Civilization>();
		List<Civilization> candidateBCivs = new List<Civilization>();
		List<Civilization> unvotedCivs = new List<Civilization>();
		int candidateATotalVotes = 0;
		int candidateBTotalVotes = 0;

		// Bounded by the result count but indexes councilMembers, so it assumes every one of the
		// first that many members has an entry in electionResults.
		for (int i = 0; i < council.electionResults.Count; i++)
		{
			// iterate through council members
			Civilization elem = council.councilMembers[i];
			// Compared by reference to the candidate objects; any other choice, including none, is
			// counted under the third column.
			if (council.electionResults[elem].choice == council.candidateA)
			{
				// votes for candidate A
				candidateACivs.Add(elem);
				// Totals add each member's vote weight, not one per member; e.g. weights 3 and 2
				// for A give 5.
				candidateATotalVotes += council.electionResults[elem].voteValue;
			}else if (council.electionResults[elem].choice == council.candidateB)
			{
				candidateBCivs.Add(elem);
				candidateBTotalVotes += council.electionResults[elem].voteValue;
			}
			else
			{
				unvotedCivs.Add(elem);
			}
		}
		// first column
		FlashString.PushStruct();
		// Each column is one struct holding a struct per voter (name, weight), closed by an empty
		// string, which still leaves the column non-empty when nobody is listed.
		foreach (var elem in candidateACivs)
		{
			FlashString.PushStruct();
			FlashString.Append(elem.Name);
			FlashString.Append(council.electionResults[elem].voteValue);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// second column
		FlashString.PushStruct();
		foreach (var elem in candidateBCivs)
		{
			FlashString.PushStruct();
			FlashString.Append(elem.Name);
			FlashString.Append(council.electionResults[elem].voteValue);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// third column
		FlashString.PushStruct();
		foreach (var elem in unvotedCivs)
		{
			FlashString.PushStruct();
			FlashString.Append(elem.Name);
			FlashString.Append(council.electionResults[elem].voteValue);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		// results bottom
		FlashString.Append(candidateATotalVotes);
		FlashString.Append(candidateBTotalVotes);
		// Without a winner a single empty field replaces the four winner fields, so the SWF must
		// tell the two layouts apart by that field.
		if (winnerMajorCiv != null)
		{
			FlashString.Append(winnerMajorCiv.Name);
			FlashString.Append(winnerMajorCiv.race.color);
			FlashString.Append(winnerMajorCiv.race.logo);
			FlashString.Append(Localization.Get().GetText("FE_CHANCELLOR_ELECTED"));
		}
		else
		{
			FlashString.Append(string.Empty);
		}
		CallSWFMethod("ShowFinalResults", new object[] { FlashString.ToString() });
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	#endregion

	#region C# -> SWF

	public override void OnMessage(Message msg)
	{

	}

	#endregion
}
