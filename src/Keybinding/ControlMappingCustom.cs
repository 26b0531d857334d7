/*
 * Lets the player rebind Rewired inputs for player 0, and keeps every player's maps, input
 * behaviors and joystick calibrations in PlayerPrefs. Update waits for ReInput.isReady and then
 * initializes once. Initialization hooks the controller connect and disconnect events, then either
 * installs default maps when the version key is absent or loads the saved XML. A caller reads rows
 * from GetActionsAndIdentifiersByCategory or a label from GetIdentifierKey, then calls
 * SetActionClicked, which builds a pending ElementAssignmentChange and raises hasActionClicked.
 * Each later frame, Update polls the captured controller through ListenInput until a fitting
 * element sets pollingFounded, and ReplaceKeyAssigned then writes the binding, saves everything
 * and ends the capture. Most public methods overwrite the shared fields selectedPlayer,
 * selectedController, selectedMap and selectedMapCategoryId as scratch state.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;

namespace Keybinding
{
	/// <summary>
	/// An empty menu path keeps the component out of Unity's Add Component menu; the single stored
	/// instance is reached through Get.
	/// </summary>
	[AddComponentMenu("")]
	public class ControlMappingCustom : MonoBehaviour
	{
		/// <summary>
		/// Set by the Listen methods when the polled element fits the pending action; Update clears
		/// it together with hasActionClicked before calling ReplaceKeyAssigned.
		/// </summary>
		[HideInInspector]
		public bool pollingFounded;

		/// <summary>
		/// True while a capture is pending. CreateActionClicked raises it, and ClearActionClicked
		/// and Update lower it. Update only polls hardware while it is set, and ListenInput relies
		/// on actionClicked being non-null at that point.
		/// </summary>
		[HideInInspector]
		public bool hasActionClicked;

		/// <summary>
		/// refreshOptionsCallback runs from ClearActionClicked when labels are to be redrawn;
		/// joystickConnectedCallback runs after a joystick connects or disconnects. Either may be
		/// null, and both call sites check for that.
		/// </summary>
		public UnityEngine.Events.UnityAction refreshOptionsCallback,joystickConnectedCallback;

		/// <summary>
		/// Common prefix of every PlayerPrefs key built below, both the per-player map and behavior
		/// keys and the player-independent calibration keys.
		/// </summary>
		private const string playerPrefsBaseKey = "RewiredSaveData";
		/// <summary>
		/// Used as a PlayerPrefs int key. PlayerPrefs.GetInt returns 0 for a missing key, so any
		/// new string makes Initialize call LoadInitialConfig, which deletes all PlayerPrefs and
		/// stores defaults before setting this key to 1.
		/// </summary>
		private string _controlVersion = "RewiredPlayerSetted27"; // Increment this value to force new data to load in

		/// <summary>
		/// Scratch selection shared by the lookup and capture methods; each of them sets these
		/// again before use, and ClearWorkingVars resets them.
		/// </summary>
		private Player selectedPlayer;
		private int selectedMapCategoryId; // map category id differs from category id of the action itself
		private ControllerSelection selectedController;
		private ControllerMap selectedMap;

		/// <summary>
		/// False until Initialize has run after Rewired is ready; until then Update does nothing
		/// else.
		/// </summary>
		[System.NonSerialized]
		bool initialized;

		/// <summary>
		/// Holds the first component to wake; later ones do not replace it.
		/// </summary>
		private static ControlMappingCustom instance;

		/// <summary>
		/// The pending rebind built by SetActionClicked; null when no capture is in progress.
		/// </summary>
		private ElementAssignmentChange actionClicked;

		/// <summary>
		/// Returns null until some component's Awake has run.
		/// </summary>
		public static ControlMappingCustom Get ()
		{
			return instance;
		}

		void Awake() {
			if (instance == null)
				instance = this;
		}
	

		/// <summary>
		/// Runs once from Update after ReInput.isReady. Subscribing the handlers here means saved
		/// joystick maps also load on later connections. Reset sets initialized to false, and only
		/// the last step sets it to true.
		/// </summary>
		private void Initialize() 
		{
			// Created before Reset because ClearWorkingVars calls selectedController.Clear.
			selectedController = new ControllerSelection();

			ReInput.ControllerConnectedEvent += JoystickConnected;
			ReInput.ControllerPreDisconnectEvent += JoystickPreDisconnect;
			ReInput.ControllerDisconnectedEvent += JoystickDisconnected;
			
			Reset();

			// Identify all the joysticks
			if(ReInput.unityJoystickIdentificationRequired) {
				// Runs before selectedPlayer is set, so the selection it clears is still empty at
				// this point.
				IdentifyAllJoysticks();
			}

			// Bindings edited through this component belong to player 0.
			selectedPlayer = ReInput.players.GetPlayer(0);

			// A missing version key reads as 0, which covers a first run or a changed
			// _controlVersion; any other value means maps saved under the current scheme may
			// exist.
			if(PlayerPrefs.GetInt(_controlVersion) == 0){
				LoadInitialConfig();
			}else{
				LoadAllMaps();
			}

			// Labels are rebuilt from the maps just loaded before initialized becomes true.
			GameInput.Get().UpdateStringMappings();
			initialized = true;
		}

		/// <summary>
		/// Wipes every PlayerPrefs key, including keys this class never wrote, then restores
		/// Rewired's defaults for each controller type; each LoadDefaultMaps call also saves all
		/// maps. The version flag is written last, after the wipe, so it is not deleted.
		/// </summary>
		void LoadInitialConfig()
		{
			PlayerPrefs.DeleteAll();

			LoadDefaultMaps(ControllerType.Mouse,false);
			LoadDefaultMaps(ControllerType.Keyboard,false);
			LoadDefaultMaps(ControllerType.Joystick,false);

			PlayerPrefs.SetInt(_controlVersion,1);
		}

		/// <summary>
		/// Drives both the deferred initialization and the capture loop; nothing else runs in the
		/// frame where Initialize is called.
		/// </summary>
		void Update() {
			if(!initialized) {
				if(ReInput.isReady) Initialize();
				return;
			}

			// While CANCEL is held, pressed or released this frame, polling is skipped so the
			// cancel input is never captured as the new binding; this method itself does not end
			// the capture on CANCEL.
			if (hasActionClicked) {
				if (selectedPlayer.GetButton("CANCEL") || selectedPlayer.GetButtonDown("CANCEL") || selectedPlayer.GetButtonUp("CANCEL"))
				{
					return;
				}

				// Process user input and get an action to perform
				ListenInput ();

				// The flags are lowered before ReplaceKeyAssigned so the same poll cannot be
				// applied twice; ReplaceKeyAssigned lowers them again through ClearActionClicked.
				if (pollingFounded) {
					hasActionClicked = false;
					pollingFounded = false;
					ReplaceKeyAssigned ();
				} 
			}
		}

		/// <summary>
		/// Returns a label for what actionName is bound to on one controller, by default the
		/// keyboard with id 0. It walks every user-assignable map category the player has a map
		/// for, takes the first map of that category for the controller, and looks up the action
		/// category with the same name. Each element bound to a matching action replaces the
		/// result, so the last binding found wins. "None" means no binding was found, and null
		/// means a category lookup failed.
		/// </summary>
		public string GetIdentifierKey(string actionName, ControllerType controllerType = ControllerType.Keyboard, int controllerId = 0)
		{
			string identifierKey = "None";

			// Always player 0, whatever player was selected before.
			selectedPlayer = ReInput.players.GetPlayer(0);

			selectedController.Set(controllerId,controllerType);

			foreach(InputMapCategory cat in ReInput.mapping.UserAssignableMapCategories){
				if(!selectedPlayer.controllers.maps.ContainsMapInCategory(selectedController.type,cat.id))
					continue;

				selectedMapCategoryId = cat.id;
				selectedMap = selectedPlayer.controllers.maps.GetFirstMapInCategory(selectedController.type,selectedController.id,cat.id);

				var MapCat = ReInput.mapping.GetMapCategory (selectedMapCategoryId);
				if (MapCat == null)
					return null;
				
				// The action category is found through the map category's name; a map category
				// with no action category of the same name ends the whole lookup with null.
				var Cat = ReInput.mapping.GetActionCategory (MapCat.name);
				if (Cat == null)
					return null;

				foreach (InputAction action in ReInput.mapping.ActionsInCategory (Cat.id)) {
					if (action.name != actionName)
						continue;

					foreach (ActionElementMap aem in selectedMap.AllMaps) {
						if (aem.actionId != action.id)
							continue;
						

						// The key is built from the element's Unity KeyCode, for example
						// FE_ASSIGN_KEY_Space. A GetText result that differs from the key counts
						// as a translation and is returned; an equal result falls back to
						// Rewired's element name.
						var localization = "FE_ASSIGN_KEY_" + aem.keyCode.ToString ();
						var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + aem.keyCode.ToString ());

						if (localizationFound != localization){
							identifierKey = localizationFound;
						}
						else{
							identifierKey = aem.elementIdentifierName;
						}
					}

				}


			}		

			return identifierKey;

		}

		/// <summary>
		/// Performs the same walk as GetIdentifierKey, but on the controller the player used last
		/// and without localization; it returns the raw elementIdentifierName, or null when nothing
		/// is bound.
		/// </summary>
		public string GetIdentifierKeyLast(string actionName)
		{
			string identifierKey = null;

			selectedPlayer = ReInput.players.GetPlayer(0);

			var controller = selectedPlayer.controllers.GetLastActiveController();

			selectedController.Set(controller.id,controller.type);

			foreach(InputMapCategory cat in ReInput.mapping.UserAssignableMapCategories){
				if(!selectedPlayer.controllers.maps.ContainsMapInCategory(selectedController.type,cat.id))
					continue;

				selectedMapCategoryId = cat.id;
				selectedMap = selectedPlayer.controllers.maps.GetFirstMapInCategory(selectedController.type,selectedController.id,cat.id);

				var MapCat = ReInput.mapping.GetMapCategory (selectedMapCategoryId);
				if (MapCat == null)
					return null;
				
				var Cat = ReInput.mapping.GetActionCategory (MapCat.name);
				if (Cat == null)
					return null;

				foreach (InputAction action in ReInput.mapping.ActionsInCategory (Cat.id)) {
					if (action.name != actionName)
						continue;

					foreach (ActionElementMap aem in selectedMap.AllMaps) {
						if (aem.actionId != action.id)
							continue;
							
						identifierKey = aem.elementIdentifierName;
					}

				}


			}		

			return identifierKey;			
		}

		/// <summary>
		/// One UI row: the action label shown to the player, the binding text (an element name, a
		/// localization key or "None"), and the controller type it was read from.
		/// </summary>
		public class InputFieldData{
			public string actionName;
			public string elementIdentifierName;
			public ControllerType controllerType;

			public InputFieldData(string actionName,string elementIdentifierName,ControllerType controllerType){
				this.actionName = actionName;
				this.elementIdentifierName = elementIdentifierName;
				this.controllerType = controllerType;
			}
		}

		/// <summary>
		/// Builds the rows for the map category named mapCategoryName on one controller of
		/// controllerType, for player 0. Only user-assignable actions are listed unless both is
		/// true. Button actions give one row per bound element. Axis actions give one row per
		/// full-axis binding on non-keyboard controllers, plus one per positive and one per
		/// negative split binding. Unbound actions get a "None" row, and a few named actions get
		/// fixed plus and minus rows. Returns null if a category lookup fails, dropping any rows
		/// already collected.
		/// </summary>
		public List<InputFieldData> GetActionsAndIdentifiersByCategory (ControllerType controllerType, string mapCategoryName,bool both = false)
		{

			var returnList = new List<InputFieldData>();

			selectedPlayer = ReInput.players.GetPlayer(0);

			int id = 0;

			// Joystick rows come from the first joystick assigned to player 0; keyboard and mouse
			// use id 0. With no joystick assigned, id stays 0.
			if(controllerType == ControllerType.Joystick){
				foreach(var controller in selectedPlayer.controllers.Controllers){
					if(controller.type != ControllerType.Joystick)
						continue;

					id = controller.id;
					break;
				}

			}

			selectedController.Set(id,controllerType);

			foreach(InputMapCategory cat in ReInput.mapping.UserAssignableMapCategories){
				// Every category carrying this name goes through the same steps, and all of them
				// append to one list.
				if(cat.name != mapCategoryName)
					continue;


				if(!selectedPlayer.controllers.maps.ContainsMapInCategory(selectedController.type,cat.id))
					continue;

				selectedMapCategoryId = cat.id;
				selectedMap = selectedPlayer.controllers.maps.GetFirstMapInCategory(selectedController.type,selectedController.id,cat.id);

				var MapCat = ReInput.mapping.GetMapCategory (selectedMapCategoryId);
				if (MapCat == null)
					return null;
				
				var Cat = ReInput.mapping.GetActionCategory (MapCat.name);
				if (Cat == null)
					return null;

				foreach (InputAction action in ReInput.mapping.ActionsInCategory (Cat.id)) {
					if (!action.userAssignable && !both)
						continue;

					// The label prefers descriptiveName and falls back to the action's internal
					// name when that is empty.
					string actionName = action.descriptiveName != string.Empty ? action.descriptiveName : action.name;

					string identifierKey = "None";

					if (action.type == InputActionType.Button) {

						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							// Elements named "None" are skipped, so such an action ends with
							// identifierKey still "None" and receives the placeholder row further
							// down.
							if(aem.elementIdentifierName == "None")
								continue;

							identifierKey = aem.elementIdentifierName;

							// Normalizes the name for localization keys; for example, "D-Pad Up"
							// becomes "DPadUp".
							identifierKey= identifierKey.Replace ("D-Pad", "DPad");
							identifierKey= identifierKey.Replace (" ", string.Empty);

							// Keyboard keys are localized by KeyCode and other controllers by the
							// normalized name. When a translation exists, the row holds the key
							// itself, such as FE_ASSIGN_KEY_DPadUp, not the translated text;
							// otherwise it holds the normalized name.
							if (selectedController.type == ControllerType.Keyboard){

								var localization = "FE_ASSIGN_KEY_" + aem.keyCode.ToString ();
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + aem.keyCode.ToString ());

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
							}
							else{

								var localization2 = "FE_ASSIGN_KEY_" + identifierKey;
								var localizationFound2 = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + identifierKey);

								if (localizationFound2 != localization2)
									returnList.Add(new InputFieldData(actionName,localization2,selectedController.type));
								else
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
							}

						}

					} else if (action.type == InputActionType.Axis) {

						// Full-axis rows come only from non-keyboard controllers; button elements
						// and split bindings are left to the two loops below.
						if(selectedController.type != ControllerType.Keyboard){

							foreach (ActionElementMap aem in selectedMap.AllMaps) {
								if (aem.actionId != action.id)
									continue;

								if (aem.elementType == ControllerElementType.Button) continue;
								if (aem.axisType == AxisType.Split) continue;

								identifierKey = aem.elementIdentifierName;

								identifierKey= identifierKey.Replace ("D-Pad", "DPad");
								identifierKey= identifierKey.Replace (" ", string.Empty);
								// Trimming removes signs at either end, so an element name "X +"
								// becomes "X+" after the space is dropped and then "X".
								identifierKey = identifierKey.Trim(new char[]{'+','-'});


								var localization = "FE_ASSIGN_KEY_" + identifierKey;
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + identifierKey);

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));

							}
						}

						// Positive half of a split axis. actionName becomes
						// positiveDescriptiveName, or descriptiveName with '+' appended when that
						// is empty, and keeps that value for the checks after the loops.
						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							if (aem.axisContribution != Pole.Positive) continue;
							if (aem.axisType == AxisType.Normal) continue;


							actionName = action.positiveDescriptiveName != string.Empty ? action.positiveDescriptiveName : action.descriptiveName + '+';
							
							identifierKey = aem.elementIdentifierName;

							identifierKey= identifierKey.Replace ("D-Pad", "DPad");
							identifierKey= identifierKey.Replace (" ", string.Empty);
							identifierKey= identifierKey.Trim (new char[]{'+','-'});

							if (selectedController.type == ControllerType.Keyboard){

								var localization = "FE_ASSIGN_KEY_" + aem.keyCode.ToString ();
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + aem.keyCode.ToString ());

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else{
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
								}
							}
							else{

								var localization = "FE_ASSIGN_KEY_" + identifierKey;
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + identifierKey);

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
							}


						}

						// Negative half, mirroring the positive loop with '-'. If both halves are
						// bound this loop runs last, so actionName carries the negative label
						// until it is trimmed below.
						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							if (aem.axisContribution != Pole.Negative) continue;
							if (aem.axisType == AxisType.Normal) continue;

							actionName = action.negativeDescriptiveName != string.Empty ? action.negativeDescriptiveName : action.descriptiveName + '-';

							identifierKey = aem.elementIdentifierName;

							identifierKey= identifierKey.Replace ("D-Pad", "DPad");
							identifierKey= identifierKey.Replace (" ", string.Empty);
							identifierKey= identifierKey.Trim (new char[]{'+','-'});


							if (selectedController.type == ControllerType.Keyboard){

								var localization = "FE_ASSIGN_KEY_" + aem.keyCode.ToString ();
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + aem.keyCode.ToString ());

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else{
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
								}
							}
							else{

								var localization = "FE_ASSIGN_KEY_" + identifierKey;
								var localizationFound = Localization.Get ().GetText ("FE_ASSIGN_KEY_" + identifierKey);

								if (localizationFound != localization)
									returnList.Add(new InputFieldData(actionName,localization,selectedController.type));
								else
									returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
							}

						}
					}

					// The sign is stripped so the special names below can be compared; for
					// example, "MOUSE_SCROLLWHEEL-" becomes "MOUSE_SCROLLWHEEL".
					actionName = actionName.Trim(new char[]{'-','+'});

					// The scroll wheel ends up with both a plus row and a minus row, any missing
					// one filled with "None". The minus row is then moved to the end of the list
					// so it comes after the plus row.
					if(actionName == "MOUSE_SCROLLWHEEL")
					{
						if(returnList.Find(x => x.actionName == actionName + '+') == null)
							returnList.Add(new InputFieldData(actionName + '+',"None",selectedController.type));

						if(returnList.Find(x => x.actionName == actionName + '-') == null)
							returnList.Add(new InputFieldData(actionName + '-',"None",selectedController.type));

						var fieldInput = returnList.Find(x => x.actionName == actionName + '-');
						if (fieldInput != null)
						{
							returnList.Remove(fieldInput);
							returnList.Add(fieldInput);
						}

					}else if(selectedController.type == ControllerType.Keyboard && (actionName == "CAMERA_MOVE_HORIZONTAL" || actionName == "CAMERA_MOVE_VERTICAL")){
						
						// On the keyboard the two camera axes also get both rows. When the plus
						// row is missing, it is added and any existing minus row is moved behind
						// it, keeping plus before minus.
						if(returnList.Find(x => x.actionName == actionName + '+') == null)
						{
							returnList.Add(new InputFieldData(actionName + '+',"None",selectedController.type));

							var fieldInput = returnList.Find(x => x.actionName == actionName + '-');
							if (fieldInput != null)
							{
								returnList.Remove(fieldInput);
								returnList.Add(fieldInput);
							}							
						}
							

						if(returnList.Find(x => x.actionName == actionName + '-') == null)
							returnList.Add(new InputFieldData(actionName + '-',"None",selectedController.type));
					}else if (identifierKey == "None") {
						// Any other action whose loops added no row gets a single "None" row, so
						// it still appears in the list.
						returnList.Add(new InputFieldData(actionName,identifierKey,selectedController.type));
					}

				}



			}

			return returnList;

		}


		/// <summary>
		/// Ends or abandons a capture. If the pending entry was for a joystick, the MOUSE maps
		/// disabled by SetActionClicked are switched back on. The redraw callback runs only when
		/// refreshLabels is true and a callback is set.
		/// </summary>
		public void ClearActionClicked(bool refreshLabels = true)
		{

			if(actionClicked != null && actionClicked.controllerType == ControllerType.Joystick)
				GameInput.Get().SetMapStatesById(true,"MOUSE");

			actionClicked = null;
			hasActionClicked = false;
			pollingFounded = false;

			if(refreshLabels)
				if(refreshOptionsCallback != null)
					refreshOptionsCallback(); // redraw the UI

		}

		/// <summary>
		/// Starts a capture for actionName on player 0. A trailing '+' or '-' selects one half of a
		/// split axis, and no sign means a button or a full axis. Existing bindings of the action
		/// are searched in every user-assignable category that has a map for this controller. The
		/// last match becomes a ReassignOrRemove entry; with no match an Add entry is made. If
		/// nothing fits, actionClicked stays null and no capture starts.
		/// </summary>
		public void SetActionClicked(ControllerType controllerType,string actionName)
		{
			selectedPlayer = ReInput.players.GetPlayer(0);

			int id = 0;

			if(controllerType == ControllerType.Joystick){
				// MOUSE maps are turned off while a joystick binding is captured.
				// ReplaceKeyAssigned turns them back on once an element is accepted, and
				// ClearActionClicked when the capture is dropped.
				GameInput.Get().SetMapStatesById(false,"MOUSE");
				foreach(var controller in selectedPlayer.controllers.Controllers){
					if(controller.type != ControllerType.Joystick)
						continue;

					id = controller.id;
					break;
				}

			}

			selectedController.Set(id,controllerType);

			foreach(InputMapCategory cat in ReInput.mapping.UserAssignableMapCategories){
				if(!selectedPlayer.controllers.maps.ContainsMapInCategory(selectedController.type,cat.id))
					continue;

				selectedMapCategoryId = cat.id;
				selectedMap = selectedPlayer.controllers.maps.GetFirstMapInCategory(selectedController.type,selectedController.id,cat.id);


				// Unlike the lookup methods, a failed category lookup here skips to the next
				// category instead of ending the method.
				var MapCat = ReInput.mapping.GetMapCategory (selectedMapCategoryId);
				if (MapCat == null)
					continue;
				
				var Cat = ReInput.mapping.GetActionCategory (MapCat.name);
				if (Cat == null)
					continue;

				// Worked example: "CAMERA_MOVE_HORIZONTAL-" changes only when '-' is trimmed, so
				// isFullAxis is Split, axisPoleToAssign is Negative, and the action searched for
				// is "CAMERA_MOVE_HORIZONTAL". With no sign both trims equal the name, giving
				// Normal and Positive.
				string adjustedActionName = actionName;
				var trimmedNegText = adjustedActionName.Trim (new char[]{ '-' });
				var trimmedPosText = adjustedActionName.Trim (new char[]{ '+' });
				AxisType isFullAxis = (adjustedActionName == trimmedNegText && adjustedActionName == trimmedPosText) ? AxisType.Normal : AxisType.Split;
				Pole axisPoleToAssign = adjustedActionName != trimmedNegText ? Pole.Negative : Pole.Positive;
				adjustedActionName = adjustedActionName.Trim (new char[]{ '-','+' });

				foreach (InputAction action in ReInput.mapping.ActionsInCategory (Cat.id)) {
					if (action.name != adjustedActionName)
						continue;

					if (action.type == InputActionType.Button) {
						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							// Each bound element overwrites actionClicked, so the last one found
							// is the element that gets replaced when the capture ends.
							actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Positive, selectedController, selectedMap, true, aem);
						}

						// An unbound button gets an Add entry; this relies on actionClicked being
						// null on entry, which is how ClearActionClicked leaves it.
						if(actionClicked == null)
							actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Positive, selectedController, selectedMap, true);

					} else if (action.type == InputActionType.Axis) {

						// Full-axis bindings on non-keyboard controllers are taken over with
						// assignFullAxis true; a new full-axis entry is only made for an unsigned
						// name.
						if(selectedController.type != ControllerType.Keyboard){

							foreach (ActionElementMap aem in selectedMap.AllMaps) {
								if (aem.actionId != action.id)
									continue;

								if (aem.elementType == ControllerElementType.Button) continue;
								if (aem.axisType == AxisType.Split) continue;

								actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Positive, selectedController, selectedMap, true, aem);
							}


							if(actionClicked == null && isFullAxis == AxisType.Normal)
								actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Positive, selectedController, selectedMap, true);
						}



						// For split halves, only element maps whose pole matches the requested
						// sign are taken, so "+" replaces a positive binding and "-" a negative
						// one, with assignFullAxis false.
						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							if (aem.axisContribution != Pole.Positive) continue;
							if (aem.axisType == AxisType.Normal) continue;
							if(axisPoleToAssign != Pole.Positive) continue;

							actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Positive, selectedController, selectedMap,false, aem);
						}

						foreach (ActionElementMap aem in selectedMap.AllMaps) {
							if (aem.actionId != action.id)
								continue;
							
							if (aem.axisContribution != Pole.Negative) continue;
							if (aem.axisType == AxisType.Normal) continue;
							if(axisPoleToAssign != Pole.Negative) continue;

							actionClicked = CreateActionClicked (selectedPlayer.id, action, Pole.Negative, selectedController, selectedMap,false, aem);
						}

						// A signed name with no binding on that half gets an Add entry for the
						// requested pole.
						if(actionClicked == null && isFullAxis == AxisType.Split)
							actionClicked = CreateActionClicked (selectedPlayer.id, action, axisPoleToAssign, selectedController, selectedMap,false);
						
					}
				}

			}
		}

		/// <summary>
		/// With an existing element map, the entry reuses its id and invert flag and is marked
		/// ReassignOrRemove; without one, it carries id -1, no inversion and Add. Raising
		/// hasActionClicked here is what makes Update start polling.
		/// </summary>
		private ElementAssignmentChange CreateActionClicked(int playerId,InputAction action, Pole actionAxisContribution, ControllerSelection controller, ControllerMap controllerMap, bool assignFullAxis,ActionElementMap elementMap = null)
		{
			int actionElementMapId = elementMap == null ? -1 : elementMap.id;
			bool invert = elementMap == null ? false : elementMap.invert;
			ElementAssignmentChangeType changeType = elementMap == null ? ElementAssignmentChangeType.Add : ElementAssignmentChangeType.ReassignOrRemove;

			var actionClicked = new ElementAssignmentChange(playerId, controller.id, controller.type, controllerMap, changeType, actionElementMapId, action.id, actionAxisContribution, action.type, assignFullAxis, invert);

			hasActionClicked = true;

			return actionClicked;
		}

		/// <summary>
		/// Sends the poll to the listener for the captured controller type; any other type leaves
		/// pollingFounded unset, so the capture keeps waiting.
		/// </summary>
		public void ListenInput()
		{
			switch(actionClicked.controllerType) {
				case ControllerType.Keyboard:
					ListenKeyboard();
					break;
				case ControllerType.Joystick:
					ListenJoystick();
					break;
				case ControllerType.Mouse:
					ListenMouse();
					break;
				default:
					break;
				}
		}

		/// <summary>
		/// Reads every key held this frame. The first non-modifier key in poll order becomes the
		/// binding, with any held modifiers stored as flags; for example, Ctrl held with S binds S
		/// plus the Control flag. A modifier on its own is accepted only when it is the only key
		/// down and has been held for more than one second. Two modifiers without another key never
		/// bind.
		/// </summary>
		private void ListenKeyboard()
		{
			int count;

			ControllerPollingInfo keyPressedWithoutModifier = new ControllerPollingInfo();
			ControllerPollingInfo keyPressedFirst = new ControllerPollingInfo();
			ModifierKeyFlags modifierKeyFlags = ModifierKeyFlags.None;

			IList<ControllerPollingInfo> keys = ReInput.controllers.Keyboard.PollForAllKeys();
			count = 0;
			for (int i = 0; i < keys.Count; i++)
			{
				KeyCode key = keys[i].keyboardKey;

				// Ignore the AltGr key
				if (key == KeyCode.AltGr) continue;

				if (Keyboard.IsModifierKey(keys[i].keyboardKey))
				{
					// Modifier
					if (count == 0)
					{
						// first key pressed was a modifier
						keyPressedFirst = keys[i];
					}
					// Flags accumulate across all held modifiers, while keyPressedFirst keeps only
					// the first modifier in poll order.
					modifierKeyFlags |= Keyboard.KeyCodeToModifierKeyFlags(key);
					count++;
					continue;
				}

				// Key without modifier
				if (keyPressedWithoutModifier.keyboardKey != KeyCode.None) continue; // already found a key with no modifier this poll, so ignore others
				keyPressedWithoutModifier = keys[i];
			}
			
			
			if (keyPressedWithoutModifier.keyboardKey != KeyCode.None) {
				// A key with no modifier was pressed
				if (count == 0) {
					// no modifiers were also pressed
					actionClicked.pollingInfo = keyPressedWithoutModifier;
				} else {
					// a key was pressed with a modifier key
					actionClicked.pollingInfo = keyPressedWithoutModifier;
					actionClicked.modifierKeyFlags = modifierKeyFlags;
				}

				pollingFounded = true;

			} else if (count > 0) {
				// no keys besides modifiers pressed

				if (count == 1) {
					// only one key was pressed and it "primary"

					// Check time pressed and make it hold modifier controller.

					if (ReInput.controllers.Keyboard.GetKeyTimePressed(keyPressedFirst.keyboardKey) > 1) {
						actionClicked.pollingInfo = keyPressedFirst;
						pollingFounded = true;
					}
				}
			}
		}

		/// <summary>
		/// Polls the captured joystick for the first element pressed or moved. An element is
		/// accepted when its kind matches the action: an axis for an axis action, a button for a
		/// button action. For the action named MOUSE_SCROLLWHEEL the element kind is not checked,
		/// so any joystick element can drive it.
		/// </summary>
		private void ListenJoystick()
		{
			Player rPlayer = ReInput.players.GetPlayer(actionClicked.playerId);
			if(rPlayer == null) return;
			
			var scrollID = ReInput.mapping.GetAction("MOUSE_SCROLLWHEEL").id;

			// Poll for the first element that has significant movement on the hardware
			actionClicked.pollingInfo = rPlayer.controllers.polling.PollControllerForFirstElementDown(actionClicked.controllerType, actionClicked.controllerId);

			if ((actionClicked.pollingInfo.success && actionClicked.actionType == InputActionType.Axis && (actionClicked.pollingInfo.elementType == ControllerElementType.Axis || actionClicked.actionId == scrollID)) ||
				(actionClicked.actionType == InputActionType.Button && (actionClicked.pollingInfo.elementType == ControllerElementType.Button || actionClicked.actionId == scrollID)))
				pollingFounded = true;

		}
		/// <summary>
		/// Applies the same rule as ListenJoystick to the mouse, without the scroll-wheel
		/// exception. A mouse button therefore cannot bind to an axis action, and a mouse axis
		/// cannot bind to a button action.
		/// </summary>
		private void ListenMouse()
		{
			Player rPlayer = ReInput.players.GetPlayer(actionClicked.playerId);
			if(rPlayer == null) return;

			// Poll for the first element that has significant movement on the hardware
			actionClicked.pollingInfo = rPlayer.controllers.polling.PollControllerForFirstElementDown(actionClicked.controllerType, actionClicked.controllerId);


			if ((actionClicked.pollingInfo.success && actionClicked.actionType == InputActionType.Axis && actionClicked.pollingInfo.elementType == ControllerElementType.Axis ) ||
				(actionClicked.actionType == InputActionType.Button && actionClicked.pollingInfo.elementType == ControllerElementType.Button ))
				pollingFounded = true;

		}

		/// <summary>
		/// Applies the captured element. Bindings that Rewired's conflict check finds are removed
		/// first, then the pending entry replaces its element map or creates one. Both steps must
		/// happen before ClearActionClicked, which nulls actionClicked, and saving follows the
		/// write so the new binding is stored.
		/// </summary>
		public void ReplaceKeyAssigned(){
			if(!ReInput.controllers.conflictChecking.DoesElementAssignmentConflict (actionClicked.ToElementAssignmentConflictCheck())){
				actionClicked.ReplaceOrCreateActionElementMap ();
			}else{
				ReInput.controllers.conflictChecking.RemoveElementAssignmentConflicts (actionClicked.ToElementAssignmentConflictCheck());
				actionClicked.ReplaceOrCreateActionElementMap ();
			}

			// Turns MOUSE maps back on whichever controller was captured, the same step
			// ClearActionClicked takes for joystick captures.
			GameInput.Get().SetMapStatesById(true,"MOUSE");

			SaveAllMaps();
			ClearActionClicked(true);

			// String mappings are rebuilt only after the maps are saved and the capture is
			// cleared.
			GameInput.Get().UpdateStringMappings();
		}

		/// <summary>
		/// Deletes the element map the pending entry points at; it neither saves nor ends the
		/// capture. An Add entry carries id -1.
		/// </summary>
		public void RemoveKeyAssigned(){
			actionClicked.controllerMap.DeleteElementMap (actionClicked.actionElementMapId);
		}

		/// <summary>
		/// -1 and null together mean no map is selected.
		/// </summary>
		private void ClearMapSelection()
		{
			selectedMapCategoryId = -1;
			selectedMap = null;
		}

		/// <summary>
		/// Base class for pending operations. Each instance takes an id from a static counter
		/// shared by every subclass, and state starts as Waiting because that enum value is 0.
		/// </summary>
		private abstract class QueueEntry
		{
			private static int uidCounter = 0;

			public QueueEntry(QueueActionType queueActionType)
			{
				this.id = nextId;
				this.queueActionType = queueActionType;
			}

			public int id { get; protected set; }
			public QueueActionType queueActionType { get; protected set; }
			public State state { get; set; }
			public UserResponse response { get; protected set; }

			public enum State
			{
				Waiting = 0,
				Confirmed = 1,
				Canceled = 2
			}

			/// <summary>
			/// Post-increment returns the current value and then advances it, so ids run 0, 1, 2
			/// across all entries of every subclass.
			/// </summary>
			protected static int nextId { get { return uidCounter++; } }

			/// <summary>
			/// Records the user's answer together with the Confirmed state; Cancel sets only the
			/// state and leaves response unchanged.
			/// </summary>
			public void Confirm(UserResponse response)
			{
				state = State.Confirmed;
				this.response = response;
			}

			public void Cancel()
			{
				state = State.Canceled;
			}
		}

		/// <summary>
		/// Request data for moving a joystick to or from a player; assign tells which of the two.
		/// </summary>
		private class JoystickAssignmentChange : QueueEntry
		{
			public int playerId { get; private set; }
			public int joystickId { get; private set; }
			public bool assign { get; private set; }

			public JoystickAssignmentChange(int newPlayerId, int joystickId, bool assign) : base(QueueActionType.JoystickAssignment)
			{
				this.playerId = newPlayerId;
				this.joystickId = joystickId;
				this.assign = assign;
			}
		}

		/// <summary>
		/// The pending rebind. It holds where the binding goes (player, controller, map, existing
		/// element map id or -1) and what it binds (action, pole, axis mode, invert). The Listen
		/// methods fill pollingInfo and modifierKeyFlags, and the conversion methods turn
		/// everything into Rewired's types.
		/// </summary>
		private class ElementAssignmentChange : QueueEntry
		{
			public int playerId { get; private set; }
			public int controllerId { get; set; }
			public ControllerType controllerType { get; set; }
			public ControllerMap controllerMap { get; set; }
			public ElementAssignmentChangeType changeType { get; set; }
			public int actionElementMapId { get; private set; }
			public int actionId { get; private set; }
			public Pole actionAxisContribution { get; private set; }
			public InputActionType actionType { get; private set; }
			public bool assignFullAxis { get; private set; }
			public bool invert { get; private set; }
			public ControllerPollingInfo pollingInfo { get; set; }
			public ModifierKeyFlags modifierKeyFlags { get; set; }

			/// <summary>
			/// Picks the axis range stored for the polled element. Buttons and failed polls give
			/// Positive. An axis element gives Full for a full-axis capture on an axis action, and
			/// otherwise the pole it moved toward; for example, a stick pushed to its negative end
			/// during a split or button capture gives Negative.
			/// </summary>
			public AxisRange AssignedAxisRange
			{
				get
				{
					if (!pollingInfo.success) return AxisRange.Positive;

					ControllerElementType elementType = pollingInfo.elementType;
					Pole pole = pollingInfo.axisPole;

					AxisRange axisRange = AxisRange.Positive;

					if (elementType == ControllerElementType.Axis)
					{
						if (actionType == InputActionType.Axis)
						{
							// Action type is Axis
							if (assignFullAxis)
							{
								axisRange = AxisRange.Full;
							}
							else
							{
								axisRange = (pole == Pole.Positive) ? AxisRange.Positive : AxisRange.Negative;
							}
						}
						else
						{
							// Action type is Button, but element is Axis
							axisRange = (pole == Pole.Positive) ? AxisRange.Positive : AxisRange.Negative;
						}
					}

					return axisRange;
				}
			}

			/// <summary>
			/// Display text. A keyboard key with modifiers joins Rewired's modifier text and the
			/// key name with " + "; anything else gives the polled element's name.
			/// </summary>
			public string elementName
			{
				get
				{
					if (controllerType == ControllerType.Keyboard && modifierKeyFlags != ModifierKeyFlags.None)
					{
						return string.Format("{0} + {1}", Keyboard.ModifierKeyFlagsToString(modifierKeyFlags), pollingInfo.elementIdentifierName);
					}

					// No modifier keys
					return pollingInfo.elementIdentifierName;
				}
			}

			public ElementAssignmentChange(int playerId, int controllerId, ControllerType controllerType, ControllerMap controllerMap, ElementAssignmentChangeType changeType, int actionElementMapId, 
				int actionId, Pole actionAxisContribution, InputActionType actionType, bool assignFullAxis, bool invert)
				: base(QueueActionType.ElementAssignment)
			{
					
				this.playerId = playerId;
				this.controllerId = controllerId;
				this.controllerType = controllerType;
				this.controllerMap = controllerMap;
				this.changeType = changeType;
				this.actionElementMapId = actionElementMapId;
				this.actionId = actionId;
				this.actionAxisContribution = actionAxisContribution;
				this.actionType = actionType;
				this.assignFullAxis = assignFullAxis;
				this.invert = invert;
			}

			/// <summary>
			/// Copies every field, including the poll results, but the base constructor gives the
			/// copy a new id.
			/// </summary>
			public ElementAssignmentChange(ElementAssignmentChange source)
				: base(QueueActionType.ElementAssignment)
			{

				playerId = source.playerId;
				controllerId = source.controllerId;
				controllerType = source.controllerType;
				controllerMap = source.controllerMap;
				changeType = source.changeType;
				actionElementMapId = source.actionElementMapId;
				actionId = source.actionId;
				actionAxisContribution = source.actionAxisContribution;
				actionType = source.actionType;
				assignFullAxis = source.assignFullAxis;
				invert = source.invert;
				pollingInfo = source.pollingInfo;
				modifierKeyFlags = source.modifierKeyFlags;
			}

			/// <summary>
			/// Writes through the map the entry was created with; the actionElementMapId inside the
			/// assignment names the element map to replace, and Add entries carry -1.
			/// </summary>
			public void ReplaceOrCreateActionElementMap() {
				controllerMap.ReplaceOrCreateElementMap(ToElementAssignment());
			}

			/// <summary>
			/// Describes the proposed binding for Rewired's conflict checker, including the map id
			/// and the element map id being replaced alongside the polled element, key and
			/// modifiers.
			/// </summary>
			public ElementAssignmentConflictCheck ToElementAssignmentConflictCheck(){
				return new ElementAssignmentConflictCheck(
					playerId,
					controllerType,
					controllerId,
					controllerMap.id,
					pollingInfo.elementType,
					pollingInfo.elementIdentifierId,
					AssignedAxisRange,
					pollingInfo.keyboardKey,
					modifierKeyFlags,
					actionId,
					actionAxisContribution,
					invert,
					actionElementMapId
				);
			}

			// Convert to a Rewired.ElementAssignment
			public Rewired.ElementAssignment ToElementAssignment()
			{
				// Uses the same element, key, range and action data as the conflict check, so the
				// binding written matches the one that was checked.
				return new Rewired.ElementAssignment(
					controllerType, 
					pollingInfo.elementType,
					pollingInfo.elementIdentifierId, 
					AssignedAxisRange,
					pollingInfo.keyboardKey,
					modifierKeyFlags,
					actionId, 
					actionAxisContribution, 
					invert, 
					actionElementMapId
				);
			}
		}

		/// <summary>
		/// Pairs a joystick id with its name under the FallbackJoystickIdentification queue type.
		/// </summary>
		private class FallbackJoystickIdentification : QueueEntry
		{
			public int joystickId { get; private set; }
			public string joystickName { get; private set; }

			public FallbackJoystickIdentification(int joystickId, string joystickName) : base(QueueActionType.FallbackJoystickIdentification)
			{
				this.joystickId = joystickId;
				this.joystickName = joystickName;
			}
		}

		/// <summary>
		/// Calibration request for one joystick. A selectedElementIdentifierId of -1 means no
		/// element is chosen, and recording starts false.
		/// </summary>
		private class Calibration : QueueEntry
		{
			public Player player { get; private set; }
			public ControllerType controllerType { get; private set; }
			public Joystick joystick { get; private set; }
			public CalibrationMap calibrationMap { get; private set; }
			public int selectedElementIdentifierId = -1;
			public bool recording = false;


			public Calibration(Player player, Joystick joystick, CalibrationMap calibrationMap) : base(QueueActionType.Calibrate) {
				this.player = player;
				this.joystick = joystick;
				this.calibrationMap = calibrationMap;
				this.selectedElementIdentifierId = -1;
			}
		}

		/// <summary>
		/// Controller id and type together with their previous values. Each setter saves the old
		/// value before writing, so Set records both previous values. Clear writes the fields
		/// directly, resetting the previous values too. An id of -1 means nothing is selected.
		/// </summary>
		private class ControllerSelection
		{
			int _id;
			int _idPrev;
			ControllerType _type;
			ControllerType _typePrev;

			public int id { get { return _id; } set { _idPrev = _id; _id = value; } }
			public ControllerType type { get { return _type; } set { _typePrev = _type; _type = value; } }
			public int idPrev { get { return _idPrev; } }
			public ControllerType typePrev { get { return _typePrev; } }
			public bool hasSelection { get { return _id >= 0; } }

			public ControllerSelection()
			{
				Clear();
			}

			public void Set(int id, ControllerType type)
			{
				this.id = id;
				this.type = type;
			}

			public void Clear()
			{
				_id = -1;
				_idPrev = -1;
				_type = ControllerType.Joystick;
				_typePrev = ControllerType.Joystick;
			}
		}

		/// <summary>
		/// CreateActionClicked chooses between Add and ReassignOrRemove.
		/// </summary>
		private enum ElementAssignmentChangeType
		{
			Add = 0,
			Replace = 1,
			Remove = 2,
			ReassignOrRemove = 3,
			ConflictCheck = 4
		}

		/// <summary>
		/// The tag each QueueEntry subclass passes to the base constructor.
		/// </summary>
		private enum QueueActionType
		{
			None = 0,
			JoystickAssignment = 1,
			ElementAssignment = 2,
			FallbackJoystickIdentification = 3,
			Calibrate = 4
		}

		/// <summary>
		/// The answer stored by QueueEntry.Confirm.
		/// </summary>
		public enum UserResponse
		{
			Confirm = 0,
			Cancel = 1,
			Custom1 = 2,
			Custom2 = 3
		}

		#region Map Loading/Saving

		/// <summary>
		/// Resets player 0's maps of one controller type to Rewired's defaults, then saves all maps
		/// so the defaults overwrite what PlayerPrefs held, and drops any pending capture.
		/// </summary>
		public void LoadDefaultMaps(ControllerType controllerType, bool refreshLabels = false)
		{	
			ReInput.players.GetPlayer(0).controllers.maps.LoadDefaultMaps(controllerType);

			SaveAllMaps();
			ClearActionClicked(refreshLabels);
		}

		/// <summary>
		/// Loads all input maps from PlayerPrefs.
		/// </summary>
		public void LoadAllMaps()
		{
			// Every player's input behaviors are restored first; a missing key gives an empty
			// string, and that entry is skipped.
			foreach (var player in ReInput.players.AllPlayers)
			{
				foreach (var dataEntry in ReInput.mapping.GetInputBehaviors(player.id))
				{
					string xml = GetInputBehaviorXml(player, dataEntry.id);
					if (xml == null || xml == string.Empty) continue;
					dataEntry.ImportXmlString(xml);
				}

				// Stored XML is gathered for each controller. A type's current maps are cleared
				// only when something was stored for it, so a type with nothing saved keeps the
				// maps it already has.
				var keyboardXmlMaps = GetAllControllerMapsXml(player, true, ControllerType.Keyboard, ReInput.controllers.Keyboard);
				var mouseXmlMaps = GetAllControllerMapsXml(player, true, ControllerType.Mouse, ReInput.controllers.Mouse);
				bool hasJoystickXmlMaps = false;
				List<List<string>> allJoystickXmlMaps = new List<List<string>>();
				// allJoystickXmlMaps is filled in the order of player.controllers.Joysticks and
				// read back by index in the second loop over the same collection, so both loops
				// must see the joysticks in the same order.
				foreach (var joystick in player.controllers.Joysticks)
				{
					var maps = GetAllControllerMapsXml(player, true, ControllerType.Joystick, joystick);
					allJoystickXmlMaps.Add(maps);
					if (maps.Count > 0)
						hasJoystickXmlMaps = true;
				}
				if (keyboardXmlMaps.Count > 0)
					player.controllers.maps.ClearMaps(ControllerType.Keyboard, true);
				player.controllers.maps.AddMapsFromXml(ControllerType.Keyboard, 0, keyboardXmlMaps); // keyboard is controller id 0
				if (hasJoystickXmlMaps)
					player.controllers.maps.ClearMaps(ControllerType.Joystick, true);
				int joystickIndex = 0;
				foreach (var joystick in player.controllers.Joysticks)
				{
					player.controllers.maps.AddMapsFromXml(ControllerType.Joystick, joystick.id, allJoystickXmlMaps[joystickIndex]);
					joystickIndex++;
				}

				if (mouseXmlMaps.Count > 0)
					player.controllers.maps.ClearMaps(ControllerType.Mouse, true);
				player.controllers.maps.AddMapsFromXml(ControllerType.Mouse, 0, mouseXmlMaps);  // mouse is controller id 0
			}

			// Calibration keys do not include the player, so calibration is restored once for
			// every joystick Rewired knows.
			foreach (var joystick in ReInput.controllers.Joysticks)
			{
				// Load the joystick calibration
				joystick.ImportCalibrationMapFromXmlString(GetJoystickCalibrationMapXml(joystick));
			}
		}

		/// <summary>
		/// Saves all input maps to PlayerPrefs.
		/// </summary>
		public void SaveAllMaps()
		{
			// Only user-assignable data is written, via GetSaveData(true). Each key is built from
			// the same fields the load methods use, so the saved values can be found again.
			foreach (var player in ReInput.players.AllPlayers)
			{
				var saveData = player.GetSaveData(true); // get user mappable only

				foreach (var dataEntry in saveData.inputBehaviors)
				{
					string key = GetInputBehaviorPlayerPrefsKey(player, dataEntry);
					PlayerPrefs.SetString(key, dataEntry.ToXmlString());
				}

				foreach (var mapEntry in saveData.AllControllerMapSaveData)
				{
					string key = GetControllerMapPlayerPrefsKey(player, mapEntry);
					string xml = mapEntry.map.ToXmlString();
					PlayerPrefs.SetString(key, xml);
				}
			}

			foreach (var joystick in ReInput.controllers.Joysticks)
			{
				// Save the joystick calibration
				var calibrationMapSaveData = joystick.GetCalibrationMapSaveData();
				string key = GetJoystickCalibrationMapPlayerPrefsKey(calibrationMapSaveData);
				PlayerPrefs.SetString(key, calibrationMapSaveData.map.ToXmlString());
			}

			// Caution: You must call Save here or else it won't be permanent
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Loads all input maps from PlayerPrefs for a single joystick and all associated players
		/// </summary>
		private void LoadJoystickMaps(int joystickId)
		{
			// Runs when a joystick connects. For each player holding the joystick, saved maps for
			// it are added after the player's joystick maps are cleared; ClearMaps is given only
			// the controller type, not joystickId. A player with nothing saved for this joystick
			// keeps its current maps and calibration.
			foreach (var player in ReInput.players.AllPlayers)
			{
				if (!player.controllers.ContainsController(ControllerType.Joystick, joystickId)) continue;
				var joystick = player.controllers.GetController<Joystick>(joystickId);
				if (joystick == null) continue;

				var xmlMaps = GetAllControllerMapsXml(player, true, ControllerType.Joystick, joystick);
				if (xmlMaps.Count == 0) continue; // no maps saved

				player.controllers.maps.ClearMaps(ControllerType.Joystick, true); // clear existing maps
				player.controllers.maps.AddMapsFromXml(ControllerType.Joystick, joystickId, xmlMaps);

				// Load the joystick calibration
				joystick.ImportCalibrationMapFromXmlString(GetJoystickCalibrationMapXml(joystick));
			}
		}
		
		/// <summary>
		/// Saves all input maps to PlayerPrefs for a single joystick and all associated players.
		/// </summary>
		private void SaveJoystickMaps(int joystickId)
		{
			// Runs before a joystick disconnects, while players still hold it; a player that no
			// longer contains the joystick would be skipped. It writes that joystick's
			// user-assignable maps and calibration for each holding player, then writes the
			// calibration of every joystick again.
			foreach (var player in ReInput.players.AllPlayers)
			{
				if (!player.controllers.ContainsController(ControllerType.Joystick, joystickId)) continue;

				var joystickMapSaveDataList = player.controllers.maps.GetMapSaveData<JoystickMapSaveData>(joystickId, true);
				if (joystickMapSaveDataList != null)
				{
					for (int i = 0; i < joystickMapSaveDataList.Length; i++)
					{
						string key = GetControllerMapPlayerPrefsKey(player, joystickMapSaveDataList[i]);
						PlayerPrefs.SetString(key, joystickMapSaveDataList[i].map.ToXmlString());
					}
				}

				// Save the joystick calibration
				var joystick = player.controllers.GetController<Joystick>(joystickId);
				var calibrationMapSaveData = joystick.GetCalibrationMapSaveData();
				string xmlKey = GetJoystickCalibrationMapPlayerPrefsKey(calibrationMapSaveData);
				PlayerPrefs.SetString(xmlKey, calibrationMapSaveData.map.ToXmlString());
			}

			foreach (var j in ReInput.controllers.Joysticks)
			{
				var calibrationMapSaveData = j.GetCalibrationMapSaveData();
				string key = GetJoystickCalibrationMapPlayerPrefsKey(calibrationMapSaveData);
				PlayerPrefs.SetString(key, calibrationMapSaveData.map.ToXmlString());
			}
		}

		// Get the base key used in PlayerPrefs for saving
		string GetBasePlayerPrefsKey(Player player)
		{
			string key = playerPrefsBaseKey;

			// Must include the player name in the save key or else it won't be possible to correctly save or load
			// user data for multiple players as a player's id is not guaranteed to be the
			// same between game executions. While player names aren't localizable, they are a minimum
			// required piece of information that must be provided about a player when creating one.
			key += "|playerName=" + player.name;

			return key;
		}

		// Gets a PlayerPrefs key used for saving/loading maps
		string GetControllerMapPlayerPrefsKey(Player player, ControllerMapSaveData saveData)
		{
			// Include the controller type and hardware identifier to uniquely identify maps for each controller
			string key = GetBasePlayerPrefsKey(player);
			// The key has the form
			// RewiredSaveData|playerName=…|dataType=ControllerMap|controllerMapType=…|categoryId=…|layoutId=…|hardwareIdentifier=…,
			// with |hardwareGuid=… added for joystick maps. GetControllerMapXml builds the same
			// string from a live controller, so any change here must be made there too.
			key += "|dataType=ControllerMap";
			key += "|controllerMapType=" + saveData.mapTypeString;
			key += "|categoryId=" + saveData.map.categoryId;
			key += "|layoutId=" + saveData.map.layoutId;
			key += "|hardwareIdentifier=" + saveData.controllerHardwareIdentifier;

			// Add additional hardware guid if joystick map
			if(saveData.mapType == typeof(JoystickMap)) {
				key += "|hardwareGuid=" + ((JoystickMapSaveData)saveData).joystickHardwareTypeGuid.ToString();
			}

			return key;
		}

		// PlayerPrefs key used for saving/loading maps
		string GetControllerMapXml(Player player, ControllerType controllerType, int categoryId, int layoutId, Controller controller)
		{
			// Include the controller type and hardware identifier to uniquely identify maps for each controller
			string key = GetBasePlayerPrefsKey(player);
			// Rebuilds the save key from category, layout and controller, and returns the stored
			// XML, or an empty string when the key is absent. For category 3 and layout 0, the
			// middle of the key reads |categoryId=3|layoutId=0.
			key += "|dataType=ControllerMap";
			key += "|controllerMapType=" + controller.mapTypeString;
			key += "|categoryId=" + categoryId + "|layoutId=" + layoutId;
			key += "|hardwareIdentifier=" + controller.hardwareIdentifier;

			// Add additional hardware guid if joystick map
			if(controllerType == ControllerType.Joystick) {
				var joystick = (Joystick)controller;
				key += "|hardwareGuid=" + joystick.hardwareTypeGuid.ToString();
			}

			if(!PlayerPrefs.HasKey(key)) return string.Empty;
			return PlayerPrefs.GetString(key);
		}

		/// <summary>
		/// Collects the stored XML for one controller across every map category (or only the
		/// user-assignable ones) and every layout of the controller type. Combinations with nothing
		/// stored are skipped, so the list may be empty.
		/// </summary>
		List<string> GetAllControllerMapsXml(Player player, bool userAssignableMapsOnly, ControllerType controllerType, Controller controller)
		{
			List<string> maps = new List<string>();
			// Get all maps with this category
			var mapCategories = ReInput.mapping.MapCategories;
			for (int i = 0; i < mapCategories.Count; i++)
			{
				var category = mapCategories[i];
				if (userAssignableMapsOnly && !category.userAssignable) continue;

				// Layouts depend only on controllerType, so the same list is fetched again for
				// each category.
				var layouts = ReInput.mapping.MapLayouts(controllerType);
				// Get all layouts
				for (int j = 0; j < layouts.Count; j++)
				{
					var layout = layouts[j];

					string xmlKey = GetControllerMapXml(player, controllerType, category.id, layout.id, controller);
					if (xmlKey == string.Empty) continue;
					maps.Add(xmlKey);
				}
			}
			return maps;
		}

		private string GetJoystickCalibrationMapPlayerPrefsKey(JoystickCalibrationMapSaveData saveData)
		{
			string key = playerPrefsBaseKey; // don't save by player, just identifier saves in any game

			// Joystick calibration maps are not player-specific.
			// Calibration is a transformation of raw input data to the standard Unity range format.
			// Include the controller type and hardware
			// identifier to uniquely identify maps for each controller.
			
			key += "|dataType=CalibrationMap";
			// Calibration keys leave out the player name. GetJoystickCalibrationMapXml builds the
			// same string from a live joystick, so the two must stay in step.
			key += "|controllerType=" + saveData.controllerType.ToString();
			key += "|hardwareIdentifier=" + saveData.hardwareIdentifier;
			key += "|hardwareGuid=" + saveData.joystickHardwareTypeGuid.ToString();

			return key;
		}

		private string GetJoystickCalibrationMapXml(Joystick joystick)
		{
			string key = playerPrefsBaseKey; // don't save by player, just identifier saves in any game

			// Joystick calibration maps are not player-specific.
			// Calibration is a transformation of raw input data to the standard Unity range format.
			// Include the controller type and hardware
			// identifier to uniquely identify maps for each controller.
			
			key += "|dataType=CalibrationMap";
			key += "|controllerType=" + joystick.type.ToString();
			key += "|hardwareIdentifier=" + joystick.hardwareIdentifier;
			key += "|hardwareGuid=" + joystick.hardwareTypeGuid.ToString();

			// An absent key gives an empty string, and LoadAllMaps and LoadJoystickMaps pass that
			// result straight to ImportCalibrationMapFromXmlString.
			if(!PlayerPrefs.HasKey(key)) return string.Empty;
			return PlayerPrefs.GetString(key);
		}

		private string GetInputBehaviorPlayerPrefsKey(Player player, InputBehavior saveData)
		{
			// The key has the form RewiredSaveData|playerName=…|dataType=InputBehavior|id=…, and
			// GetInputBehaviorXml builds the same string.
			string key = GetBasePlayerPrefsKey(player);
			key += "|dataType=InputBehavior";
			key += "|id=" + saveData.id;

			return key;
		}

		private string GetInputBehaviorXml(Player player, int id)
		{
			string key = GetBasePlayerPrefsKey(player);
			key += "|dataType=InputBehavior";
			key += "|id=" + id;

			// An empty string marks a missing entry, which LoadAllMaps skips.
			if(!PlayerPrefs.HasKey(key)) return string.Empty;
			return PlayerPrefs.GetString(key);
		}
		#endregion

		/// <summary>
		/// Also lowers initialized, so in Initialize it must run before the flag is set at the end.
		/// </summary>
		private void Reset()
		{
			ClearWorkingVars();
			initialized = false;
		}

		/// <summary>
		/// Clears the shared scratch selection: player, map and controller.
		/// </summary>
		private void ClearWorkingVars()
		{
			selectedPlayer = null;
			ClearMapSelection();
			selectedController.Clear();
		}

		#region Joystick Identification

		/// <summary>
		/// On connect, restores saved maps and calibration for the new joystick, clears the working
		/// selection when joystick identification is required, lets GameInput reassign joysticks,
		/// then asks the UI to redraw.
		/// </summary>
		void JoystickConnected(ControllerStatusChangedEventArgs args)
		{
			LoadJoystickMaps(args.controllerId);

			if(ReInput.unityJoystickIdentificationRequired)
				IdentifyAllJoysticks();
			
			GameInput.Get().FilterVirtualsAndAssignJoysticks();

			if(joystickConnectedCallback != null )
				joystickConnectedCallback(); // redraw the UI

		}

		void JoystickPreDisconnect(ControllerStatusChangedEventArgs args)
		{
			// save the map before joystick disconnects
			SaveJoystickMaps(args.controllerId);
		}

		/// <summary>
		/// Unlike the connect handler, it loads nothing: it only clears the selection when
		/// identification is required and fires the same redraw callback.
		/// </summary>
		void JoystickDisconnected(ControllerStatusChangedEventArgs args)
		{	
			// Identify all the joysticks
			if(ReInput.unityJoystickIdentificationRequired)
				IdentifyAllJoysticks();

			if(joystickConnectedCallback != null )
				joystickConnectedCallback(); // redraw the UI
		}

		/// <summary>
		/// Returns at once when there are no joysticks; otherwise it only clears the working
		/// selection, so player, map and controller must be chosen again before use.
		/// </summary>
		public void IdentifyAllJoysticks()
		{
			if(ReInput.controllers.joystickCount == 0) return;

			ClearWorkingVars();
		}

		#endregion
	}
}
