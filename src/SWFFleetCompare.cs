/*
 * Builds and shows an overlay comparing two fleets before a fight. Show checks its inputs, sums
 * attack and defense ratings over each side's blueprints, and adds a settlement's orbital defenses
 * to whichever side owns it. It then asks FleetCombatHelper for the odds and appends everything to
 * FlashString, which is passed to the movie's Show. PopulateBlueprintsFlags groups each side's
 * armed ships by hull type in one shared hull order. The isShowing flag records a Show so that
 * Hide calls the movie only while it is shown.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Fleets;
using Scaleform;

public class SWFFleetCompare : SWFMovie
{
	const float FLAWIDTH_HALF = 960f;
	const float FLAHEIGHT_HALF = 540f;

	public SWFFleetCompare(string swfPath)
		: base(swfPath, ScaleModeType.SM_NoScale)
	{
		Priority = 1;
	}

	bool isShowing;

	public void Show(Civilization srcCiv, List<ShipInfo> srcShips, Civilization dstCiv, List<ShipInfo> dstShips, VisualSettlementData settlement, Vector3 worldPos)
	{
		// Each check returns only when Reporter.LogWarning yields true for the logged warning.
		// srcShips must also be non-empty, while dstShips may be an empty list.
		if (srcCiv == null && Reporter.LogWarning("MessageShowFleetCompare: Invalid Parameter (srcCiv)"))
			return;
		if ((srcShips == null || srcShips.Count == 0) && Reporter.LogWarning("MessageShowFleetCompare: Invalid Parameter (srcShips)"))
			return;
		if (dstCiv == null && Reporter.LogWarning("MessageShowFleetCompare: Invalid Parameter (dstCiv)"))
			return;
		if (dstShips == null && Reporter.LogWarning("MessageShowFleetCompare: Invalid Parameter (dstShips)"))
			return;


		// The settlement is kept only if its owner is one of the two civilizations; otherwise the
		// same warning-and-return rule applies.
		if (settlement != null && settlement.Owner.ID != dstCiv.ID && settlement.Owner.ID != srcCiv.ID && Reporter.LogWarning("MessageShowFleetCompare: Invalid Parameter (orbitalDefences must have same owner as dstCiv)"))
			return;

		Vector2 winPos = GetFleetScreenPos(worldPos);

		List<ShipBlueprint> srcBlueprints = FleetHelper.ExtractBlueprints(srcShips);
		int attackSrc = 0; int defenseSrc = 0;

		if (settlement != null && settlement.Owner.ID == srcCiv.ID && settlement.HasOrbitalDefenses())
			srcBlueprints.AddRange(settlement.OrbitalDefenses);

		// Each rating is cast to int before it is added, so fractions drop per blueprint: ratings
		// 2.7 and 3.6 sum to 5, not 6.
		foreach (var bp in srcBlueprints)
		{
			attackSrc += (int)bp.GetAttackRating(dstCiv, srcShips);
			defenseSrc += (int)bp.GetDefenseRating();
		}

		List<ShipBlueprint> dstBlueprints = FleetHelper.ExtractBlueprints(dstShips);
		int attackDst = 0; int defenseDst = 0;

		if (settlement != null && settlement.Owner.ID == dstCiv.ID && settlement.HasOrbitalDefenses())
			dstBlueprints.AddRange(settlement.OrbitalDefenses);

		foreach (var bp in dstBlueprints)
		{
			attackDst += (int)bp.GetAttackRating(srcCiv, dstShips);
			defenseDst += (int)bp.GetDefenseRating();
		}

		// The odds work on Ship references rather than blueprints, so the owning side gets its
		// orbital defenses a second time here, through FleetCombatHelper.
		List<Ship> attackers = srcShips.Select(m => m.Reference).ToList();
		List<Ship> defenders = dstShips.Select(m => m.Reference).ToList();

		if (settlement != null && settlement.Owner.ID == srcCiv.ID && settlement.HasOrbitalDefenses())
			attackers = FleetCombatHelper.AddOrbitalDefensesToShips(settlement.PlacementSource, ref attackers, srcCiv);

		if (settlement != null && settlement.Owner.ID == dstCiv.ID && settlement.HasOrbitalDefenses())
			defenders = FleetCombatHelper.AddOrbitalDefensesToShips(settlement.PlacementSource, ref defenders, dstCiv);

		float chances = FleetCombatHelper.GetChancesAgainst(attackers, defenders, null);

		ShipHullType[] hullTypes;
		SerializedData<Backend.Fleets.ShipHullType>.ToArray(out hullTypes);

		// Every value appended from here on forms one positional argument string for the movie's
		// Show, so the order of appends is what the movie reads.
		FlashString.Clear();
		FlashString.Append(winPos.x);
		FlashString.Append(winPos.y);
		FlashString.Append(chances);
		FlashString.Append(attackSrc);
		FlashString.Append(srcCiv.race.color);
		FlashString.Append("FE_YOU");
		FlashString.Append(srcCiv.race.logo);

		// Hull types sorted by class, then by weapon slots, both descending; this order sets the
		// order of the per-hull entries on both sides.
		var hullsByDescFlagsAndClass = hullTypes.OrderByDescending(s => s.hullClass).ThenByDescending(s => s.weaponSlots).ToList();

		//////////////////////////////////////////////
		// SOURCE BLUEPRINTS
		List<ShipBlueprint> unarmedSrc = srcBlueprints.FindAll(s => s.hull.isUnarmed);
		List<ShipBlueprint> structSrc = srcBlueprints.FindAll(s => s.hull.isStructure);
		List<ShipBlueprint> bpSrc = srcBlueprints.FindAll(s => !s.hull.isStructure && !s.hull.isUnarmed).OrderByDescending(s => s.hull.hullClass).ThenByDescending(s => s.hull.weaponSlots).ToList();

		// Each side's group holds an optional structure count, then the per-hull entries, then an
		// optional civilian count, closed by an empty string. A hull that is both unarmed and a
		// structure counts in both entries.
		FlashString.PushStruct();
		int count = structSrc.Count();
		if (count > 0)
		{
			FlashString.PushStruct();
			FlashString.Append("structure");
			FlashString.Append(count);
			FlashString.PopStruct();
		}

		if (bpSrc.Count > 0)
			PopulateBlueprintsFlags(hullsByDescFlagsAndClass, bpSrc);

		count = unarmedSrc.Count();
		if (count > 0)
		{
			FlashString.PushStruct();
			FlashString.Append("civilian");
			FlashString.Append(count);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		//////////////////////////////////////////////
		
		FlashString.Append(attackDst);
		FlashString.Append(dstCiv.race.color);
		FlashString.Append(dstCiv.race.Name);
		FlashString.Append(dstCiv.race.logo);


		//////////////////////////////////////////////
		// DESTINATION BLUEPRINTS
		List<ShipBlueprint> unarmedDst = dstBlueprints.FindAll(s => s.hull.isUnarmed);
		List<ShipBlueprint> structDst = dstBlueprints.FindAll(s => s.hull.isStructure);
		List<ShipBlueprint> bpDst = dstBlueprints.FindAll(s => !s.hull.isStructure && !s.hull.isUnarmed);

		FlashString.PushStruct();
		count = structDst.Count();
		if (count > 0)
		{
			FlashString.PushStruct();
			FlashString.Append("structure");
			FlashString.Append(count);
			FlashString.PopStruct();
		}


		if (bpDst.Count > 0)
			PopulateBlueprintsFlags(hullsByDescFlagsAndClass, bpDst);

		count = unarmedDst.Count();
		if (count > 0)
		{
			FlashString.PushStruct();
			FlashString.Append("civilian");
			FlashString.Append(count);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		//////////////////////////////////////////////

		FlashString.Append(defenseSrc);
		FlashString.Append(defenseDst);


		CallSWFMethod("Show", FlashString.ToString());
		isShowing = true;
	}

	/// <summary>
	/// Walks the hull types in the given order, counts the blueprints with each hull's key and
	/// appends one entry of that hull's flag type and count. For example, three blueprints of one
	/// hull and one of another give two entries. Hulls with no match are skipped, and blueprints
	/// whose hull is not in orderedHulls produce nothing.
	/// </summary>
	void PopulateBlueprintsFlags(List<ShipHullType> orderedHulls, List<ShipBlueprint> blueprints)
	{
		foreach (var hull in orderedHulls)
		{
			int hullCount = blueprints.Count(s => s.hull.key == hull.key);

			if (hullCount <= 0)
				continue;

			var bp = blueprints.First(s => s.hull.key == hull.key);

			FlashString.PushStruct();
			FlashString.Append(bp.hull.flagType);
			FlashString.Append(hullCount);
			FlashString.PopStruct();
		}
	}

	public void Hide()
	{
		// Without this guard a repeated Hide would call the movie again.
		if (!isShowing)
			return;

		CallSWFMethod("Hide");
		isShowing = false;
	}

	public override SWFMouseButton InterceptsMouseEvents()
	{
		// The overlay claims no mouse buttons.
		return SWFMouseButton.NONE;
	}

	void ReportWarning(string msg)
	{
		// Prefixes the message with the current universe turn; on turn 12 it logs "T12: " plus the
		// message, then a line naming this class.
		int currentTurn = Backend.Core.Client.GetUniverse().turn;
		Debug.LogWarning("T" + currentTurn + ": " + msg + "\n  SWFFleetCompare");
	}

	/// <summary>
	/// Maps the world position through the game camera's viewport (0 to 1, origin at bottom left)
	/// to coordinates centred on 960,540, with y flipped. Viewport 0.5,0.5 gives 960,540; viewport
	/// 1,1 on a 1920x1080 screen gives 1920,0.
	/// </summary>
	Vector2 GetFleetScreenPos(Vector3 fleetTransformPos)
	{
		Vector2 winPos;
		winPos = new Vector2();
		Vector3 pos = fleetTransformPos;
		Vector3 viewportPoint = GameStage.Ref.gameCamera.WorldToViewportPoint(pos);

		winPos.x = FLAWIDTH_HALF + (viewportPoint.x - 0.5f) * Screen.width;
		winPos.y = FLAHEIGHT_HALF + (0.5f - viewportPoint.y) * Screen.height;
		return winPos;
	}
}
