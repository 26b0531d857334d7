/*
 * Builds and drives a Scaleform build menu for either a colony or a worker ship. Each Fill
 * overload gathers buildables, splits them into states, and serializes each one through
 * SerializeBuildable into FlashString, then pushes the result with SetData and optionally opens
 * the menu. Flash calls back into OnBuildItem or OnBuildItemBulk, which send queue or worker-build
 * actions to the client and close the menu; isClosing blocks further fills and orders until
 * OnPopupClosed runs. The colony and workerShip fields pick which path SerializeBuildable and the
 * handlers take, so at most one should be set. A small timer-driven state machine plays advisor
 * voice lines while a recommendation icon is hovered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Backend.Settlements;
using Backend.Fleets;
using Backend.Galaxy;
using AI;
using Backend.Core;
using Scaleform;
using Backend.Research;
using Backend.Civilizations;
using Backend.Diplomacy;

public class SWFBuildPopup : SWFMovie
{
	/// <summary>
	/// Values are cast from the int Flash passes to OnBuildItem; SHIP_RACE and SHIP_PACK are also
	/// chosen from suffixes in the key.
	/// </summary>
	public enum BuildTypes
	{
		STRUCTURE,
		PROJECT,
		SHIP,
		SHIP_PACK,
		SHIP_RACE
	};

	/// <summary>
	/// Serialized as an int in each record, so the member order is part of the data sent to Flash.
	/// </summary>
	public enum BuildStates
	{
		IN_PROGRESS,
		QUEUED,
		AVAILABLE,
		LOCKED
	};

	private enum MentatAudioState
	{
		STOP,
		PLAY
	};

	/// <summary>
	/// Set by the colony Fill and cleared by ResetValues; when non-null, tooltips, stats, progress
	/// and build orders all use the colony path.
	/// </summary>
	private Colony colony = null;
	/// <summary>
	/// Set by the worker Fill; it is used only when colony is null, because every colony check
	/// comes first.
	/// </summary>
	private Ship workerShip = null;

	/// <summary>
	/// Index of the recommendation icon under the mouse, or -1 when none is hovered.
	/// </summary>
	private int currentRecomendationIndex = -1;
	/// <summary>
	/// Index of the last voice line played, so that FSM can tell when the hover has moved to a
	/// different icon.
	/// </summary>
	private int lastRecomendationIndex = -1;

	/// <summary>
	/// True from the moment Close is requested until Flash reports the popup closed, so that clicks
	/// or refreshes made in that window are ignored.
	/// </summary>
	private bool isClosing = false;
	private bool isRunningTutorial = false;


	/// <summary>
	/// Advisor picks for the current colony; SerializeBuildable compares each record against them
	/// by reference to fill its recommendation list.
	/// </summary>
	IBuildable militaryBuildeableRecomendation;
	IBuildable scientificBuildeableRecomendation;
	IBuildable productionBuildeableRecomendation;
	IBuildable socialBuildeableRecomendation;
	/// <summary>
	/// Collects every buildable serialized since the last Fill, so FindBuildableByHullKey can look
	/// up tutorial targets.
	/// </summary>
	private List<IBuildable> availableBuildables = new List<IBuildable>();

	//VO
	private AudioSourceConfig mentatAudioSourceConfig;
	/// <summary>
	/// Gates FSM in OnUpdate; the voice state machine runs only while this is true.
	/// </summary>
	private bool advisorRecomendationVOActive = false;
	private MentatAudioState mentatVoiceState = MentatAudioState.STOP;

	/// <summary>
	/// Seconds the mouse must stay on a recommendation before its voice line plays, and also the
	/// minimum gap before switching lines.
	/// </summary>
	private float timeToPlayMentatAudio = 1f;


	private float timer = 0f;

	public SWFBuildPopup( string swfPath ): base( swfPath, Scaleform.ScaleModeType.SM_ShowAll )
	{
		Priority = 3;
		AlwaysOnTop = true;
	}

	/// <summary>
	/// Only the right button is accepted; OnUpdate also tests this value before handling the close
	/// input.
	/// </summary>
	public override SWFMouseButton AcceptMouseEvents()
	{
		return SWFMouseButton.RIGHT;
	}

	/// <summary>
	/// Lists worker-ship builds for the body the ship's fleet orbits. Available entries come from
	/// GetStructuresForWorker; every other worker-buildable structure or project becomes LOCKED.
	/// Recommendations are cleared because the advisor only covers colonies.
	/// </summary>
	public void Fill( Ship worker, bool open = true )
	{
		// The list is cleared before the isClosing check, so a fill that is rejected still drops
		// the previous list.
		if( availableBuildables != null )
			availableBuildables.Clear();
		ResetMentatRecomendations();
		if( isClosing )
			return;

		workerShip = worker;
		// The cast result is used without a null check, so the fleet is expected to be orbiting a
		// CelestialBody.
		CelestialBody body = workerShip.GetFleet().orbiting as CelestialBody;
		Dictionary<StructureState, List<IBuildable>> buildable = body.GetStructuresForWorker( workerShip );
		List<IBuildable> available = buildable[ StructureState.AVAILABLE ];

		ColonyStructureType[] structures;
		SerializedData<ColonyStructureType>.ToArray( out structures );

		ColonyProject[] projects;
		SerializedData<ColonyProject>.ToArray( out projects );

		NodeDevelopment dev = null;

		// Only a NodeDevelopment settlement affects filtering and in-progress ETAs; other
		// settlements leave dev null.
		if( body.GetSettlement() != null && body.GetSettlement() is NodeDevelopment )
			dev = body.GetSettlement() as NodeDevelopment;

		List<IBuildable> possible = new List<IBuildable>();

		// Candidate structures must be buildable, need a worker and have workingStatus set;
		// Distinct keeps each one once, so the later Remove calls take it out completely.
		possible.AddRange( structures
			.Where( s => !s.nonBuildable && s.requiresWorker && s.workingStatus )
			.Distinct()
			.Cast<IBuildable>()
			.ToList() );

		possible.AddRange(
			projects
				.Where( pr => pr.requiresWorker )
				.Distinct()
				.Cast<IBuildable>()
				.ToList()
		);


		// Whatever is already available is taken out, so possible ends up holding only the options
		// that are still LOCKED.
		foreach( IBuildable building in available )
			possible.Remove( building );

		if( dev != null )
		{
			// When the node already holds a real structure, structure entries that don't upgrade
			// an existing structure are dropped. Locked entries are dropped too, so only upgrades
			// and non-structure items stay.
			if( dev.structures.Any( s => !s.nonBuildable ) )
			{
				// This reads the same list as available. Removing upgrades from available while
				// looping over this separate copy avoids changing a list during its own
				// enumeration.
				List<ColonyStructureType> upgrades = buildable[ StructureState.AVAILABLE ]
					.Where( s => s is ColonyStructureType )
					.Cast<ColonyStructureType>().ToList();

				foreach( ColonyStructureType upgrade in upgrades )
				{
					if( !dev.structures.Any( t => !t.nonBuildable && upgrade.IsUpgrade( t ) ) )
						available.Remove( upgrade );
				}

				possible.Clear();
			}
		}

		// Sorts by structure type from highest to lowest, so the order sent to Flash groups items
		// by type.
		available = available.OrderByDescending( b => b.GetStructureType() ).ToList();

		FlashString.Clear();

		int count = available.Count;
		IBuildable cbuildable = null;

		for( int i = 0; i < count; i++ )
		{
			cbuildable = available[ i ];
			// The structure the node is already building gets an ETA from the overload with the
			// extra true flag; every other entry uses the plain ETA.
			if( dev == null ||
				dev.structureInProgress == null ||
				dev.structureInProgress.Buildable != cbuildable )
			{
				SerializeBuildable( cbuildable, BuildStates.AVAILABLE, worker.GetProductionETA( cbuildable ) );
			}
			else
			{
				SerializeBuildable( cbuildable, BuildStates.AVAILABLE, worker.GetProductionETA( cbuildable, true ) );
			}
		}

		count = possible.Count;

		for( int i = 0; i < count; i++ )
		{
			cbuildable = possible[ i ];
			SerializeBuildable( cbuildable, BuildStates.LOCKED, worker.GetProductionETA( cbuildable ) );
		}

		// The trailing empty entry ends the record list, as every list built in this class does.
		FlashString.Append( string.Empty );
		// With open false the data is replaced in place and ApplyFilters re-runs, which is how an
		// already open menu refreshes.
		CallSWFMethod( "SetData", new object[] { FlashString.ToString(), open } );

		if( open )
		{
			string locationName = string.Empty;
			// Warpgates are titled from the formatted FE_WARPGATE text using both connected star
			// names; any other body uses its own name.
			if( body is Warpgate )
				locationName = Localization.Format( "FE_WARPGATE", ( body as Warpgate ).homeStar.Name, ( body as Warpgate ).GetConnectedStar().Name );
			else
				locationName = body.Name;
			CallSWFMethod( "SetTitle", new object[] { Localization.Get().GetText( "FE_BUILD_AT" ) + " " + locationName } );
			// Tabs and filters are hidden for workers, while the colony Fill shows them.
			CallSWFMethod( "SetTabAndFiltersVisibility", new object[] { false } );
			CallSWFMethod( "Open" );
		}
		else
		{
			CallSWFMethod( "ApplyFilters" );
		}
	}

	/// <summary>
	/// Lists colony production: the current item is IN_PROGRESS, later queue entries are QUEUED,
	/// abandoned bulk packs larger than the colony's max bulk count are LOCKED, and the rest is
	/// AVAILABLE. Advisor picks are fetched first so that SerializeBuildable can flag them.
	/// </summary>
	public void Fill( Colony col, bool open = true )
	{
		if( isClosing )
			return;
		// The field is emptied here and refilled by SerializeBuildable. The local list declared
		// below shares its name, so the field is not touched by the AddRange and Remove calls that
		// follow.
		this.availableBuildables.Clear();
		militaryBuildeableRecomendation = AI.Advisor.GetMilitaryRecomendationForColony( col );
		productionBuildeableRecomendation = AI.Advisor.GetProductionRecomendationForColony( col );
		scientificBuildeableRecomendation = AI.Advisor.GetScientificRecomendationForColony( col );
		socialBuildeableRecomendation = AI.Advisor.GetSocialRecomendationForColony( col );

		colony = col;
		FlashString.Clear();

		List<IBuildable> availableBuildables = new List<IBuildable>();
		availableBuildables.AddRange( colony.GetAvailableBuildables() );
		// Abandoned bulk packs stay available only while their pack size fits the colony's current
		// max for that blueprint and race. For example, a pack of 6 with a max of 4 goes to the
		// locked list instead.
		availableBuildables.AddRange( colony.GetAbandonedBulks().Where( bulk => ( (ShipMassProductionItem)bulk ).GetPackSize() <= colony.GetMaxBulkCount( ( (ShipMassProductionItem)bulk ).Blueprint, ( (ShipMassProductionItem)bulk ).GetPassengerRace() ) ) );
		var inProgress = new List<IBuildable>();


		if( colony.GetCurrentProductionBuildable() != null )
		{
			inProgress.Add( colony.GetCurrentProductionBuildable() );

			// Ship entries already in production are hidden from the available list, while
			// structures and projects stay listed in both places.
			if( colony.GetCurrentProductionBuildable() is ShipBlueprint || colony.GetCurrentProductionBuildable() is ShipMassProductionItem || colony.GetCurrentProductionBuildable() is ShipRaceProductionItem )
				availableBuildables.Remove( colony.GetCurrentProductionBuildable() );
		}

		var queued = new List<IBuildable>();
		// The loop starts at 1 because entry 0 is the current production, which is already handled
		// above. Duplicates and the in-progress item are skipped, so each queued buildable is sent
		// once.
		for( int i = 1; i < colony.GetProductionQueueItems().Count; i++ )
		{
			if( colony.GetProductionQueueItems()[ i ].Buildable is ShipBlueprint || colony.GetProductionQueueItems()[ i ].Buildable is ShipMassProductionItem || colony.GetProductionQueueItems()[ i ].Buildable is ShipRaceProductionItem )
				availableBuildables.Remove( colony.GetProductionQueueItems()[ i ].Buildable );

			if( !queued.Contains( colony.GetProductionQueueItems()[ i ].Buildable ) && !inProgress.Contains( colony.GetProductionQueueItems()[ i ].Buildable ) )
				queued.Add( colony.GetProductionQueueItems()[ i ].Buildable );
		}

		var locked = new List<IBuildable>();
		locked.AddRange( colony.GetAbandonedBulks().Where( bulk => ( (ShipMassProductionItem)bulk ).GetPackSize() > colony.GetMaxBulkCount( ( (ShipMassProductionItem)bulk ).Blueprint, ( (ShipMassProductionItem)bulk ).GetPassengerRace() ) ) );

		IBuildable cBuildable = null;

		// Records are serialized in this order: in progress, queued, locked, then available.
		for( int i = 0; i < inProgress.Count; i++ )
		{
			cBuildable = inProgress[ i ];
			SerializeBuildable( cBuildable, BuildStates.IN_PROGRESS, colony.GetCurrentProductionETA() );
		}

		for( int i = 0; i < queued.Count; i++ )
		{
			cBuildable = queued[ i ];
			SerializeBuildable( cBuildable, BuildStates.QUEUED, colony.GetProductionETA( cBuildable ) );
		}

		for( int i = 0; i < locked.Count; i++ )
		{
			cBuildable = locked[ i ];
			SerializeBuildable( cBuildable, BuildStates.LOCKED, colony.GetProductionETA( cBuildable ) );
		}

		for( int i = 0; i < availableBuildables.Count; i++ )
		{
			cBuildable = availableBuildables[ i ];
			SerializeBuildable( cBuildable, BuildStates.AVAILABLE, colony.GetProductionETA( cBuildable ) );
		}

		FlashString.Append( string.Empty );
		CallSWFMethod( "SetData", new object[] { FlashString.ToString(), open } );

		if( open )
		{
			CallSWFMethod( "SetTitle", new object[] { Localization.Get().GetText( "FE_BUILD_AT" ) + " " + colony.Placement.Name } );

			CallSWFMethod( "SetTabAndFiltersVisibility", new object[] { true } );

			// colony data
			FlashString.Clear();

			Planet planet = colony.ColonizedPlanet;
			int population = colony.Population, maxPopulation = colony.MaxPopulation;
			FlashString.Append( population );
			FlashString.Append( maxPopulation );
			FlashString.Append( string.Format( "{0}/{1}", colony.ColonizedPlanet.Pollution, colony.ColonizedPlanet.Size.pollutionCapacity ) );
			// Morale is treated as a fraction, so 0.75 is shown as "75%".
			FlashString.Append( ( colony.Morale * 100f ) + "%" );
			// Net income is credit output minus upkeep, scaled by one minus BLOCKADE_INCOME_HIT
			// while blockaded and then truncated to an int. For example, 120 output and 20 upkeep
			// give 100 when not blockaded.
			FlashString.Append( (int)( ( colony.GetCreditOutput( false ) - colony.GetUpkeepValue() ) * ( 1f - ( (!colony.IsBlockaded) ? 0f : Colony.BLOCKADE_INCOME_HIT ) ) ) );
			FlashString.Append( 0 );
			FlashString.Append( GetSecurityLevel( colony ) );
			CallSWFMethod( "SetColonyInfo", new object[] { FlashString.ToString() } );

			CallSWFMethod( "Open" );
		}
		else
		{
			CallSWFMethod( "ApplyFilters" );
		}
	}

	/// <summary>
	/// With a colony, tooltips are built for that colony. Without one, the colony stat tooltips
	/// have no data to show and are suppressed, while any other tooltip falls back to the base
	/// handler.
	/// </summary>
	public override void OnShowTooltip( string tooltip, params object[] additionalData )
	{
		if( colony != null )
			UIManager.Get().ShowTooltip( TooltipGenerator.Get().GetTooltip( tooltip, colony, additionalData ), this );
		else if( tooltip != "ID_COLONY_POPULATION" && tooltip != "ID_COLONY_CREDITS" && tooltip != "ID_COLONY_SECURITY" && tooltip != "ID_COLONY_MORALE" && tooltip != "TOOLTIP_COLONY_EVENT_POLLUTION" )
			base.OnShowTooltip( tooltip, additionalData );
	}

	/// <summary>
	/// Maps the security rating onto a 0–5 scale in steps of 0.2. For example, 0.5 gives 3 and 0.85
	/// gives 5. Only exactly 0 gives 0, so a negative rating falls to 1.
	/// </summary>
	public int GetSecurityLevel( Colony colony )
	{
		float security = colony.GetSecurityRating();
		if( security == 0 )
			return 0;
		if( security < 0.2f )
			return 1;
		if( security < 0.4f )
			return 2;
		if( security < 0.6f )
			return 3;
		if( security < 0.8f )
			return 4;
		return 5;
	}

	/// <summary>
	/// Writes one nested record for a buildable into FlashString and records it in
	/// availableBuildables. The field order is fixed: id, name, kind, icon, description, lock text,
	/// stats, usage, state, type, ETA, progress, upgrade flag, warship data, mass-production data,
	/// cost and recommendations.
	/// </summary>
	private void SerializeBuildable( IBuildable buildable, BuildStates state, int eta )
	{
		availableBuildables.Add( buildable );
		FlashString.PushStruct();
		FlashString.Append( buildable.GetIdentifierAsString() );
		FlashString.Append( buildable.GetName() );
		// The kind code is 1 for a colony project that needs no worker, 2 for any ship item, and 0
		// for everything else. Ship icons are looked up by the local player's race filename.
		if( buildable is ColonyProject && !( (ColonyProject)buildable ).requiresWorker )
		{
			FlashString.Append( 1 );
			FlashString.Append( buildable.GetIcon( string.Empty, "holographic" ) );
		}
		else if( buildable is ShipBlueprint || buildable is ShipMassProductionItem || buildable is ShipRaceProductionItem )
		{
			FlashString.Append( 2 );
			FlashString.Append( buildable.GetIcon( Client.GetLocalPlayerCivilization().race.filename, "holographic" ) );
		}
		else
		{
			FlashString.Append( 0 );
			FlashString.Append( buildable.GetIcon( string.Empty, "holographic" ) );
		}
		FlashString.Append( buildable.GetDescription() );
		bool isUpgradeable = false;

		// On the worker path, the lock text is the name of a still-unresearched unlocking
		// technology or an incompatible-location message. The technology check takes priority.
		if( workerShip != null ) // is worker
		{
			CelestialBody planet = workerShip.GetFleet().orbiting as CelestialBody;
			ColonyStructureType structureType = buildable as ColonyStructureType;
			ColonyProject project = buildable as ColonyProject;
			// A structure is blocked if it needs a warpgate but the body is not one, if it doesn't
			// need a warpgate but the body is one, or if it is a plain structure incompatible with
			// the planet.
			bool canNotBeBuilt = structureType != null && ( ( structureType.requiresWarpGate && !( planet is Warpgate ) ) || ( !structureType.requiresWarpGate && ( planet is Warpgate ) ) || ( !structureType.requiresWarpGate && ( planet is Planet ) && !structureType.IsCompatible( planet, workerShip.owner ) ) );
			bool projectNotCompatible = project != null && ( !( planet is Planet ) || !project.IsCompatible( planet ) );


			// Structures that need a colony in the system are blocked when the worker's owner has
			// no colony around this star.
			bool requiresStar = structureType != null && ( structureType.requiresColonyInSystem && !planet.GetStar().GetColonies( workerShip.owner ).Any() );

			int index = -1;
			Backend.Research.Technology technology = ResearchComponent.FindUnlockingTechnology( buildable.GetIdentifierAsString(), Client.GetLocalPlayerCivilization(), out index );
			// isUpgradeable marks items that are locked behind research the local civilization
			// hasn't completed.
			if( technology != null && !Client.GetLocalPlayerCivilization().research.completedResearch.Contains( technology ) )
			{
				isUpgradeable = true;
				FlashString.Append( technology.Name );
			}
			else if( canNotBeBuilt || projectNotCompatible || requiresStar )
				FlashString.Append( Localization.Get().GetText( "FE_INCOMPATIBLE_LOCATION" ) );
			else
				FlashString.Append( string.Empty );
		}
		else
		{
			int index = -1;
			Backend.Research.Technology technology = ResearchComponent.FindUnlockingTechnology( buildable.GetIdentifierAsString(), Client.GetLocalPlayerCivilization(), out index );
			if( technology != null && !Client.GetLocalPlayerCivilization().research.completedResearch.Contains( technology ) )
			{
				isUpgradeable = true;
				FlashString.Append( technology.Name );
			}
			else
				FlashString.Append( string.Empty );
		}
	
		List<string> stat = buildable.GetStats( false );

		FlashString.PushStruct();

			// Only for colonies, and only when the item has a nonzero cost, the first stat lines
			// are swapped for colony-specific values. Structures and projects get the colony cost
			// at index 0. Ships get their fleet support cost at index 0 and the colony production
			// cost at index 1.
			if( colony != null && buildable.GetProductionCost( colony.universe ) != 0 )
			{
				if( buildable is ColonyStructureType || buildable is ColonyProject )
				{
					stat.RemoveAt( 0 );
					stat.Insert( 0, StringEnrichment.Get().ParseAlternative( Localization.Get().GetText( "TOOLTIP_STAT_LINKS_cost" ), colony.GetProductionCost( buildable ).ToString() ) );
				}
				else
				{
					if( buildable is ShipBlueprint )
					{
						ShipBlueprint blueprint = buildable as ShipBlueprint;
						stat.RemoveAt( 0 );
						stat.Insert( 0, StringEnrichment.Get().ParseAlternative( Localization.Get().GetText( "TOOLTIP_STAT_LINKS_fleetSupportCost" ), blueprint.GetSupportCost().ToString() ) );
					}
					else if( buildable is ShipMassProductionItem )
					{
						ShipMassProductionItem massProduction = buildable as ShipMassProductionItem;
						stat.RemoveAt( 0 );
						stat.Insert( 0, StringEnrichment.Get().ParseAlternative( Localization.Get().GetText( "TOOLTIP_STAT_LINKS_fleetSupportCost" ), massProduction.GetFleetSupportCost().ToString() ) );
					}
					else if( buildable is ShipRaceProductionItem )
					{
						ShipRaceProductionItem massProduction = buildable as ShipRaceProductionItem;
						stat.RemoveAt( 0 );
						stat.Insert( 0, StringEnrichment.Get().ParseAlternative( Localization.Get().GetText( "TOOLTIP_STAT_LINKS_fleetSupportCost" ), massProduction.GetFleetSupportCost().ToString() ) );
					}

					stat.RemoveAt( 1 );
					stat.Insert( 1, StringEnrichment.Get().ParseAlternative( Localization.Get().GetText( "TOOLTIP_STAT_LINKS_cost" ), colony.GetProductionCost( buildable ).ToString() ) );
				}
			}


				// If the stat list is empty, one empty entry stands in for it, so there are always
				// two or more entries including the closing empty one.
				for( int i = 0; i < stat.Count; i++ )
					FlashString.Append( stat[ i ] );

				if( stat.Count == 0 )
					FlashString.Append( string.Empty );
				FlashString.Append( string.Empty );

		FlashString.PopStruct();

		// The second GetStats call with true yields the usage lines, serialized as their own
		// nested list in the same way.
		List<string> usage = buildable.GetStats( true );
		FlashString.PushStruct();
			for( int i = 0; i < usage.Count; i++ )
				FlashString.Append( usage[ i ] );

			if( usage.Count == 0 )
				FlashString.Append( string.Empty );
		FlashString.Append( string.Empty );

		FlashString.PopStruct();

		FlashString.Append( (int)state );
		FlashString.Append( buildable.GetStructureType() );
		FlashString.Append( eta );
		// Progress comes from the colony by identifier. For a worker, it shows node progress only
		// when this buildable is the one the node is building, and 0 otherwise.
		if( colony != null )
			FlashString.Append( colony.GetProductionProgress( buildable.GetIdentifierAsString() ) );
		else
		{
			if( workerShip != null )
			{
				NodeDevelopment nDev = ( workerShip.GetFleet().orbiting.GetSettlement() != null ) ? workerShip.GetFleet().orbiting.GetSettlement() as NodeDevelopment : null;
				if( nDev != null && nDev.structureInProgress != null && nDev.structureInProgress.Buildable == buildable )
					FlashString.Append( nDev.GetProductionProgress() );
				else
					FlashString.Append( 0 );
			}
			else
				FlashString.Append( 0 );
		}

		FlashString.Append( isUpgradeable );

		// Race production items are not included here and go through the blank branch. A mass item
		// is judged by its underlying blueprint.
		if( buildable is ShipBlueprint || buildable is ShipMassProductionItem )
		{
			ShipBlueprint bp;
			if( buildable is ShipBlueprint )
				bp = (ShipBlueprint)buildable;
			else
				bp = ( (ShipMassProductionItem)buildable ).Blueprint;
			// A ship counts as a warship if it has any attack rating or at least one weapon slot.
			bool isWarship = ( bp.GetAttackRating() > 0f || bp.weapons.Count > 0 );

			FlashString.Append( isWarship );
			if( isWarship )
			{
				FlashString.Append( bp.GetAttackRating() );
				FlashString.Append( bp.GetDefenseRating() );

				FlashString.PushStruct();
				foreach( WeaponSlot weapon in bp.weapons )
				{
					FlashString.PushStruct();
						FlashString.Append( weapon.module.icon );
						FlashString.Append( weapon.module.key );
						FlashString.Append( weapon.count );
					FlashString.PopStruct();
				}
				FlashString.Append( string.Empty );
				FlashString.PopStruct();
			}
			else
			{
				// Three blanks keep the same field count as the attack, defense and weapon list
				// written above, so Flash always reads the same layout.
				FlashString.Append( string.Empty );
				FlashString.Append( string.Empty );
				FlashString.Append( string.Empty );
			}
		}
		else
		{
			FlashString.Append( false );
			FlashString.Append( string.Empty );
			FlashString.Append( string.Empty );
			FlashString.Append( string.Empty );
		}

		//AI Recommendations
		List<int> recomendedFor = new List<int>();
		// The four slots follow the order military, production, scientific, social. Each slot
		// holds its own index when this buildable is that pick, and -1 otherwise.
		recomendedFor.Add( buildable == militaryBuildeableRecomendation ? 0 : -1 );
		recomendedFor.Add( buildable == productionBuildeableRecomendation ? 1 : -1 );
		recomendedFor.Add( buildable == scientificBuildeableRecomendation ? 2 : -1 );
		recomendedFor.Add( buildable == socialBuildeableRecomendation ? 3 : -1 );

		//Mass Production
		if( buildable is ShipBlueprint )
		{
			ShipBlueprint bp = buildable as ShipBlueprint;
			FlashString.Append( bp.hull.allowMassProduction );
			// When the hull allows mass production, the max pack count is the colony's bulk limit
			// for this blueprint with no race; otherwise it is 1.
			FlashString.Append( bp.hull.allowMassProduction ? colony.GetMaxBulkCount( bp, null ) : 1 );
		}
		else if( buildable is ShipRaceProductionItem )
		{
			ShipBlueprint bp = ( (ShipRaceProductionItem)buildable ).Blueprint;
			FlashString.Append( bp.hull.allowMassProduction );
			FlashString.Append( bp.hull.allowMassProduction ? colony.GetMaxBulkCount( bp, ( (ShipRaceProductionItem)buildable ).Race ) : 1 );
		}
		else
		{
			FlashString.Append( false );
			FlashString.Append( 1 );
		}
		// The cost is truncated to an int and is 0 on the worker path, where there is no colony
		// universe to price it against.
		FlashString.Append( colony != null ? (int)buildable.GetProductionCost( colony.universe ) : 0 );

		FlashString.PushStruct();
		for( int i = 0; i < recomendedFor.Count; i++ )
			FlashString.Append( recomendedFor[ i ] );
		FlashString.Append( string.Empty );
		FlashString.PopStruct();

		FlashString.PopStruct();
	}

	public void OnBuildSelected( string key )
	{
		VelnotoGame.Get().DispatchMessage( new MessagePlanetViewChanged( MessagePlanetViewChanged.ChangeType.ChoosedProduction ) );
	}

	public void OnBuildItem( int buildableType, string buildableKey )
	{
		if( isClosing )
			return;

		AudioManager.Ref.Play( "COLONY_SELECT_PRODUCTION", null );

		// Pack and race information is read from the key rather than from the type int. A key
		// containing "_race" becomes SHIP_RACE and takes the race from the text starting at
		// "race".
		BuildTypes type = (BuildTypes)buildableType;
		string race = string.Empty;
		if( buildableKey.Contains( "_race" ) )
		{
			type = BuildTypes.SHIP_RACE;
			race = buildableKey.Substring( buildableKey.IndexOf( "race" ) );
		}

		// A "_x" suffix carries the pack size. For example, "42_x3" gives a size of 3 and sends
		// the key "42" to OnBuildItemBulk.
		if( buildableKey.Contains( "_x" ) )
		{
			int packSize = int.Parse( buildableKey.Substring( buildableKey.LastIndexOf( "_x" ) + 2 ) );
			OnBuildItemBulk( (int)type, buildableKey.Remove( buildableKey.LastIndexOf( "_" ) ), packSize );
			return;
		}

		if( colony != null )
		{
			bool visibleQueue = colony.Owner.visibleQueue;
			// A queue of length 5 counts as full. In that case the item at index 4 is cancelled
			// first so there is room for the new order.
			bool fullQueue = colony.ProductionQueue.Length == 5;

			IBuildable cbuildable = null;

			// When the owner's queue is hidden, any current production is cleared, so the new
			// order replaces it instead of waiting behind it.
			if( !visibleQueue && colony.GetCurrentProduction() != null )
			{
				// clean the queue
				Client.Send( new ClearQueue( colony ) );
			}
			else if( fullQueue )
			{
				// delete last queued item
				Client.Send( new CancelProduction( colony, 4 ) );
			}

			GameAction action = null;
			switch( type )
			{
				case BuildTypes.STRUCTURE:
					cbuildable = SerializedData<ColonyStructureType>.Get( buildableKey );
					action = new QueueStructure( colony, cbuildable as ColonyStructureType );
					break;
				case BuildTypes.SHIP:
					cbuildable = Client.GetUniverse().GetObject( int.Parse( buildableKey ) ) as ShipBlueprint;
					action = new QueueShip( colony, cbuildable as ShipBlueprint );
					break;
				case BuildTypes.SHIP_RACE:
					// The text from the first underscore onward is cut off. For example,
					// "42_race_a" leaves "42", which is parsed as the blueprint's universe object
					// id.
					buildableKey = buildableKey.Remove( buildableKey.IndexOf( "_" ) );
					cbuildable = Client.GetUniverse().GetObject( int.Parse( buildableKey ) ) as ShipBlueprint;
					action = new QueueRaceShip( colony, cbuildable as ShipBlueprint, SerializedData<RaceType>.Get( race ) );
					break;
				case BuildTypes.PROJECT:
					cbuildable = SerializedData<ColonyProject>.Get( buildableKey );
					action = new QueueProject( colony, cbuildable as ColonyProject );
					break;
			}

			if( action != null )
				Client.Send( action );

			// With a visible queue the menu stays open for more orders until the locally read
			// queue holds four or more items. With a hidden queue it closes after every order.
			if( visibleQueue )
			{
				if( colony.ProductionQueue.Length >= 4 )
				{
					isClosing = true;
					CallSWFMethod( "Close" );
				}
			}
			else
			{
				isClosing = true;
				CallSWFMethod( "Close" );
			}
		}
		else if( workerShip != null )
		{
			bool structure = type == BuildTypes.STRUCTURE;
			ColonyProject project = null;
			if( type == BuildTypes.PROJECT )
				project = SerializedData<ColonyProject>.Get( buildableKey );

			CelestialBody cbody = workerShip.GetFleet().orbiting as CelestialBody;
			// The order is ignored unless the key is still among the worker's available options
			// for this body.
			if( !cbody.GetStructuresForWorker( workerShip )[ StructureState.AVAILABLE ].Any( s => s.GetIdentifierAsString() == buildableKey ) )
				return;

			// A project that changes the biome, placed on a node whose first structure is not the
			// work-in-progress placeholder, asks for confirmation first. Continuing then sends the
			// build through ContinueWork.
			if( cbody.Settlement != null && project != null && !string.IsNullOrEmpty( project.resultingBiome ) && cbody.Settlement.GetStructures()[ 0 ].key != "structure_work_in_progress" )
			{
				object[] parameters = new object[] { buildableKey, structure };
				UIManager.Get().ShowPopup( Localization.Get().GetText( "NODE_DEVELOPMENT_GAS_COMPRESSION_TITLE" ), Localization.Format( "NODE_DEVELOPMENT_GAS_COMPRESSION_DESCRIPTION", ( cbody.Settlement.GetStructures()[ 0 ] ).GetName(), Localization.Get().GetText( ( (Planet)cbody ).Biome.name ) ), new ButtonData[] { new ButtonData( Localization.Get().GetText( "POPUP_CONTINUE_BUTTON" ), "Continue", ContinueWork, parameters ), new ButtonData( Localization.Get().GetText( "POPUP_CANCEL_BUTTON" ), "Cancel" ) } );
			}
			else if( cbody.Settlement != null )
			{
				// change production in node
				NodeDevelopment nodeDevelopment = cbody.Settlement as NodeDevelopment;
				// If the node is already building a different structure, the player confirms the
				// switch, and ChangeStructure sends the build.
				if( nodeDevelopment.structureInProgress != null && nodeDevelopment.structureInProgress.Buildable is ColonyStructureType && ( nodeDevelopment.structureInProgress.Buildable as ColonyStructureType ).key != buildableKey )
				{
					object[] parameters = new object[] { buildableKey, structure };
					string newStructureName = string.Empty;
					if( structure )
						newStructureName = SerializedData<ColonyStructureType>.Get( buildableKey ).GetName();
					else
						newStructureName = SerializedData<ColonyProject>.Get( buildableKey ).GetName();

					UIManager.Get().ShowPopup( Localization.Get().GetText( "NODE_DEVELOPMENT_STRUCTURE_CHANGED_TITLE" ), Localization.Format( "NODE_DEVELOPMENT_STRUCTURE_CHANGED_DESCRIPTION", newStructureName, nodeDevelopment.structureInProgress.Buildable.GetName() ), new ButtonData[] { new ButtonData( Localization.Get().GetText( "FE_BUILD" ), "Build", ChangeStructure, parameters ), new ButtonData( Localization.Get().GetText( "POPUP_CANCEL_BUTTON" ), "Cancel" ) } );
				}
				else
				{
					Client.Send( new ActionWorkerBuild( workerShip, cbody, buildableKey ) );
					isClosing = true;
					CallSWFMethod( "Close" );
				}
			}
			else
			{
				// start node and start queueing the structure
				Client.Send( new ActionWorkerBuild( workerShip, cbody, buildableKey ) );
				isClosing = true;
				CallSWFMethod( "Close" );
			}
		}
	}

	/// <summary>
	/// Queues a ship pack on the colony. Worker ships are ignored here, and the queue-clearing and
	/// closing rules match OnBuildItem.
	/// </summary>
	public void OnBuildItemBulk( int buildableType, string buildableKey, int packSize )
	{
		if( isClosing )
			return;


		AudioManager.Ref.Play( "COLONY_SELECT_PRODUCTION", null );

		// The incoming type int is replaced by SHIP_PACK, or by SHIP_RACE when the key carries a
		// race.
		BuildTypes type = BuildTypes.SHIP_PACK;
		string race = string.Empty;
		if( buildableKey.Contains( "_race" ) )
		{
			type = BuildTypes.SHIP_RACE;
			race = buildableKey.Substring( buildableKey.IndexOf( "race" ) );
			buildableKey = buildableKey.Remove( buildableKey.IndexOf( "_" ) );
		}

		if( colony != null )
		{
			bool visibleQueue = colony.Owner.visibleQueue;
			bool fullQueue = colony.ProductionQueue.Length == 5;

			IBuildable cbuildable = null;

			if( !visibleQueue && colony.GetCurrentProduction() != null )
			{
				// clean the queue
				Client.Send( new ClearQueue( colony ) );
			}
			else if( fullQueue )
			{
				// delete last queued item
				Client.Send( new CancelProduction( colony, 4 ) );
			}
			GameAction action = null;
			// The key must be a numeric universe id at this point, because int.Parse throws
			// otherwise.
			cbuildable = Client.GetUniverse().GetObject( int.Parse( buildableKey ) ) as ShipBlueprint;
			action = new QueueMassProduction( colony, cbuildable as ShipBlueprint, packSize, race );

			if( action != null )
				Client.Send( action );

			if( visibleQueue )
			{
				if( colony.ProductionQueue.Length >= 4 )
				{
					isClosing = true;
					CallSWFMethod( "Close" );
				}
			}
			else
			{
				isClosing = true;
				CallSWFMethod( "Close" );
			}
		}
	}

	/// <summary>
	/// Rebuilds a single record for a changed pack size and sends it through UpdateDetails, without
	/// replacing the whole list. Both the "_x" suffix and the race part are removed from the key
	/// before it is parsed.
	/// </summary>
	public void OnBulkQuantityChanged( string buildableKey, int newCount )
	{
		FlashString.Clear();

		string race = string.Empty;
		if( buildableKey.Contains( "_x" ) )
			buildableKey = buildableKey.Remove( buildableKey.LastIndexOf( "_x" ) );

		if( buildableKey.Contains( "_race" ) )
		{
			race = buildableKey.Substring( buildableKey.IndexOf( "race" ) );
			buildableKey = buildableKey.Remove( buildableKey.IndexOf( "_" ) );
		}

		// The race is passed only when a RaceType with that key exists; otherwise null is used.
		ShipMassProductionItem buildable = new ShipMassProductionItem( Client.GetUniverse().GetObject( int.Parse( buildableKey ) ) as ShipBlueprint, newCount, SerializedData<RaceType>.Has( race ) ? SerializedData<RaceType>.Get( race ) : null );
		// This reads colony without a null check, so it depends on the colony Fill having run.
		// SerializeBuildable also adds the new item to availableBuildables.
		SerializeBuildable( buildable, BuildStates.AVAILABLE, colony.GetProductionETA( buildable ) );

		FlashString.Append( string.Empty );

		CallSWFMethod( "UpdateDetails", new object[] { FlashString.ToString() } );
	}

	/// <summary>
	/// Confirm callback for the biome-change popup. Element 0 of the parameters is the buildable
	/// key sent with the worker build.
	/// </summary>
	void ContinueWork( object parameter )
	{
		object[] objects = parameter as object[];
		CelestialBody location = workerShip.GetFleet().orbiting as CelestialBody;
		Client.Send( new ActionWorkerBuild( workerShip, location, objects[ 0 ] as string ) );
		isClosing = true;
		CallSWFMethod( "Close" );
	}
	/// <summary>
	/// Confirm callback for the structure-switch popup; it sends the same worker build as
	/// ContinueWork.
	/// </summary>
	void ChangeStructure( object parameter )
	{
		object[] objects = parameter as object[];
		CelestialBody location = workerShip.GetFleet().orbiting as CelestialBody;
		Client.Send( new ActionWorkerBuild( workerShip, location, objects[ 0 ] as string ) );
		isClosing = true;
		CallSWFMethod( "Close" );
	}

	/// <summary>
	/// Input is disabled on both open and close notifications. It is released only in ResetValues,
	/// which OnRemoved calls.
	/// </summary>
	public void OnBuildPopupOpen( bool isOpen )
	{
		GameInput.Get().RequestDisableInput( this );

		if( isOpen )
		{
			AudioManager.Ref.Play( "COLONY_OPEN_BUILDING", null );
			VelnotoGame.Get().DispatchMessage( new MessagePlanetViewChanged( MessagePlanetViewChanged.ChangeType.ChooseProductionOpened ) );
		}
		else
		{
			AudioManager.Ref.Play( "COLONY_CLOSE_BUILDING", null );
			VelnotoGame.Get().DispatchMessage( new MessagePlanetViewChanged( MessagePlanetViewChanged.ChangeType.ChooseProductionClosed ) );
		}
	}

	public override void OnRemoved( UIState byState )
	{
		ResetValues();
	}

	/// <summary>
	/// called by flash
	/// </summary>
	public void OnPopupClosed()
	{
		RemovePopup();
		isClosing = false;
	}

	/// <summary>
	/// Drops both the colony and worker targets and silences the advisor voice, so the next Fill
	/// starts fresh.
	/// </summary>
	public void ResetValues()
	{
		colony = null;
		workerShip = null;
		ResetMentatAudio();
		GameInput.Get().ReleaseDisableInput( this );
	}

	/// <summary>
	/// During the guided tutorial, the current UI state is cast to UIStatePlanet and asked to
	/// remove the popup; otherwise the popup closes like an escape press.
	/// </summary>
	public void RemovePopup()
	{
		if( isRunningTutorial )
		{
			( (UIStatePlanet)UIManager.Get().GetCurrentState() ).BuildPopupRemove();
		}
		else
			UIManager.Get().GetCurrentState().OnEscape();
	}

	/// <summary>
	/// Sends the tutorial focus widget and help text to Flash. A highlight starting with "hull" is
	/// resolved through availableBuildables, so the list must already have been filled.
	/// </summary>
	public void StartGuidedTutorial( MessageGuidedTutorial msgGuidedTutorial )
	{
		isRunningTutorial = true;
		FlashString.Clear();
		FlashString.Append( msgGuidedTutorial.planetControlStatus.buildPopup );

		FlashString.PushStruct();
		FlashString.Append( msgGuidedTutorial.widgetToFocusKey );
		FlashString.Append( 1 );
		FlashString.Append( msgGuidedTutorial.keyHelpTitle );
		FlashString.Append( msgGuidedTutorial.keyHelpDescription );
		FlashString.PopStruct();

		string bhighlight = msgGuidedTutorial.planetControlStatus.buildHighlight;
		if( bhighlight.StartsWith( "hull" ) )
			bhighlight = FindBuildableByHullKey( bhighlight );

		FlashString.Append( bhighlight );

		CallSWFMethod( "SetTutorialState", new object[] { FlashString.ToString() } );
	}

	public void DisableGuidedTutorial()
	{
		isRunningTutorial = false;
		CallSWFMethod( "DisabledTutorial" );
	}

	public override void OnAdded( UIState byState )
	{
		base.OnAdded( byState );
	}

	/// <summary>
	/// Entering a recommendation icon restarts the timer, so the voice line needs a full,
	/// uninterrupted hover before it plays.
	/// </summary>
	public void OnRecomendationMouseOver( int index )
	{
		currentRecomendationIndex = index;
		timer = 0f;
	}

	public void onRecomendationMouseOut( int index )
	{
		currentRecomendationIndex = -1;
	}

	/// <summary>
	/// In STOP, hovering counts time and starts PLAY once timeToPlayMentatAudio has passed. In
	/// PLAY, a missing audio source resets everything to STOP. Moving to a different icon replays
	/// only after the same delay.
	/// </summary>
	private void FSM()
	{
		switch( mentatVoiceState )
		{
			case MentatAudioState.STOP:
				if( currentRecomendationIndex >= 0 )
				{
					timer += UnityEngine.Time.deltaTime;
					if( timer >= timeToPlayMentatAudio )
					{
						timer = 0f;
						ChangeMentatAudioState( MentatAudioState.PLAY );
					}
				}
				break;
			case MentatAudioState.PLAY:
				timer += UnityEngine.Time.deltaTime;
				if( mentatAudioSourceConfig == null )
				{
					timer = 0f;
					ChangeMentatAudioState( MentatAudioState.STOP );
					ResetMentatAudio();
				}
				else if( currentRecomendationIndex >= 0 &&
						 lastRecomendationIndex >= 0 &&
						 lastRecomendationIndex != currentRecomendationIndex &&
						 timer >= timeToPlayMentatAudio )
				{
					timer = 0f;
					ChangeMentatAudioState( MentatAudioState.PLAY );
				}
				break;
		}
	}

	/// <summary>
	/// Entering PLAY stops any current line before starting the one for the hovered icon, so two
	/// lines never overlap. Entering STOP only changes the state.
	/// </summary>
	private void ChangeMentatAudioState( MentatAudioState newState )
	{
		mentatVoiceState = newState;
		if( newState == MentatAudioState.PLAY )
		{
			StopMentatRecomendationSound();
			PlayMentatRecomendationSound( currentRecomendationIndex );
		}
	}
	/// <summary>
	/// Icon indexes 0 to 3 select the four recommendation keys. Any other index, or a key with no
	/// configured event, plays nothing and leaves the audio source unchanged.
	/// </summary>
	public void PlayMentatRecomendationSound( int iconIndex )
	{
		lastRecomendationIndex = iconIndex;

		string recommendationKey = string.Empty;
		string[] recomendationsMap = new string[] { "mentat_recomendation_military", "mentat_recomendation_economic", "mentat_recomendation_scientific", "mentat_recomendation_social" };

		if( iconIndex >= 0 && iconIndex < recomendationsMap.Length )
			recommendationKey = recomendationsMap[ iconIndex ];

		if( recommendationKey == string.Empty )
			return;

		MentatResearchEvent mentatRecomendationSoundConfig = SerializedData<MentatResearchEvent>.Get( recommendationKey );

		if( mentatRecomendationSoundConfig == null )
			return;

		String raceName = Utils.ToTitleCase( Client.GetLocalPlayerCivilization().race.filename );

		string ResourcesPath = MentatResearchEvent.MENTAT_RESEARCH_SOUNDS_PATH + raceName + "/" + mentatRecomendationSoundConfig.sound + ".ogg";
		// For the Russian voice language, "Audio" in the path is replaced and the result is
		// prefixed with "Audio/", so the clip loads from the Russian voice resources.
		if( Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" )
		{
			ResourcesPath = ResourcesPath.Replace( "Audio", "Russian" );
			ResourcesPath = "Audio/" + ResourcesPath;
		}
		UnityEngine.AudioClip audioClip = AssetManager.Get().Resource<UnityEngine.AudioClip>( ResourcesPath, true );

		string busName = "VO/Mentat" + raceName;
		string configPath = "Audio/AudioSources/Mentats/Mentat" + raceName;


		// The returned source is kept, so StopMentatRecomendationSound can cut it off and FSM can
		// detect when it is missing.
		mentatAudioSourceConfig = AudioManager.Ref.PlayDirect( audioClip, null, busName, configPath );

	}

	public void StopMentatRecomendationSound()
	{
		if( mentatAudioSourceConfig != null )
		{
			mentatAudioSourceConfig.Stop();
		}
	}

	private void ResetMentatAudio()
	{
		timer = 0f;
		StopMentatRecomendationSound();
		currentRecomendationIndex = -1;
		lastRecomendationIndex = -1;
		ChangeMentatAudioState( MentatAudioState.STOP );
	}


	private void ResetMentatRecomendations()
	{
		militaryBuildeableRecomendation = null;
		socialBuildeableRecomendation = null;
		productionBuildeableRecomendation = null;
		scientificBuildeableRecomendation = null;
	}

	/// <summary>
	/// Returns the identifier of the first listed ship blueprint whose hull key matches, or an
	/// empty string when none matches.
	/// </summary>
	public string FindBuildableByHullKey( string hullKey )
	{
		foreach( IBuildable buildeable in availableBuildables )
		{
			if( buildeable is ShipBlueprint && ( buildeable as ShipBlueprint ).hull.key == hullKey )
			{
				return buildeable.GetIdentifierAsString();
			}
		}
		return string.Empty;
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// AcceptMouseEvents returns RIGHT, so this branch runs. Its early return also skips FSM
		// whenever the popup is hidden, it isn't the human player's turn, or no UCP event is
		// pending.
		if( AcceptMouseEvents() != SWFMouseButton.NONE )
		{
			if( !Visible || !VelnotoGame.Get().IsHumanPlayersTurn || !GameInput.Get().OnUCPEvent( "SWFBuildPopup::FSM()" ) )
				return;

			// The event is marked handled and the ADVANCE action is consumed, so closing the popup
			// does not also trigger another handler.
			GameInput.Get().setUCPEventHandled();
			OnPopupClosed();
			GameInput.Get().GetActionDown( "ADVANCE" );
		}

		if( advisorRecomendationVOActive )
			FSM();
	}
}
