/*
 * Drives a character's Animator for testing: held keys fire test triggers, switch between friendly
 * and hostile bools, show a timed debug label and play dialog clips. A sequence key is resolved
 * through LinkTable into a sub-state, an animation trigger name and an audio clip name.
 * TriggerSequence plays the animation only when the Animator's "b"+sub-state bool is already set.
 * Otherwise it fires the sub-state trigger and stores the sequence in queuedSequence.
 * OnNewSubState later moves the "b" bools to the queued sub-state and retries the sequence.
 */
using UnityEngine;
using System.Collections;

[RequireComponent(typeof(Animator))]
public class CharacterTest : MonoBehaviour {

	/// <summary>
	/// Enum names double as Animator parameter names, used bare as triggers and with a "b" prefix
	/// as bools, so they must match the Animator's parameters.
	/// </summary>
	enum SubStates {Friendly, Hostile, Afraid};

	public int IdleVariations;
	public AudioClip[] Dialogs;
	/// <summary>
	/// Read at the same index as Dialogs by TestSound, so the "e" key needs both arrays to hold at
	/// least six entries.
	/// </summary>
	public float[] AudioDelays;

	private Animator animationStateMachine; 
	private Sequence queuedSequence;
	private SubStates currentSubState;

	public bool AnimationTest = false;
	public bool AnimStringTest = false;
	public TextMesh DebugText; 
	public string TestAnimString = "SEQUENCE_HUMAN_TRADEOFFER_FRIENDLY";


	// Use this for initialization
	void Start () {

		if (DebugText != null)
			this.DebugText.GetComponent<Renderer>().enabled = false;

		animationStateMachine = this.gameObject.GetComponent<Animator>();
		currentSubState = SubStates.Friendly;
		// The "b" bools record the current sub-state that TriggerSequence and SetText check,
		// separately from the plain Friendly/Hostile bools.
		animationStateMachine.SetBool("Friendly", true);
		animationStateMachine.SetBool("bFriendly", true);

		if (DebugText != null && AnimationTest == true)
			this.DebugText.GetComponent<Renderer>().enabled = true;

	}

	/// <summary>
	/// Shows the text for three seconds, then falls back to an idle label taken from the "b" bools;
	/// neither label changes if both bools are false.
	/// </summary>
	IEnumerator SetText(string Text)
	{
		 
		DebugText.text = Text;
		
		yield return new WaitForSeconds(3);
		
		if (animationStateMachine.GetBool("bHostile"))
			DebugText.text = "Hostile Idle";

		else if (animationStateMachine.GetBool("bFriendly"))
			DebugText.text = "Friendly Idle";
			
	}

	// Update is called once per frame
	void Update () {

		if (AnimationTest == true)
		{ 
			if (AnimStringTest == true)
			{
				if (Input.GetKey("a"))
				{
				TriggerSequence(TestAnimString);
				}
			}

			// GetKey is true on every frame the key is held, so holding a key starts a new SetText
			// coroutine and sets the trigger again on each frame.
			if (Input.GetKey("q"))
			{
				StartCoroutine(SetText("Friendly Yes"));
				animationStateMachine.SetTrigger("Yes_TEST");
			}

			if (Input.GetKey("w"))
			{
				StartCoroutine(SetText("Friendly No"));
				animationStateMachine.SetTrigger("No_TEST");
				
			}
			
			if (Input.GetKey("e"))
			{
				StartCoroutine(SetText("Hostile Idle"));
				animationStateMachine.SetBool("Friendly", false);
				animationStateMachine.SetBool("Hostile", true);
				animationStateMachine.SetBool("bHostile", true);
				animationStateMachine.SetBool("bFriendly", false);
				TestSound(5);
			}
			
			if (Input.GetKey("r"))
			{
				StartCoroutine(SetText("Friendly Idle"));
				animationStateMachine.SetBool("Hostile", false);
				animationStateMachine.SetBool("Friendly", true);
				animationStateMachine.SetBool("bHostile", false);
				animationStateMachine.SetBool("bFriendly", true);
				TestSound(2);
			}

		}
	}

