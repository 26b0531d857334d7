/*
 * An order that switches a squadron to a named formation in one step. OnEnter does all the work,
 * and Run reports completion on its first call.
 */
using GameCore.Utils;
using Backend.Fleets;
namespace Backend.Tactical
{
	[GameData()]
	public class TacticalOrderChangeFormation : TacticalSquadronOrder
	{
		/// <summary>
		/// Only the key is stored; the formation type is looked up again in OnEnter.
		/// </summary>
		public string formationKey;

		public TacticalOrderChangeFormation() : base()
		{
		}

		public TacticalOrderChangeFormation(TacticalFormationType formation) : base()
		{
			this.formationKey = formation.key;
		}

		public TacticalOrderChangeFormation(TacticalSquadron squadron, TacticalFormationType formation) : base(squadron)
		{
			this.formationKey = formation.key;
		}

		public override bool IsFreeToEngage()
		{
			return true;
		}

		public override void OnEnter()
		{
			// Choosing a formation by hand turns off automatic formation.
			if (squadron.automaticFormation) {
				squadron.automaticFormation = false;
			}
			squadron.CreateFormation (SerializedData<TacticalFormationType>.Get(formationKey), true);
			// Remove caps because do not know if there is enough space
			squadron.Cap(true, true);
			// Share Information that we have finished our order
			squadron.battlefield.PushMessage (new MessageTacticalSquadronAction(-1, -1, -1, MessageTacticalSquadronAction.ActionType.SplitJoinFinished), false);
		}

		public override bool Run(float deltaTime)
		{
			return true;
		}

		public override bool IsPriorityOrder()
		{
			return true;
		}

		public override bool IsUnique()
		{
			return true;
		}
	}
}
