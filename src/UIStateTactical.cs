/*
 * Drives the tactical combat screen as a UI state. On push it loads three hidden SWF views
 * (combat, end animation and pause overlay), which share one StageTacticalView. While pushed it
 * listens for guided-tutorial messages to lock or unlock combat input. Escape and the joystick
 * START button open options depending on the battle state. Damage events queued through
 * PushDamageEvent become key flashes on a Logitech lighting keyboard, in batches roughly every
 * 0.15 seconds.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using static Backend.Tactical.TaskForce;

/// <summary>
/// UI State for showing the tactical screen.
/// </summary>
public class UIStateTactical : UIState
{
	private SWFTactical swfTacticalCombat;
	private SWFTacticalEndAnimation swfTacticalEndAnimation;
	private SWFTacticalPauseOverlay swfTacticalPauseOverlay;
	private StageTacticalView stv;

	public SWFTactical SWFTacticalCombat => swfTacticalCombat;
	public SWFTacticalEndAnimation SWFTacticalEndAnimation => swfTacticalEndAnimation;
	public SWFTacticalPauseOverlay SWFTacticalPauseOverlay => swfTacticalPauseOverlay;

	public UIStateTactical(StageTacticalView stv)
		: base(string.Empty)
	{
		this.stv = stv;
	}

	public override void OnPushed(UIState from)
	{
		swfTacticalCombat = AddSWF<SWFTactical>("Tactical/", true, false);
		swfTacticalEndAnimation = AddSWF<SWFTacticalEndAnimation>("Tactical/", true, false);
		swfTacticalPauseOverlay = AddSWF<SWFTacticalPauseOverlay>("Tactical/", true, false);

		swfTacticalCombat.initialize();
		swfTacticalCombat.stv = swfTacticalEndAnimation.stv = stv;
		swfTacticalCombat.Visible = false;
		swfTacticalEndAnimation.Visible = false;
		swfTacticalPauseOverlay.Visible = false;

		// This registration is paired with the unregister in OnPopped.
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
    }

    public override void OnPopped(UIState to)
    {
        base.OnPopped(to);
		swfTacticalCombat.Deinit();

		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
	}

	/// <summary>
	/// Returns true in every state, so escape always counts as handled; during Loading nothing else
	/// happens.
	/// </summary>
	public override bool OnEscape()
	{
		//Disable escape on loading game state
		if (stv.State == StageTacticalView.GameState.Loading)
		{
			return true;
		}

		//We need to be able to skip intro with escape
		if (stv.State == StageTacticalView.GameState.Intro)
		{
			stv.tacticalController.tacticalCamera.SkipIntro();
		}
		else 
		{
			//Do nothing if there is battle was ended or when controller in use. 
			if (!stv.Battlefield.HasBattleEnded() && GameInput.Get().lastControllerType != ControllerType.Joystick)
			{
				//Don't go to settings when pending action was cleared.
				if (!stv.tacticalController.ClearPendingActions())
				{
					// Reached only without a joystick, while the battle is running, and when
					// ClearPendingActions reported nothing to clear.
					swfTacticalCombat.OnOptionButtonClicked();
				}
			}
		}

		return true;
	}
	/// <summary>
	/// Filled by PushDamageEvent and emptied by ApplyKeyboardScheme after each lighting pass.
	/// </summary>
	private List<DamageText> damageEvents = new List<DamageText>();

	public void PushDamageEvent(DamageText dmg)
	{ 
		damageEvents.Add(dmg);
	}

	float timer = 0.0f;

	public override void OnUpdate(bool isCurrentState)
	{
		base.OnUpdate(isCurrentState);

		if (LogitechKeyboardManager.Get() != null && LogitechKeyboardManager.Get().Initialized) 
		{
			timer += Time.deltaTime;

			// At 60 frames per second, deltaTime is about 0.0167, so the tenth frame lifts timer
			// to about 0.167 and a pass runs roughly every ten frames.
			if (timer > 0.15f)
			{
				timer = 0.0f;
				ApplyKeyboardScheme();
			}
		}
        // Joystick players open options with START instead of escape, but only in the Game state
        // of a battle that has not ended.
        if(GameInput.Get().lastControllerType == ControllerType.Joystick && GameInput.Get().GetActionDown("START") && stv.State == StageTacticalView.GameState.Game && !stv.Battlefield.HasBattleEnded())
        {
            swfTacticalCombat.OnOptionButtonClicked();
        }
    }

	protected override void ApplyKeyboardScheme()
	{
		if (damageEvents.Count == 0)
		{
			return;
		}

		for (int i = 0; i < damageEvents.Count; ++i)
		{
			DamageText dmg = damageEvents[i];

			bool isAttacker = dmg.visualObj.TacticalObject.BattlefieldSide == BattlefieldSide.Attacker;

			// Up to 10 random keys are tried; if every pick is already flashing, the event
			// produces no light.
			int tries = 10;
			while (tries-- > 0)
			{
				// Unity's integer Random.Range excludes its maximum, so col is 0 to 3 and rand is
				// 0 to 6; defenders are shifted to 7 to 13, which gives each side its own band.
				int col = Random.Range(0, 4);
				int rand = Random.Range(0, 7);
				if (!isAttacker)
				{
					rand += 7;
				}

				var key = LogitechKeyboardManager.Get().GetKey(LedCSharp.LGKey.TILDE, col, rand);
				if (key.Flash)
				{
					continue;
				}
				
				// The hull colour is the default for any damage type not listed below.
				Color color = SingletonMono<DamageFeedback>.Get().hullHitColor;

				switch (dmg.type)
				{
					case DamageFeedback.DamageType.Miss:
						color = SingletonMono<DamageFeedback>.Get().missHitColor;
						break;

					case DamageFeedback.DamageType.Shield:
						color = SingletonMono<DamageFeedback>.Get().shieldHitColor;
						break;

					case DamageFeedback.DamageType.Obstacle:
						color = SingletonMono<DamageFeedback>.Get().obstacleHitColor;
						break;
				}

				// Marking the key as flashing lets later events in the same batch skip it.
				key.Set(color, 1.0f).Flash = true;
				break;
			}
		}

		// Flush runs once per batch, and the queue is cleared even for events that found no free
		// key.
		LogitechKeyboardManager.Get().Flush();
		damageEvents.Clear();
	}

	/// <summary>
	/// Observe message when tutorial started
	/// </summary>
	public override void OnMessage(Message message)
	{
		if (message.IsType<MessageGuidedTutorial>())
		{
			var args = message.Cast<MessageGuidedTutorial>();

			// Steps S70_D and S71_A lock combat input; S71_B unlocks it and starts the combat
			// tutorial; S72_A locks it again and stops the tutorial; any other step unlocks and
			// stops it. Every branch hides the tooltip.
			if (args.CurrentStep == MessageGuidedTutorial.Step.S70_D_WaitForTacticalStarts)
			{
				//Block games action and clear tooltip
				swfTacticalCombat.inputDisabled = true;
				UIManager.Get().HideTooltip();
			}
			else if(args.CurrentStep == MessageGuidedTutorial.Step.S71_A_SelectFrigate)
			{
				//Block games action and clear tooltip
				swfTacticalCombat.inputDisabled = true;
				UIManager.Get().HideTooltip();
			}
			else if (args.CurrentStep == MessageGuidedTutorial.Step.S71_B_PressPlay)
			{
				//Remove tootip from combat
				UIManager.Get().HideTooltip();

				//Unblock game's action
				swfTacticalCombat.inputDisabled = false;

				swfTacticalCombat.StartGuidedTutorial(args);
			}
			else if (args.CurrentStep == MessageGuidedTutorial.Step.S72_A_WaitCombatFinished)
			{
				//Remove tootip from combat
				UIManager.Get().HideTooltip();

				//Block games action
				swfTacticalCombat.inputDisabled = true;

				swfTacticalCombat.DisableGuidedTutorial();
			}
			else
			{
				//Remove tootip from combat
				UIManager.Get().HideTooltip();

				//Unblock game's action
				swfTacticalCombat.inputDisabled = false;

				swfTacticalCombat.DisableGuidedTutorial();
			}
		}

		// Base handling runs for every message, including the tutorial messages handled above.
		base.OnMessage(message);
	}
}