	void TestSound(int Sound)
	{
		this.GetComponent<AudioSource>().clip = Dialogs[Sound];
		this.GetComponent<AudioSource>().PlayDelayed(AudioDelays[Sound]);
	}

	void PlaySound(int SoundNumber)
	{
		Debug.Log("Animation Int = " + SoundNumber);
	}

	void ActionEnded()
	{
		Debug.Log("Animation Ended");
		if (AnimationTest == true) {
			// Clears test triggers that were set while an action played so they do not fire again
			// once it ends.
			animationStateMachine.ResetTrigger ("No_TEST");
			animationStateMachine.ResetTrigger ("Yes_TEST");
		}
	}

	void OnNewSubState()
	{
		if (queuedSequence != null)
		{
			// Example: current Friendly, queued Hostile sets bFriendly false and bHostile true, so
			// the retried TriggerSequence takes its else branch, plays the animation and clears
			// the queue.
			animationStateMachine.SetBool("b" + currentSubState.ToString(), false);
			animationStateMachine.SetBool("b" + queuedSequence.SequenceSubState.ToString(), true);
			currentSubState = queuedSequence.SequenceSubState;
			TriggerSequence(queuedSequence);
		}
	}

	public void TriggerSequence(string sequenceKey)
	{
		Sequence sequence = new Sequence(sequenceKey);
		TriggerSequence(sequence);
	}

	private void TriggerSequence(Sequence sequence)
	{
		if (sequence == null || animationStateMachine == null)
		{
			Debug.LogWarning("CharacterTest.TriggerSequence: Either sequence or animationStateMachine is null!");
			return;
		}
		if (animationStateMachine.enabled == false)
		{
			Debug.LogWarning("CharacterTest.TriggerSequence: animationStateMachine is not enabled!");
			return;
		}
		if (animationStateMachine.avatar == null)
		{
			Debug.LogWarning("CharacterTest.TriggerSequence: Avatar is null!");
			return;
		}


		if (animationStateMachine.GetBool("b" + sequence.SequenceSubState) == false)
		{
			animationStateMachine.SetTrigger(sequence.SequenceSubState.ToString());
			queuedSequence = sequence;
			// A "Hello" sequence switches sub-state at once, without waiting for a later
			// OnNewSubState call.
			if (sequence.Animation == "Hello")
				this.OnNewSubState();
			else if (sequence.Animation == "Intro")
				Debug.LogError("Invalid animation state! - Intros should go through the other side of the condition");

		}
		else
		{
			animationStateMachine.SetTrigger(sequence.Animation);

			// Every clip whose name equals the audio key is played; the AudioSource ends up
			// holding the last match.
			foreach (AudioClip dialog in Dialogs)
			{
				if (dialog.name == sequence.Audio)
				{
					this.GetComponent<AudioSource>().clip = dialog;
					AudioManager.Ref.PlayDirect(dialog, null, null, null);
				}
			}
			queuedSequence = null;
		}
	}

	private class Sequence
	{
		private SubStates sequenceSubState;
		private string animationKey;
		private string audioKey;


		public Sequence(string sequenceKey)
		{
			// LinkTable columns 1, 2 and 3 hold the sub-state, animation and audio keys; an
			// unmatched sub-state string leaves the field at its default, Friendly.
			string subStateKey = LinkTable.Get().GetLink(sequenceKey, 1);
			if (subStateKey == CharacterTest.SubStates.Friendly.ToString())
				sequenceSubState = CharacterTest.SubStates.Friendly;
			else if (subStateKey == CharacterTest.SubStates.Hostile.ToString())
				sequenceSubState = CharacterTest.SubStates.Hostile;
			else if (subStateKey == CharacterTest.SubStates.Afraid.ToString())
				sequenceSubState = CharacterTest.SubStates.Afraid;

			animationKey = LinkTable.Get().GetLink(sequenceKey,2);

			audioKey = LinkTable.Get().GetLink(sequenceKey, 3);
		}

		public SubStates SequenceSubState
		{
			get
			{
				return sequenceSubState;
			}
		}

		public string Animation
		{
			get
			{
				return animationKey;
			}
		}

		public string Audio
		{
			get
			{
				return audioKey;
			}
		}
		
	}
}
