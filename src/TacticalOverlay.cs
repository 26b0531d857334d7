/*
 * Draws the tactical view's overlay with Vectrosity lines: a circular or rectangular ground grid,
 * vertical drop lines from ships to the grid plane, order lines from selected ships to move
 * destinations or attack targets, and weapon-range arcs. It also drives a separate min/max range
 * mesh and, in OnGUI, screen-space markers at move end points. Two line pools are kept. The
 * general pool is hidden and rewound in every Update and then refilled, in a fixed order, by the
 * LateUpdate refreshers. The grid pool is rebuilt only after the camera moves or a forced refresh.
 * Nothing runs until Init has set the inited flag. The selection callbacks keep per-squadron fade
 * timers, which Update counts down and the drawing code turns into alpha.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Vectrosity;
using Backend.Tactical;
using Backend.Fleets;
using GameCore.Utils;
using Backend;

/// <summary>
/// Unity adds a TacticalController when this component is attached. The overlay still reaches its
/// controller through the stage, not through this object.
/// </summary>
[RequireComponent (typeof (TacticalController))]
public class TacticalOverlay : MonoBehaviour {
	/// <summary>
	/// When true, the grid and every drop line sit at gridHeight instead of y = 0. Range shapes
	/// follow it only if rangeUseHeightValue is also true.
	/// </summary>
	public bool useHeightValue;
	public bool rangeUseHeightValue;
	public new Camera camera;
	public GameObject minMaxRangePrefab;
	public int gridOffsetV = 0;
	public Texture lineTexture;
	public Texture2D moveEndIndicator;
	public Texture2D selectorTexture;
	public Material gridLineMaterial;
	public Texture2D skillShotTexture;
	public Texture2D skillShotTextureEnd;
	/// <summary>
	/// Selects the grid layout: 1 draws the rectangular grid and 2 the circular one.
	/// </summary>
	private int currentGrid = 2;
	public int weaponRangeAngleStep = 1;
	public int circularGridCircleCount = 5;
	public int circularGridCircleAngleStep = 1;
	public int circularGridCircleSeparation = 12;
	public float circularGridCircleIncreaseFactor = 1.2f;
	public int circularGridLineCount = 10;
	public int rectGridLineCountV = 100;
	public int rectGridLineCountH = 60;
	public int rectGridLineSeparation = 2;
	public int gridHeight = -10;
	/// <summary>
	/// Working copy of gridColor. LateUpdate sets its alpha from camera pitch each frame.
	/// </summary>
	private Color gridColorTrue;
	public float selectorWidth = 5.0f;
	public float lineWidth = 5.0f;
	public float moveDotScale = 3.5f;

	public Color selectorColor = new Color (200f, 160f, 220f);
	public Color rangeColor = Color.red;
	public Color gridColor = Color.grey;
	public Color heightProjectionHighlightColor = Color.grey;
	public Color movementColor = Color.cyan;
	public Color movementHighlightColor = Color.cyan;
	public Color attackColor = Color.red;
	public Color attackHighlightColor = Color.red;
	public float rangeBaseAlpha = 0.75f;
	public float lineFadeTime = 4.25f;
	public float lineFadeSpeed = 1.25f;
	public float minMaxRangeFadeTime = 2.00f;
	public float gridMinAlpha = 0.3f;
	public float gridMaxAlpha = 0.8f;
	private float heightProjectionsBaseAlpha = 0.2f;
	private float heightProjectionsHighlightBaseAlpha = 0.3f;
	private Color heightProjectionColor;
	/// <summary>
	/// The grid pool is separate so the grid survives Update's per-frame reset of linesPool.
	/// </summary>
	private List<VectorLine> gridLinesPool = new List<VectorLine> ();
	private List<VectorLine>  linesPool = new List<VectorLine> ();
	private HashSet<TacticalSquadronVisual>  selectedSquadrons  = new HashSet<TacticalSquadronVisual> ();
	/// <summary>
	/// Fade timer per squadron ID. Alpha is timer / lineFadeTime: 4.25 / 4.25 gives full alpha, and
	/// at a loss of lineFadeSpeed 1.25 per second a fresh timer lasts 3.4 s.
	/// </summary>
	private Dictionary<int, float> selectedSquadronTimers  = new Dictionary<int, float> ();
	/// <summary>
	/// Screen markers per ship ID, rebuilt by DrawObjetive each LateUpdate and drawn by OnGUI.
	/// </summary>
	private Dictionary<int, List<Vector3>> moveEndPoints  = new Dictionary<int, List<Vector3>> ();
	private Vector3 currentCameraPos = Vector3.zero;
	private Quaternion currentCameraRot = Quaternion.identity;
	/// <summary>
	/// Camera pitch normalised to 0 at the minimum free pitch and 1 at the maximum.
	/// </summary>
	private float cameraPitchYawFactor;
	private StageTacticalView stv;
	private int currentGridLineIndexes;
	private int currentLineIndexes;
	private GameObject minMaxRangeObject;
	private MinMaxRangeMesh minMaxrangeMesh;
	private float minMaxRangeTimer;
	/// <summary>
	/// Weapon slot key that RefreshWeaponRange parses as an integer index. Null means no range is
	/// shown.
	/// </summary>
	private string weaponRangeIdx;
	private float weaponRangeTimer;
	private bool linesMaterialSet;
	private bool inited;
	private bool showWeaponRanges;
	private bool showAllSquadronOrders;
	private bool mustRefreshGrid;

	/// <summary>
	/// Only reads the grid layout setting here. Passing false builds no lines.
	/// </summary>
	public TacticalOverlay () {
		RefreshGridDesign (false);
	}

	void OnDisable() {
		DestroyAll();
	}

	/// <summary>
	/// Must run before Update or LateUpdate draw anything. It also runs again on every forced grid
	/// refresh, after DestroyAll.
	/// </summary>
	public void Init() {
		if(VectorLine.canvas != null) {
			DestroyImmediate(VectorLine.canvas.gameObject); //destroy existing vectorline canvas, nothing else we can do because it makes them all static
		}

		VectorLine.SetCamera3D(camera);

		stv = GameStage.Ref.GetStage<StageTacticalView>();

		// The battle size indexes the per-size settings, which replace the inspector values for
		// the circular grid.
		var battlefieldConfig = stv.tacticalSettings.battlefieldConfigs[(int)stv.Battlefield.battleSize];
		circularGridCircleCount = battlefieldConfig.gridCircleCount;
		circularGridCircleSeparation = battlefieldConfig.gridCircleSeparation;
		circularGridCircleIncreaseFactor = battlefieldConfig.gridCircleIncreaseFactor;
		circularGridLineCount = battlefieldConfig.gridLineCount;

		// Preallocates 100 general lines; GetLine adds more one at a time once these run out.
		for(var i = 0; i < 100; i++) {
			linesPool.Add(CreateLine());
		}

		// Grid lines use lineTexture, while general lines take gridLineMaterial's texture.
		for(var i1 = 0; i1 < 39; i1++) {
			var line = new VectorLine("GridLine_" + i1, new List<Vector3>(200), lineTexture, lineWidth * GetLineScale(), LineType.Continuous);
			line.layer = LayerMask.NameToLayer("Default");
			line.active = false;
			line.Draw3D();
			gridLinesPool.Add(line);
		}

		minMaxRangeObject = Instantiate(minMaxRangePrefab);
		minMaxRangeObject.transform.parent = transform;
		minMaxrangeMesh = minMaxRangeObject.GetComponent<MinMaxRangeMesh>();

		gridColorTrue = gridColor;
		// Drop lines start from the grid colour but keep their own alpha, which
		// RefreshHeightProjections recalculates.
		heightProjectionColor = gridColor;
		heightProjectionColor.a = heightProjectionsBaseAlpha;

		inited = true;
	}

	private VectorLine CreateLine() {
		var line = new VectorLine("Line_" + linesPool.Count, new List<Vector3>(200), gridLineMaterial.mainTexture, lineWidth * GetLineScale() ,LineType.Continuous);
		line.layer = LayerMask.NameToLayer("Default");
		line.active = false;
		line.Draw3D();
		return line;
	}

	/// <summary>
	/// Widths scale with screen height but never shrink: 2160 px gives 2 and 720 px gives 1.
	/// </summary>
	float GetLineScale() {
		return Math.Max(Screen.height / 1080.0f, 1);
	}

	/// <summary>
	/// Returns early if Init has not run, so OnDisable can be called at any time. It clears inited,
	/// which stops Update and LateUpdate until Init runs again.
	/// </summary>
	void DestroyAll() {
		if(!inited) {
			return;
		}

		for(var i = 0; i < linesPool.Count; i++) {
			var line = linesPool[i];
			VectorLine.Destroy(ref line);
		}
		linesPool.Clear();

		for(var i = 0; i < gridLinesPool.Count; i++) {
			var line = gridLinesPool[i];
			VectorLine.Destroy(ref line);
		}

		gridLinesPool.Clear();

		Destroy(minMaxRangeObject);

		inited = false;
	}

	/// <summary>
	/// Uses a line from the per-frame pool, so it must be called again every frame after Update's
	/// reset. Otherwise the selector disappears. The alpha argument replaces selectorColor's alpha.
	/// </summary>
	public void ShowSelector (Vector3 a, Vector3 b, float alpha = 1.0f) {
		var selectorLine = GetLine ();
		selectorLine.points3.Clear ();
		var points3 = selectorLine.points3;
		points3.Add (a);
		points3.Add (b);
		var col = selectorColor;
		col.a = alpha;
		selectorLine.active = selectorLine.points3.Count > 0;
		selectorLine.SetColor (col);
		selectorLine.Draw3D ();
	}

	/// <summary>
	/// Hands out pool lines in call order. When the index reaches the pool size, one new line is
	/// appended. Callers must clear points3, because a reused line keeps last frame's points.
	/// </summary>
	VectorLine GetLine() {
		var lineIdx = currentLineIndexes++;

		if(lineIdx == linesPool.Count) {
			linesPool.Add(CreateLine());
		}

		return linesPool[lineIdx];
	}

	/// <summary>
	/// With ForceRefresh the whole overlay is torn down and rebuilt, and the grid is redrawn on the
	/// next LateUpdate.
	/// </summary>
	public void RefreshGridDesign(bool ForceRefresh) {
		//Get the current settings
		currentGrid = UserSettings.GetSettings(UserSettings.Type.Content).GetBool("ShowTacticalCircle", true) ? 2 : 1;
		if(ForceRefresh) 
		{
			DestroyAll();
			Init();
			currentGridLineIndexes = 0;
			mustRefreshGrid = true;
		}
	}

	/// <summary>
	/// Grid lines use their own index, reset only when the camera moves or a forced refresh
	/// rebuilds the pool, so a still camera keeps the grid drawn last time without rebuilding it.
	/// </summary>
	VectorLine GetGridLine() {
		var lineIdx = currentGridLineIndexes++;

		// Grows the pool one line at a time; a rectangular grid of 60 by 100 lines needs 160.
		if(lineIdx == gridLinesPool.Count) {
			var line = new VectorLine("GridLine_" + lineIdx, new List<Vector3>(200), lineTexture, lineWidth * GetLineScale() ,LineType.Continuous);
			line.layer = LayerMask.NameToLayer("Default");
			line.active = false;
			line.Draw3D();
			gridLinesPool.Add(line);
		}

		return gridLinesPool[lineIdx];
	}

	/// <summary>
	/// Every general line is hidden and the index rewound first, so any line not requested again
	/// this frame stays invisible. The intro and cinematic early returns skip camera tracking and
	/// timers, so mustRefreshGrid keeps whatever value it had.
	/// </summary>
	void Update() {
		if(!inited) return;

		currentLineIndexes = 0;
		for(var i = 0; i < linesPool.Count; i++) {
			linesPool[i].active = false;
			linesPool[i].Draw3D();
		}

		if(stv.State == StageTacticalView.GameState.Intro) return;

		if(stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic) return;

		// Any camera move rewinds the grid index so the next LateUpdate redraws the grid from the
		// first pool line.
		if(camera.transform.position != currentCameraPos || camera.transform.rotation != currentCameraRot) {
			currentCameraPos = camera.transform.position;
			currentCameraRot = camera.transform.rotation;
			currentGridLineIndexes = 0;
			mustRefreshGrid = true;
		}

		// While Left Alt is held, orders of all player squadrons are drawn at full alpha.
		showAllSquadronOrders = GameInput.Get().GetKey(KeyCode.LeftAlt);

		// Timers only run down while the controller has a selection.
		if(stv.tacticalController.selectedSquadrons.Count == 0) return;

		var dt = Time.deltaTime;
		var keys = selectedSquadronTimers.Keys.ToList();
		foreach(var key in keys) {
			// Holding Left Alt subtracts each timer from itself, setting it to zero. Otherwise it
			// loses lineFadeSpeed per second.
			if(selectedSquadronTimers[key] > 0) {
				selectedSquadronTimers[key] -= showAllSquadronOrders ? selectedSquadronTimers[key] : (lineFadeSpeed * dt);
			}
		}

		minMaxRangeTimer -= lineFadeSpeed * dt;
	}

	/// <summary>
	/// Runs after Update's reset. Drop lines, weapon ranges and objective lines take general lines
	/// in that order, so the range mesh and the grid are handled between them.
	/// </summary>
	void LateUpdate() {
		if(!inited) return;

		if(stv.State == StageTacticalView.GameState.Intro) {
			for(var i = 0; i < gridLinesPool.Count; i++) {
				gridLinesPool[i].active = false;
				gridLinesPool[i].Draw3D();
			}
			return;
		}

		if(stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic) {
			if(!mustRefreshGrid) { //Forces us to clear game objects once after ending cinematic
				mustRefreshGrid = true;
				for(var i = 0; i < gridLinesPool.Count; i++) {
					gridLinesPool[i].active = false;
					gridLinesPool[i].Draw3D();
				}
				return;
			}
		}

		// On later cinematic frames mustRefreshGrid is already true, so only the range mesh is
		// hidden. That pending flag redraws the grid once the cinematic ends.
		if(stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic) {
			if(minMaxrangeMesh.Visible) {
				minMaxrangeMesh.SetVisibility(false);
			}
			return;
		}

		// Example: with minimum pitch 10, maximum 80 and current 45, the factor is 0.5.
		cameraPitchYawFactor = ((stv.tacticalController.tacticalCamera.GetCurrentPitch().x - stv.tacticalController.tacticalCamera.minPitchYawFree.x) / (stv.tacticalController.tacticalCamera.maxPitchYawFree.x - stv.tacticalController.tacticalCamera.minPitchYawFree.x));
		// Alpha is gridMaxAlpha × factor, clamped to [gridMinAlpha, gridMaxAlpha]. A factor of 0.5
		// gives 0.4, and 0.2 gives 0.16, raised to 0.3.
		gridColorTrue.a = Mathf.Min(Mathf.Max(gridMinAlpha, gridMaxAlpha * cameraPitchYawFactor), gridMaxAlpha);
		if(stv.State == StageTacticalView.GameState.Game) {
			RefreshHeightProjections ();
		}

		if(mustRefreshGrid) {
			mustRefreshGrid = false;
			if(currentGrid == 1) {
				RefreshRectGrid ();
			} else if(currentGrid == 2) {
				RefreshCircularGrid ();
			}

			// Runs only once, on the first grid refresh. It touches only the grid lines that are
			// active at that moment.
			if(!linesMaterialSet) {
				linesMaterialSet = true;
				foreach(var line in gridLinesPool) {
					if(line.active) {
						line.rectTransform.gameObject.GetComponent<MeshRenderer>().sharedMaterial = gridLineMaterial;
					}
				}
			}
		}

		if(weaponRangeIdx != null) {
			RefreshWeaponRange();
		}

		// The range mesh is shown only for a player-owned selected squadron.
		if(stv.tacticalController.SelectedSquadron != null && stv.IsPlayerObject(stv.tacticalController.SelectedSquadron)) {
			RefreshMinMaxRange();
		} else {
			minMaxrangeMesh.SetVisibility(false);
		}
		 

		if(showAllSquadronOrders) {
			RefreshObjectiveLines(stv.tacticalSquadronsVisuals.Values.Where(s => stv.IsPlayerObject(s)).ToList(), false);
		} else {
			RefreshObjectiveLines(stv.tacticalController.selectedSquadrons);
		}
	}

	/// <summary>
	/// Draws the move-end texture, centred on each recorded point, at the squadron's fade alpha or
	/// at full alpha while Alt is held.
	/// </summary>
	void OnGUI () {
		// Nothing refreshes the move markers in cinematic mode, so none are drawn then.
		if(inited && stv.tacticalController.cameraMode == TacticalController.CameraMode.Cinematic) return;
		var savedColor = GUI.color;
		// Marker side in pixels: 5 × 3.5 gives a 17.5 px square.
		var s = lineWidth * moveDotScale;

		foreach(var key in moveEndPoints.Keys) {
			TacticalShipVisual scp = stv.tacticalObjectVisuals[key] as TacticalShipVisual;
			if(scp.ownerSquadronVisual.invalidated) continue;
			var col = movementHighlightColor;
			if(!showAllSquadronOrders) {
				col.a = selectedSquadronTimers[scp.ownerSquadronVisual.TacticalSquadron.ID] / lineFadeTime;
			}
			if(col.a <= 0) continue;
			GUI.color = col;
			var points = moveEndPoints[key];
			for(var i = 0; i < points.Count; i++) {
				var v = stv.tacticalCamera.WorldToScreenPoint(points[i]);
				// A negative z means the point is behind the camera.
				if(v.z < 0) continue;
				// GUI rectangles count y from the top of the screen and screen points from the
				// bottom, so y is flipped.
				GUI.DrawTexture(new Rect(v.x - s/2, Screen.height - v.y - s/2, s, s), moveEndIndicator);
			}
			GUI.color = savedColor;
		}
	}

	/// <summary>
	/// Draws one full ring per non-fighter weapon around each selected squadron's lead ship.
	/// </summary>
	void RefreshWeaponRanges() {
		foreach(var visual in stv.tacticalController.selectedSquadrons) {
			
			var pos = stv.tacticalObjectVisuals[visual.TacticalSquadron.leadShip.ID].transform.position;
			var weapons = visual.TacticalSquadron.leadShip.weapons;

			for(var i = 0; i < weapons.Count; i++) {
				if(weapons[i].WeaponType.className == "TacticalFighter") continue;

				var weaponLine = GetLine();
				weaponLine.points3.Clear();
				var points3 = weaponLine.points3;

				var prevPos = Vector3.zero;
				var pos2 = Vector3.zero;

				// Angle 0 only seeds the first point. Each later step adds one segment, so with a
				// step of 1 the loop adds 360 segments and ends back at the start.
				for(var angle = 0; angle <= 360; angle += weaponRangeAngleStep) {
					pos2.x = Mathf.Cos(angle * Mathf.Deg2Rad) * weapons[i].Range + pos.x;
					pos2.y = useHeightValue && rangeUseHeightValue ? gridHeight : 0;
					pos2.z = Mathf.Sin(angle * Mathf.Deg2Rad) * weapons[i].Range + pos.z;
					if(angle == 0) {
						prevPos = pos2;
						continue;
					}
					points3.Add(prevPos);
					points3.Add(pos2);
					prevPos = pos2;	
				}
				weaponLine.active = points3.Count != 0;
				// Writes the shared rangeColor field, so its alpha carries into later users. Later
				// weapons get fainter: with 3 weapons and grid alpha 0.6, index 0 gets 0.67 and
				// index 2 gets 0.27.
				rangeColor.a = (weapons.Count - i) * (gridColorTrue.a / weapons.Count) + 0.07f;
				weaponLine.SetColor (rangeColor);
				weaponLine.Draw3D();
			}
		}
	}

	/// <summary>
	/// Rebuilds moveEndPoints from scratch each frame. With fade false, expired timers are ignored
	/// and every order is drawn at full alpha.
	/// </summary>
	void RefreshObjectiveLines(ICollection<TacticalSquadronVisual> collection, bool fade = true) {
		moveEndPoints.Clear();
		foreach(var sqv in collection) {
			// Invalidated squadrons are still drawn while time compression is 0.
			if(sqv.invalidated && stv.GetCurrentTimeCompression() != 0) continue;
			if(fade && selectedSquadronTimers[sqv.TacticalSquadron.ID] <= 0) {
				continue;
			}
			// Under the battlefield's lock: the battle's thread changes the squadron's order queues.
			lock(stv.Battlefield) {
				DrawObjetive(sqv, fade);
			}
		}
	}

	/// <summary>
	/// Restarts the range mesh fade. With two or more squadrons selected, it does nothing.
	/// </summary>
	public void OnMinMaxRangeChanged() {
		if(stv.tacticalController.selectedSquadrons.Count > 1) return;
		minMaxRangeTimer = minMaxRangeFadeTime;
	}

	/// <summary>
	/// Once the timer reaches 0 the method returns without changing the mesh. Visibility and colour
	/// stay as the last call set them.
	/// </summary>
	void RefreshMinMaxRange() {
		if(minMaxRangeTimer <= 0) return;

		if(stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.blueprint.hull.isStructure) {
			minMaxrangeMesh.SetVisibility(false);
			return;
		}

		var t = minMaxRangeTimer / minMaxRangeFadeTime;
		var pos = stv.tacticalObjectVisuals[stv.tacticalController.SelectedSquadron.TacticalSquadron.leadShip.ID].transform.position;

		pos.y = useHeightValue && rangeUseHeightValue ? gridHeight : 0;
		var ts = stv.tacticalController.SelectedSquadron.TacticalSquadron;
		// Values set through the UI are fractions of the lead ship's maximum weapon range.
		// Otherwise the squadron's own front-end ranges are used.
		var minRange = stv.uiStateTactical.SWFTacticalCombat.currentMinRange.HasValue ? (stv.uiStateTactical.SWFTacticalCombat.currentMinRange.Value * ts.leadShip.weaponsMaxRange) : ts.MinRangeFrontend;
		var maxRange = stv.uiStateTactical.SWFTacticalCombat.currentMaxRange.HasValue ? (stv.uiStateTactical.SWFTacticalCombat.currentMaxRange.Value * ts.leadShip.weaponsMaxRange) : ts.MaxRangeFrontend;
		
		// The mesh is given a centre radius and a half-width: min 20 and max 60 give optimal 40
		// and half-width 20, a band from 20 to 60.
		var optimal = (minRange + maxRange) / 2.0f;
		var range = maxRange - minRange;

		minMaxrangeMesh.transform.position = pos;
		minMaxrangeMesh.Refresh(optimal, range / 2.0f);

		// The mesh's own alpha is scaled by the remaining fraction of the fade time.
		var begin = minMaxrangeMesh.OriginalColor;
		begin.a = begin.a * t;
		minMaxrangeMesh.SetColor(begin);

		minMaxrangeMesh.SetVisibility(true);
	}

	/// <summary>
	/// Gives the radius of the outermost circle drawn by RefreshCircularGrid. With 5 circles,
	/// separation 12 and factor 1.2, it is 12 + 13.2 + 14.4 + 15.6 + 16.8 = 72.
	/// </summary>
	public float GetGridRadius() {
		var sum = 0f;
		for(var i = 0; i < circularGridCircleCount; i++) {
			sum += circularGridCircleSeparation + i * circularGridCircleIncreaseFactor;
		}

		return sum;
	}

	/// <summary>
	/// Each circle is drawn with 100 segments around (0, height, Z_GRID_OFFSET). While the
	/// innermost circle is drawn, the radial spokes are drawn too, two grid lines per spoke.
	/// </summary>
	void RefreshCircularGrid() {
		
		// The step is floored: 10 lines gives 36° and 10 spokes, but 7 lines gives 51° and spokes
		// at 0 to 357, which is 8.
		var angleStep = Mathf.Floor(360f / circularGridLineCount);

		var r = 0f;
		// Each ring widens the gap by the increase factor, giving the same sequence that
		// GetGridRadius sums.
		for(var i = 0; i < circularGridCircleCount; i++) {
			r += circularGridCircleSeparation + i * circularGridCircleIncreaseFactor;
			var line = GetGridLine();
			line.Resize(200);
			line.MakeCircle(new Vector3(0, useHeightValue ? gridHeight : 0, TacticalDeployment.Z_GRID_OFFSET), Vector3.up, r, 100);
			var ii = 0;

			var pos2 = Vector3.zero;
			if(i == 0) {
				while(ii < 360) {
					pos2.x = Mathf.Cos(ii * Mathf.Deg2Rad) * r;
					pos2.y = useHeightValue ? gridHeight : 0;
					pos2.z = Mathf.Sin(ii * Mathf.Deg2Rad) * r;
					var line2 = GetGridLine();
					var points = line2.points3;
					points.Clear();
					var colors = new List<Color32>();
					var alphaStep = 0.01f;
					var col = gridColorTrue;
					col.a = alphaStep;
					var begin = Vector3.zero;

					var end = pos2;
					// The ray starts on the first circle and points horizontally away from the
					// centre. Unity normalises its direction, so distances along it are world
					// units.
					var ray = new Ray(end,  new Vector3(end.x, 0, end.z));
					// The inner part of the spoke runs from half a separation inside the first
					// circle out to the circle, in 0.5 steps. With separation 12 that is 12
					// segments fading in.
					for(var j = -circularGridCircleSeparation/2f; j <= 0; j+=0.5f) {
						end = ray.GetPoint(j);

						if(j != -circularGridCircleSeparation/2f) {
							var offset = new Vector3(0, 0, TacticalDeployment.Z_GRID_OFFSET);
							points.Add(begin + offset);
							points.Add(end + offset);
							colors.Add(col);
							// Lerp at 0.5 adds gridAlpha / separation per segment, starting from
							// 0.01 and capped at the grid alpha.
							alphaStep = Mathf.Min(gridColorTrue.a, Mathf.Lerp(alphaStep, alphaStep + gridColorTrue.a / (circularGridCircleSeparation/2f), 0.5f));
							col.a = alphaStep;
						}
						begin = end;
					}
					line2.active = true;
					line2.SetColors(colors);
					line2.Draw3D();
					line2 = GetGridLine();
					points = line2.points3;
					points.Clear();
					var tmpR = 0f;
					begin = Vector3.zero;
					end = pos2;
					// The outer part adds the same widening gaps measured from the first circle,
					// so it ends exactly on the outermost circle.
					for( var j = 0; j < circularGridCircleCount;j++) {
						if(j != 0) {
							tmpR += circularGridCircleSeparation + j * circularGridCircleIncreaseFactor;
							end = ray.GetPoint(tmpR);
							var offset = new Vector3(0, 0, TacticalDeployment.Z_GRID_OFFSET);
							points.Add(begin + offset);
							points.Add(end + offset);
						}
						begin = end;
					}

					line2.active = true;
					line2.SetColor(gridColorTrue);
					line2.Draw3D();
					ii += (int)angleStep;
				}
			}
			
			line.active = true;
			// The outermost circle is drawn 0.125 more opaque, capped at 1.
			if(i == circularGridCircleCount - 1) {
				var col = gridColorTrue;
				col.a = Mathf.Min(1f, gridColorTrue.a + 0.125f);
				line.SetColor(col);
			} else {
				line.SetColor(gridColorTrue);
			}
			line.Draw3D();
		}
	}

	/// <summary>
	/// Draws rectGridLineCountH horizontal lines, then rectGridLineCountV vertical ones, each as a
	/// chain of separation-length segments.
	/// </summary>
	void RefreshRectGrid() {
		// The start is the far-left, far-top corner. With 100 × 60 lines and separation 2 it is x
		// = −100 and z = 60 + gridOffsetV, and the lines span x −100 to 98 and z down 118 units.
		var center = new Vector3(-(rectGridLineCountV/2) * rectGridLineSeparation, useHeightValue ? gridHeight : 0, (rectGridLineCountH/2) * rectGridLineSeparation + gridOffsetV);
		var pos = center;
		for(var lineIdx = 0; lineIdx < rectGridLineCountH; lineIdx++) {
			var line = GetGridLine();
			var points = line.points3;
			points.Clear();
			var lineEnd = Vector3.zero;
			for(var i = 0; i < rectGridLineCountV; i++) {
				if(i != 0) {
					pos.x += rectGridLineSeparation;
					points.Add(lineEnd);
					points.Add(pos);
				}
				lineEnd = pos;
			}
			pos.z -= rectGridLineSeparation;
			pos.x = center.x;
			line.active = points.Count > 0;
			line.SetColor(gridColorTrue);
			line.Draw3D();
			
		}
		pos = center;
		for(var lineIdx = 0; lineIdx < rectGridLineCountV ; lineIdx++) {
			var line = GetGridLine();
			var points = line.points3;
			points.Clear();
			var lineEnd = Vector3.zero;
			for(var i = 0; i < rectGridLineCountH; i++) {
				if(i != 0) {
					pos.z -= rectGridLineSeparation;
					points.Add(lineEnd);
					points.Add(pos);
				}
				lineEnd = pos;
			}
			pos.x += rectGridLineSeparation;
			
			pos.z = center.z;
			line.active = points.Count > 0;
			line.SetColor(gridColorTrue);
			line.Draw3D();
		}
	}

	/// <summary>
	/// Higher pitch fades the drop lines. A factor of 0.5 gives alpha 0.1 and highlight alpha 0.4,
	/// and above about 0.825 nothing is drawn.
	/// </summary>
	void RefreshHeightProjections () {
		heightProjectionColor.a = heightProjectionsBaseAlpha * (1f - cameraPitchYawFactor);
		if(heightProjectionColor.a < 0.035f) return;
		heightProjectionHighlightColor.a = heightProjectionsHighlightBaseAlpha + heightProjectionColor.a;

		foreach(var objVisual in stv.tacticalShipVisuals) {
			if(objVisual.Ship is TacticalFighter) continue;
			if(objVisual.ownerSquadronVisual == null) continue;
			// Concealed non-player ships get no drop line unless they are anticloaked.
			if(!stv.IsPlayerObject(objVisual) && objVisual.Concealed && !objVisual.Ship.anticloaked) continue;
			// The line is taken before the height test. If no line is drawn, it stays inactive
			// from Update's reset.
			var line = GetLine();
			line.points3.Clear();
			var points3 = line.points3;

			var iPos = objVisual.transform.position;
			// Without height values, only ships above y = 0 get a drop line.
			if(useHeightValue || (!useHeightValue && iPos.y > 0f)) {
				var firstPoint = iPos;
				var hPos = iPos;
				hPos.y = useHeightValue ? gridHeight : 0;

				points3.Add(firstPoint);
				points3.Add(hPos);

				// The foot of the drop line gets a small X cross, or a 0.15-radius circle when the
				// squadron is hovered.
				if(!objVisual.ownerSquadronVisual.Hovered) {
					points3.Add(hPos + new Vector3(-0.1f, 0, -0.1f));
					points3.Add(hPos + new Vector3(0.1f, 0, 0.1f));

					points3.Add(hPos + new Vector3(-0.1f, 0, 0.1f));
					points3.Add(hPos + new Vector3(0.1f, 0, -0.1f));
				} else {
					var tmp = Vector3.zero;
					var pos2 = Vector3.zero;
					for(var angle = 0; angle <= 360; angle += 1) {
						pos2.x = firstPoint.x + Mathf.Cos(angle * Mathf.Deg2Rad) * 0.15f;
						pos2.y = hPos.y;
						pos2.z = firstPoint.z + Mathf.Sin(angle * Mathf.Deg2Rad) * 0.15f;
						if(angle == 0) {
							tmp = pos2;
							continue;
						}
						points3.Add(tmp);
						points3.Add(pos2);
						tmp = pos2;	
					}
				}
				var isEnemy = false;
				foreach(var prevVis in stv.tacticalController.selectedSquadrons) {
					// Because && binds tighter than ||, a selection is skipped when its lead ship,
					// objective or current order is missing, or when the order is neither a user
					// nor an admiral order.
					if(prevVis.TacticalSquadron.leadShip == null || prevVis.TacticalSquadron.leadShip.captain.captainObjective == null || prevVis.TacticalSquadron.currentOrder == null || !prevVis.TacticalSquadron.currentOrder.IsUserOrder() && !prevVis.TacticalSquadron.currentOrder.IsAdmiralOrder()) continue; 
					// Marks the ship as a target when its squadron is the captain objective of a
					// selected squadron.
					if(!prevVis.TacticalSquadron.leadShip.captain.captainObjective.ownerSquadron.IsDeleted() && !objVisual.Ship.ownerSquadron.IsDeleted() && prevVis.TacticalSquadron.leadShip.captain.captainObjective.ownerSquadron.ID == objVisual.Ship.ownerSquadron.ID) {
						isEnemy = true;
						break;
					}
				}
				if(isEnemy) {
					var col = objVisual.ownerSquadronVisual.Hovered ? attackHighlightColor : attackColor ;
					col.a = objVisual.ownerSquadronVisual.Hovered ? heightProjectionHighlightColor.a : heightProjectionColor.a;
					line.SetColor(col);
				}
				else
				{
					line.SetColor(objVisual.ownerSquadronVisual.Hovered ? heightProjectionHighlightColor : heightProjectionColor);
				}
				line.active = points3.Count > 0;
				line.Draw3D();
			}
		}
	}

	/// <summary>
	/// Collects the orders to show for each eligible ship and draws one line per move or attack
	/// order. Move orders chain, each starting where the previous move ended.
	/// </summary>
	void DrawObjetive(TacticalSquadronVisual sqv, bool fade) {
		var fadeFactor = fade ? selectedSquadronTimers[sqv.TacticalSquadron.ID] / lineFadeTime : 1;
		foreach(TacticalShipVisual sv in sqv.shipVisuals) {
			if(sv.Ship.HasState(TacticalObject.State.Destroyed)) continue;
			if(sv.Ship.captain == null) continue;
			// Without Alt, only ships in the controller's ship selection are drawn.
			if(!showAllSquadronOrders && !stv.tacticalController.selectedShips.Contains(sv)) continue;
			var orders = new List<TacticalSquadronOrder>();

			// Player ships show their admiral-queue move and attack orders for their own squadron,
			// falling back to the current order. Other ships show only their current order.
			if(stv.IsPlayerObject(sv)) {
				foreach(var oco in sv.Ship.ownerSquadron.admiralOrders) {
					var order = oco as IOrderContainer;
					var to = order.GetOrder() as TacticalSquadronOrder;

					if(to is TacticalOrderAttack || to is TacticalOrderAttackAngle || to is TacticalOrderMove) {
						if((!order.IsUserOrder() && !order.IsAdmiralOrder()) || to.squadronID != sv.Ship.ownerSquadron.ID) continue;
						orders.Add(to);
					}
				}
				if(orders.Count == 0 && sv.Ship.ownerSquadron.currentOrder != null) {
					orders.Add(sv.Ship.ownerSquadron.currentOrder);
				}
			} else if(sv.Ship.ownerSquadron.currentOrder != null) {
				orders.Add(sv.Ship.ownerSquadron.currentOrder);
			}

			///Render squadrons of AI if they have multiple orders
			var generatedSquadronOrders = sv.Ship.ownerForce.userOrders.Where(u => u.ships.Any(s => s == sv.Ship.ID)).Where(o => o.order is TacticalSquadronOrder).Select(o => o.order as TacticalSquadronOrder).ToList();
			var idx = -1;
			// Finds the most recent order that replaces rather than queues. Example: [Move A, Move
			// B queued, Attack C, Move D queued] gives index 2.
			for(var i = generatedSquadronOrders.Count - 1; i >= 0; i--) {
				var o = generatedSquadronOrders[i];
				if(!o.enqueue) {
					if(o is TacticalOrderMove || o is TacticalOrderAttack) {
						idx = i;
						break;
					}
				}
			}
			// When such an order exists, everything gathered before it is dropped: the example
			// leaves [Attack C, Move D]. Otherwise the force orders are appended after the
			// squadron's orders.
			if(idx >= 0) {
				orders.Clear();
				generatedSquadronOrders.RemoveRange(0, idx);
			}			
			orders.AddRange(generatedSquadronOrders);

			var pos = sv.transform.position;
			var atckPos = Vector3.zero;
			for(var i = 0; i < orders.Count; i++) {
				var col = Color.white;
				var pos2 = Vector3.zero;
				var order = orders[i];
				if(order is TacticalOrderMove) {
					col = sqv.Hovered ? movementHighlightColor : movementColor;

					if(!moveEndPoints.ContainsKey(sv.Ship.ID)) {
						moveEndPoints.Add(sv.Ship.ID, new List<Vector3>());
					}

					// The line starts at this ship's last recorded end point, so consecutive moves
					// form a path. The first move starts at the ship itself.
					var ss = Utils.Vector3ToVec3(moveEndPoints[sv.Ship.ID].Count > 0 ? moveEndPoints[sv.Ship.ID].Last() : pos);

					var to = (order as TacticalOrderMove).destiny;
					var ang = TacticalHelpers.AngleTo(ss, to);
					// The ship's offset in the formation, combined with the AngleTo result from
					// start to destination, is added to the destination.
					var whereMove = to + sv.ownerSquadronVisual.TacticalSquadron.GetRelativeSquadronOffset(sv.Ship) * ang;
					pos = Utils.Vec3ToVector3(ss);
					pos2 = Utils.Vec3ToVector3(whereMove);
					pos2.y = useHeightValue ? gridHeight : 0;
					// During a coordinated move, no screen markers are recorded.
					if(!sv.Ship.ownerSquadron.onCoordinatedMove) {
						moveEndPoints[sv.Ship.ID].Add(pos2);
					}
				} else if(order is TacticalOrderAttack) {
					if(sv.Ship.captain.captainObjective == null) continue;
					pos2 = Utils.Vec3ToVector3(sv.Ship.captain.captainObjective.position);
					col = sqv.Hovered ? attackHighlightColor : attackColor;
				} else {
					continue;
				}
				col.a = col.a * fadeFactor;
				var posLine = GetLine();
				var points = posLine.points3;
				points.Clear();
				pos2.y = useHeightValue ? gridHeight : 0;
				atckPos = pos2;
				pos.y = atckPos.y;
				// Coordinated moves draw a solid stretch over 1/1.2 of the distance, then
				// 0.175-unit segments that fade. At distance 12 it is solid to 10, then about 12
				// fading segments.
				if(sv.Ship.ownerSquadron.onCoordinatedMove) {
					var posRay =  new Ray(pos, atckPos - pos);
					var posDist =  (atckPos - pos).magnitude;
					var colors = new List<Color32>();
					var start = posDist / (1.2f);
					var end = start;
					var endpos = posRay.GetPoint(end);
					pos2 = Vector3.zero;
					points.Add(pos);
					points.Add(endpos);
					colors.Add(col);
					for(var j = start; j < posDist; j+=0.175f) {						
						pos2 = posRay.GetPoint(j);
						points.Add(endpos);
						points.Add(pos2);
						colors.Add(col);
						col.a = Mathf.Lerp(col.a, 0, (j-start)/start);						
						endpos = pos2;
					}
					posLine.SetColors(colors);
				}
				else
				{
					points.Add(pos);
					points.Add(atckPos);
					posLine.SetColor(col);
				}
				posLine.active = points.Count > 0;
				posLine.Draw3D();
			}
		}
	}

	/// <summary>
	/// A timer of 8 runs down at lineFadeSpeed per second, 6.4 s at 1.25. The key must parse as an
	/// integer slot index.
	/// </summary>
	public void ShowWeaponRange(string weaponKey) {
		weaponRangeIdx = weaponKey;
		weaponRangeTimer = 8f;
	}
	public void ShowWeaponRange(string weaponKey, float timeToFade) {
		weaponRangeIdx = weaponKey;
		weaponRangeTimer = timeToFade;
	}

	/// <summary>
	/// Only clears the timer; the next RefreshWeaponRange then clears the key.
	/// </summary>
	public void HideWeaponRange () {
		weaponRangeTimer = 0;
	}

	/// <summary>
	/// Counts the timer down first and clears the key when it runs out. It then draws the chosen
	/// slot's range for each selected living ship.
	/// </summary>
	void RefreshWeaponRange() {
		if(weaponRangeTimer > 0) {
			weaponRangeTimer -= lineFadeSpeed * Time.deltaTime;
			if(weaponRangeTimer <= 0) {
				weaponRangeIdx = null;
				weaponRangeTimer = 0;
				return;
			}
		} else {
			weaponRangeIdx = null;
			weaponRangeTimer = 0;
			return;
		}
		foreach(TacticalShipVisual sv in stv.tacticalController.selectedShips) {			
			if(sv.Ship.HasState(TacticalObject.State.Destroyed) || sv.Ship.ownerSquadron.IsDeleted()) continue;
			var middlePos = sv.transform.position;
			middlePos.y = useHeightValue && rangeUseHeightValue ? gridHeight : 0;
			var weapons = sv.Ship.blueprint.weapons;
				// A slot index past the end of the blueprint's weapons yields the default element.
				var weapon = weapons.ElementAtOrDefault(int.Parse(weaponRangeIdx));
				TacticalShip.WeaponState ws;
				sv.Ship.weaponSlotToState.TryGetValue(weapon, out ws);
				if(ws == null) continue;

				var col = rangeColor;
				// Alpha follows timer / lineFadeTime, so a fresh 8-unit timer starts above full
				// alpha.
				col.a = rangeColor.a * (weaponRangeTimer > 0 ? weaponRangeTimer / lineFadeTime : 1);
				// Ships other than the lead ship are drawn 0.165 fainter.
				if(sv.Ship.ID != sv.Ship.ownerSquadron.leadShip.ID) {
					col.a = Mathf.Max(col.a - 0.165f, 0); 
				}
				var a = 0f;
				var b = 360f;
				var fullRange = weapon.facing == TacticalShip.Side.Any;
			
				if(!fullRange) {
					// Each of the four low bits in facing marks one side, and every set side gets
					// its own arc.
					for(var i = 0; i < 4; i++) {
						if(((int)weapon.facing & 1<<i) != 0) {
							// Arc for a side: angleStartForSide minus half the span, turned by the
							// ship's yaw. For example, 90 with span 120 and yaw 0 gives 30 to 150.
							a = WeaponSlot.angleStartForSide[i] - WeaponSlot.spanForSide[i]/2f;
							a += sv.Ship.rotation.yaw*Mathf.Rad2Deg;
							b = a + WeaponSlot.spanForSide[i];
							DrawWeaponRange(middlePos, a, b, ws.Range, col, false);
						}
					}
				} else {
					DrawWeaponRange(middlePos, a, b, ws.Range, col, true);
				}
		}
	}

	/// <summary>
	/// Draws an arc or full circle at the given radius. Partial arcs also get faded radial edge
	/// lines.
	/// </summary>
	private void DrawWeaponRange(Vector3 pos, float from, float to, float range, Color color, bool weaponFacingAny = false) {
		var weaponLine = GetLine();
		weaponLine.points3.Clear();
		var points3 = weaponLine.points3;
		var prevPos = Vector3.zero;
		var pos2 = Vector3.zero;

		// Partial arcs are extended by one degree at each end so the edge angles fall inside the
		// loop.
		var plSBy2line_ary_range = weaponFacingAny ? from : (from - 1);
		var pSBy2line_ary_range = weaponFacingAny ? to : (to + 1);
			
		for(var angle = plSBy2line_ary_range; angle <= pSBy2line_ary_range; angle += weaponRangeAngleStep) {
			pos2.x = Mathf.Cos(angle * Mathf.Deg2Rad) * range + pos.x;
			pos2.y = useHeightValue && rangeUseHeightValue ? gridHeight : 0;
			pos2.z = Mathf.Sin(angle * Mathf.Deg2Rad) * range + pos.z;
			// A zero prevPos marks the first point, which only seeds the chain.
			if(prevPos == Vector3.zero) {
				prevPos = pos2;
				continue;
			}
			if(!weaponFacingAny) {
				// When the angle reaches either edge, a line from the ship to the arc is drawn
				// 0.15 fainter.
				if(angle == from || angle == to) {
					var weaponHorizontalLine = GetLine();
					weaponHorizontalLine.points3.Clear();
					var points32 = weaponHorizontalLine.points3;
					points32.Add(pos);
					points32.Add(pos2);
					var horizontalColor = color;
					horizontalColor.a = Mathf.Max(color.a-0.15f, 0);
					weaponHorizontalLine.active = points32.Count != 0;
					weaponHorizontalLine.SetColor (horizontalColor);
					weaponHorizontalLine.Draw3D ();
				}
			}
			points3.Add(prevPos);
			points3.Add(pos2);
			prevPos = pos2;	
		}
		weaponLine.active = points3.Count != 0;
		weaponLine.SetColor (color);
		weaponLine.Draw3D ();
	}

	/// <summary>
	/// Resets the weapon range and restarts the range mesh fade. A newly selected squadron gets a
	/// full fade timer.
	/// </summary>
	public void OnSquadronSelected(TacticalSquadronVisual sqVisual) {
		weaponRangeIdx = null;
		OnMinMaxRangeChanged();
		if(!selectedSquadrons.Contains(sqVisual)) {
			selectedSquadrons.Add(sqVisual);
			selectedSquadronTimers.Add(sqVisual.TacticalSquadron.ID, lineFadeTime);
		}
	}

	public void OnSquadronUnselected(TacticalSquadronVisual sqVisual) {
		
		if(selectedSquadrons.Contains(sqVisual)) {
			selectedSquadrons.Remove(sqVisual);
			selectedSquadronTimers.Remove(sqVisual.TacticalSquadron.ID); 
		}
	}

	/// <summary>
	/// Also clears the move markers so OnGUI stops drawing them at once.
	/// </summary>
	public void OnSquadronsCleared() {
		weaponRangeIdx = null;
		selectedSquadrons.Clear();
		selectedSquadronTimers.Clear();
		moveEndPoints.Clear();
	}

	/// <summary>
	/// Restores every timer to full so lines hidden by fading or Alt show again.
	/// </summary>
	public void OnSelectedSquadronsInvalidated() {
		var keys = selectedSquadronTimers.Keys.ToList();
		foreach(var key in keys) {
			selectedSquadronTimers[key] = lineFadeTime;
		}	
	}
}
