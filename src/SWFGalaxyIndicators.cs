/*
 * Keeps the list of galaxy-view indicators and mirrors it into a Scaleform movie. OnMessage takes
 * MessageGalaxyIndicator for the local civilization. CreateRecycledIndicator either returns the
 * stored indicator with the same type and tracked id, or builds a fleet or colony indicator with
 * display flags read from LinkTable. AddIndicator and RemoveIndicator keep the list and the movie
 * in step through a hash key. UpdateIndicators re-anchors each indicator, projects it to the
 * screen, pins off-screen ones to the rect's edges, fades alpha, and sends every record in one
 * SetIndicators call. At each completed turn, non-persistent indicators are aged and dropped on
 * their second cleanup.
 */
using System.Collections.Generic;
using Backend.Core;
using Scaleform;
using UnityEngine;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Civilizations;

/// <summary>
/// Base indicator: a type and a tracked object, plus the Transform it is drawn at; subclasses set
/// visualObj and supply color and click behaviour.
/// </summary>
public class GameWorldIndicator {
	public GalaxyIndicator type;

	public ID<ObjectBase> trackedObj;
	/// <summary>
	/// Null means there is nothing to draw this frame, and UpdateIndicators skips the indicator.
	/// </summary>
	public Transform visualObj;
	/// <summary>
	/// Bit flags tested with IsDisplay; CreateRecycledIndicator sets them from LinkTable.
	/// </summary>
	public IndicatorDisplay displaySettings;
	/// <summary>
	/// Fade value from 0 to 1, stepped in UpdateIndicators.
	/// </summary>
	public float alpha;
	/// <summary>
	/// Counts the CleanIndicators calls this indicator has survived.
	/// </summary>
	public int aliveTurnsCount;
	/// <summary>
	/// Stays -1 until a shown message links a notification ID; OnMessage matches it against clicked
	/// notifications.
	/// </summary>
	public int linkedNotification = -1;

	public GameWorldIndicator() {
	}

	virtual public void RefreshVisual() {
		ObjectBase trackedObject = this.trackedObj.obj;
		// A missing or deleted tracked object clears the anchor; both subclasses call this first
		// and then assign their own anchor.
		if ( trackedObject == null || trackedObject.IsDeleted() ) {
			this.visualObj = null;
			return;
		}
	}

	virtual public uint GetColor() {
		// Default color 0xffffff, white in RGB.
		return 0xffffff;
	}

	virtual public void OnClick() {

	}

	public bool IsDisplay( IndicatorDisplay d ) {
		// True only when every bit of d is set, so a combined mask needs all of its flags present.
		return ( this.displaySettings & d ) == d;
	}
}



public class SWFGalaxyIndicators : SWFMovie {
    /// <summary>
    /// Loops that may remove entries run from the end, so RemoveIndicator does not skip the next
    /// element.
    /// </summary>
    private List<GameWorldIndicator> indicators = new List<GameWorldIndicator>();

    public SWFGalaxyIndicators( string swfPath )
        : base( swfPath, ScaleModeType.SM_NoScale )
    {
    }

    public override void OnAdded( UIState byState ) {
		// These three registrations are paired with the unregistrations in OnRemoved.
		Client.Get().RegisterMessageObserver<MessageOnNotificationClicked>( this, -1 );
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageGalaxyIndicator>( this, -1 );
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageServerStatusChanged>( this, -1 );
        base.OnAdded( byState );
    }

    public override void OnRemoved( UIState byState ) {
        Client.Get().UnregisterMessageObserver<MessageOnNotificationClicked>( this, -1 );
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGalaxyIndicator>( this, -1 );
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageServerStatusChanged>( this, -1 );

        base.OnRemoved( byState );
    }

	public void CleanIndicators() {
        // Persistent indicators are never aged. The post-increment compares the old count, so an
        // indicator survives its first call (0 becomes 1) and is removed on its second (1 > 0).
        for( int i = indicators.Count; --i >= 0; ) {
			if ( indicators[ i ].IsDisplay( IndicatorDisplay.Persistant ) )
				continue;
			if( indicators[ i ].aliveTurnsCount++ > 0 )
				RemoveIndicator( indicators[ i ] );
		}
	}

	public void RemoveAllIndicators() {
		// Goes through RemoveIndicator so the movie is told about each removal.
		for ( int i = indicators.Count; --i >= 0; ) {
			RemoveIndicator( indicators[ i ] );
		}
	}

	public void RemoveIndicatorsOfType( GalaxyIndicator indicatorType ) {
		for ( int i = indicators.Count; --i >= 0; ) {
			if ( indicators[ i ].type == indicatorType )
				RemoveIndicator( indicators[ i ] );
		}
	}

    override public SWFMouseButton InterceptsMouseEvents()
    {
        // Returning NONE means this overlay claims no mouse buttons.
        return SWFMouseButton.NONE;
    }

	override public void OnMessage( Message message ) {
		if ( message.IsType<MessageGalaxyIndicator>() ) {
			MessageGalaxyIndicator msg_ind = (MessageGalaxyIndicator) message;
			// Indicators meant for other civilizations are ignored.
			if ( msg_ind.GetCivilization().id != Client.GetLocalCivilizationID() )
				return;

			GameWorldIndicator gi = CreateRecycledIndicator( msg_ind );
			// Null means the tracked object is neither a fleet nor a colony; the camera is still
			// marked dirty.
			if ( gi == null ) {
				RefreshIndicatorsPos();
				return;
			}

			// Because the indicator is recycled by hash, a hide message removes the stored one.
			// AddIndicator ignores repeats, but the notification link is updated every time.
			if ( msg_ind.MustShow() ) {
				AddIndicator( gi );
				gi.linkedNotification = msg_ind.GetNotificationLink();
			}
			else {
				RemoveIndicator( gi );
			}

			RefreshIndicatorsPos();
			return;
		}

		if ( message.IsType<MessageServerStatusChanged>() ) {
			MessageServerStatusChanged msg = message as MessageServerStatusChanged;
			// Input stays disabled from the end of the player stage until the turn completes.
			if ( msg.newServerStage == Universe.ServerStatus.PlayerStageCompleted ) {
				inputDisabled = true;
			}
			if ( msg.newServerStage == Universe.ServerStatus.TurnComplete ) {
				inputDisabled = false;
				// Ageing happens once per completed turn, so a non-persistent indicator lasts
				// until the second TurnComplete after it was added.
				CleanIndicators();
				RefreshIndicatorsPos();
			}
			return;
		}

		if ( message.IsType<MessageOnNotificationClicked>() ) {
			MessageOnNotificationClicked msg_notify = (MessageOnNotificationClicked) message;
			// If clicked on specified notification, remove our indicator.
			for ( int i = 0; i < indicators.Count; i++ ) {
				GameWorldIndicator gi = indicators[ i ];
				// Only the first indicator linked to the clicked notification that also has
				// HideOnNotifClick is removed.
				if ( gi.linkedNotification == msg_notify.notifID && gi.IsDisplay( IndicatorDisplay.HideOnNotifClick ) ) {
                    RemoveIndicator(gi);
					break;
				}
			}

			RefreshIndicatorsPos();
		}
	}

	public void RefreshIndicatorsPos() {
		UIStateGalaxy state = UIManager.Get().GetState<UIStateGalaxy>();
		// Nothing moves here; the galaxy state only recomputes on its next tick.
		state.SetCameraPosDirty(); // refresh the camera position next tick
	}

	/// <summary>
	/// The identifier is the hash from GetIndicatorHash; the logs split it back into type (top 8
	/// bits) and id (low 24 bits). The click is cancelled whether or not an indicator handled it.
	/// </summary>
	public void OnIndicatorClick( int identifier ) {
		var indicator = GetIndicator( identifier );
		if( null != indicator ) {
			if ( null != indicator.visualObj ) {
				indicator.OnClick();
			} else {
				Debug.Log( "### ERROR: indicator  " + ( identifier >> 24 ) + " for ID " + ( identifier & 0xffffff ) + " has NO visual object." );
			}
		} else {
			Debug.Log( "### ERROR: indicator  " + ( identifier >> 24 ) + " for ID " + ( identifier & 0xffffff ) + " not found." );
		}

		GameInput.Get().CancelClick(); // Swallow the click.
	}

	public void UpdateIndicators( bool galaxyIsCurrentState ) {
		var SD_WD_RATIO = 960.0f;
		var SD_HT_RATIO = 540.0f;

		var galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		var gcam = galaxyView.galaxyCameraController;
		var campos = gcam.GetCamTargetPos();

		float screenX = Screen.width / 2;
		float screenY = Screen.height / 2;

		var screenCenter = new Vector2( screenX, screenY );

		// starIndicatorBounds acts as margins: x and y are left and top insets, width and height
		// are right and bottom insets. E.g. width 1920 with x = 50 and width = 50 gives a rect
		// from 50 to 1870.
		var screenRect = new Rect(
			  galaxyView.starIndicatorBounds.x
			, galaxyView.starIndicatorBounds.y
			, ( Screen.width - galaxyView.starIndicatorBounds.x ) - galaxyView.starIndicatorBounds.width // x + w
			, ( Screen.height - galaxyView.starIndicatorBounds.y ) - galaxyView.starIndicatorBounds.height
		);

		var intersections = new Vector2[] { Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero };

		var currentState = UIManager.Get().GetCurrentState();

		// Indicators can fade in only in the galaxy or espionage states, and only while the camera
		// is not locked on a planet.
		bool isGalaxyOrEspionageState = currentState is UIStateGalaxy || currentState is UIStateEspionage;
		isGalaxyOrEspionageState &= !gcam.IsPlanetLocked();

		bool showFromFar = gcam.IsZoomShowingStarSystems();

		FlashString.Clear();
		int numElem = 0;
		for( int i = indicators.Count; --i >= 0; ) {
			GameWorldIndicator gi = indicators[ i ];
			// Indicators whose object is gone are dropped here, which also tells the movie.
			if ( gi.trackedObj.obj == null || gi.trackedObj.obj.IsDeleted() ) {
				RemoveIndicator( gi );
				continue;
			}

			gi.RefreshVisual();
			if ( gi.visualObj == null )
				continue;

			// Each PushStruct/PopStruct pair brackets one indicator's record; only indicators with
			// a visual reach this point and count toward the output.
			FlashString.PushStruct();
			// Offset from the camera target on the x-z plane; it drives the edge angle below.
			var posInSystem = gi.visualObj.position - campos;
			var relativePosIn3D = GameStage.Ref.gameCamera.WorldToViewportPoint( gi.visualObj.position );

			// Viewport coordinates run 0 to 1 from the bottom-left; scaling by the screen size
			// gives pixels for the rect test.
			var relativePos = GameStage.Ref.gameCamera.WorldToViewportPoint( gi.visualObj.position );
			relativePos.x *= Screen.width;
			relativePos.y *= Screen.height;

			var isIndicatorInScreen = relativePos.x >= screenRect.xMin && relativePos.x < screenRect.xMax && relativePos.y > screenRect.yMin && relativePos.y < screenRect.yMax;

			// Fades in only when the state allows it, the zoom shows star systems or the type has
			// ShowFromFar, and the indicator has the flag for its side: KeepOnScreen inside the
			// rect, KeepOffScreen outside.
			bool isInScreenMode = isGalaxyOrEspionageState;
			isInScreenMode = isInScreenMode && ( showFromFar || gi.IsDisplay( IndicatorDisplay.ShowFromFar ) );
			isInScreenMode = isInScreenMode && (
				  (  isIndicatorInScreen && gi.IsDisplay( IndicatorDisplay.KeepOnScreen  ) )
				||( !isIndicatorInScreen && gi.IsDisplay( IndicatorDisplay.KeepOffScreen ) )
				);

			// Moves 5 units per second, so a full fade takes 0.2 s; at 60 fps each step is about
			// 0.083, about 12 frames.
			gi.alpha = Mathf.MoveTowards( gi.alpha, isInScreenMode ? 1f : 0f, 5.0f * Time.deltaTime );
			// Keeps the camera dirty on every frame of a fade.
			if ( gi.alpha != ( isInScreenMode ? 1f : 0f ) )
				RefreshIndicatorsPos();  // refresh the camera position next tick, we want to wait till it fades out or it snaps

			// Adding 3600 before % 360 keeps the angle positive. 0 points up and 90 points right:
			// a target at x=0, z=1 gives -90+3600+90 = 3600, which is 0; x=1, z=0 gives 90.
			var angle = ( -Mathf.Atan2( posInSystem.z, posInSystem.x ) * Mathf.Rad2Deg + 360f * 10f + 90f ) % 360f;
			relativePosIn3D.x *= Screen.width;
			relativePosIn3D.y *= Screen.height;

			// Hack the angle if the center of planet is dead in the middle of the screen (we could always push a ray tho)
			if ( Mathf.Abs( relativePosIn3D.x - Screen.width / 2f ) < 3 && Mathf.Abs( relativePosIn3D.y - Screen.height / 2f ) < 3 ) {
				// Within 3 pixels of screen center the offset gives no useful direction, so the
				// angle is fixed at 90.
				angle = 90f;
			}

			if ( isIndicatorInScreen ) {
				// Converts Unity's bottom-up y into top-down y.
				relativePosIn3D.y = Screen.height - relativePosIn3D.y;
			} else {
				const int side_top = 0;
				const int side_right = 1;
				const int side_bottom = 2;
				const int side_left = 3;

				// The line from the screen center through the projected point is intersected with
				// each of the four rect edges taken as full lines. The per-side flips turn each
				// result into the coordinates used for an indicator on that edge.
				intersections[ side_top ] = LineIntersectionPoint( screenCenter, relativePosIn3D, new Vector2( screenRect.x, screenRect.y ), new Vector2( screenRect.xMax, screenRect.y ) );
				intersections[ side_top ].x = Screen.width - intersections[ side_top ].x; // top is flipped horizontally
				intersections[ side_right ] = LineIntersectionPoint( screenCenter, relativePosIn3D, new Vector2( screenRect.xMax, screenRect.y ), new Vector2( screenRect.xMax, screenRect.yMax ) );
				intersections[ side_right ].y = Screen.height - intersections[ side_right ].y; // right is flipped vertically
				intersections[ side_bottom ] = LineIntersectionPoint( screenCenter, relativePosIn3D, new Vector2( screenRect.x, screenRect.yMax ), new Vector2( screenRect.xMax, screenRect.yMax ) );
				intersections[ side_bottom ].x = Screen.width - intersections[ side_bottom ].x; // bottom is flipped horizontally
				intersections[ side_left ] = LineIntersectionPoint( screenCenter, relativePosIn3D, new Vector2( screenRect.x, screenRect.y ), new Vector2( screenRect.x, screenRect.yMax ) );
				intersections[ side_left ].y = Screen.height - intersections[ side_left ].y; // left is flipped vertically

				// The angle picks the edge: 315–45 top, 45–135 right, 135–225 bottom, 225–315
				// left.
				if ( angle >= 315 || angle < 45 )
					relativePosIn3D = intersections[ side_top ];
				else if ( angle >= 45 && angle < 135 )
					relativePosIn3D = intersections[ side_right ];
				else if ( angle >= 135 && angle < 225 )
					relativePosIn3D = intersections[ side_bottom ];
				else if ( angle >= 225 && angle < 315 )
					relativePosIn3D = intersections[ side_left ];

				// Check Top/bottom order
				if ( relativePosIn3D.y > screenRect.yMax ) {
					// If the chosen point lies past the rect vertically, the bottom or top
					// intersection is used instead.
					relativePosIn3D = intersections[ side_bottom ];
				}

				if ( relativePosIn3D.y < screenRect.y ) {
					relativePosIn3D = intersections[ side_top ];
				}

			}

			// flash uses 960/540, our screen may have a different ratio
			relativePosIn3D.x /= Screen.width;
			// After normalising, the point is re-expanded around the fixed center (960, 540). E.g.
			// on a 1920-wide screen, 0.75 gives 960 + 0.25*1920 = 1440.
			relativePosIn3D.y /= Screen.height;
			relativePosIn3D.x = SD_WD_RATIO + ( relativePosIn3D.x - 0.5f ) * Screen.width;
			relativePosIn3D.y = SD_HT_RATIO + ( relativePosIn3D.y - 0.5f ) * Screen.height;

			FlashString.Append( GetIndicatorHash( gi ) ); // Indicator ID
			FlashString.Append( relativePosIn3D.x ); // XPos
			FlashString.Append( relativePosIn3D.y ); // YPos
			FlashString.Append( angle ); // Angle
			FlashString.Append( gi.alpha ); // Alpha
			FlashString.PopStruct();
			numElem++;
		}

		// All records go to the movie in one call, together with the Y scale factor.
		CallSWFMethod( "SetIndicators", FlashString.ToString(), Utils.SWFScaleY() );
	}

	// @Returns intersection point between two lines, with the segment ps1 pe1.
	private Vector2 LineIntersectionPoint( Vector2 ps1, Vector2 pe1, Vector2 ps2, Vector2 pe2 ) {
		// Get A,B,C of first line - points : (ps1, pe1)
		float A1 = pe1.y - ps1.y;
		// Each line is written as A*x + B*y = C and solved by Cramer's rule for the full lines
		// through each pair of points.
		float B1 = ps1.x - pe1.x;
		float C1 = A1 * ps1.x + B1 * ps1.y;

		// Get A,B,C of second line - points : (ps2, pe2)
		float A2 = pe2.y - ps2.y;
		float B2 = ps2.x - pe2.x;
		float C2 = A2 * ps2.x + B2 * ps2.y;

		// Get delta and check if the lines are parallel
		float det = A1 * B2 - A2 * B1;
		// A zero determinant means parallel lines, e.g. a target level with the screen center
		// against the top and bottom edges; pe1 is then returned unchanged.
		if ( det == 0 ) {
			Reporter.LogWarning( "GalaxyIndicators: Unable to calculate the intersection point, Lines are parallel." );
			return pe1;
		}

		// now return the Vector2 intersection point
		return new Vector2( ( B2 * C1 - B1 * C2 ) / det, ( A1 * C2 - A2 * C1 ) / det );
	}

	public int GetIndicatorHash (GameWorldIndicator gi) {
		return GetIndicatorHash( gi.type, gi.trackedObj.id );
	}

	public int GetIndicatorHash (GalaxyIndicator gi, int trackedObjID) {
		// The type fills the top 8 bits and the object id is OR'd below it: type 3 with id 42
		// gives 0x0300002A = 50331690. OnIndicatorClick's log reads only the low 24 bits as the
		// id.
		return ( (int) gi << 24 ) | trackedObjID;
	}

	public GameWorldIndicator GetIndicator( int identifier ) {
		var iHash = identifier;
		// Linear search that compares hashes, so any instance with the same type and id matches.
		for ( int idx = 0; idx < indicators.Count; idx++ ) {
			GameWorldIndicator gi = indicators[ idx ];
			if ( iHash == GetIndicatorHash( gi ) )
				return gi;
		}
		return null;
	}

	public GameWorldIndicator GetIndicator( GalaxyIndicator gi, int trackedObjID ) {
		// Builds the hash from a type and id and searches for it.
		return GetIndicator( GetIndicatorHash( gi, trackedObjID ) );
	}

	public GameWorldIndicator GetIndicator( GameWorldIndicator gi ) {
        // Looks up by key alone, so it can find a different instance with the same type and id.
        return GetIndicator( gi.type, gi.trackedObj.id );
    }

	// Adds a new icon on the galaxy view.
	public void AddIndicator( GameWorldIndicator gi ) {
		// An indicator whose hash is already listed is ignored, so the movie never receives a
		// duplicate AddIndicator.
		if ( GetIndicator( gi ) != null )
			return;

		indicators.Add( gi );
		// The icon name comes from LinkTable for the type's name; the color goes to the movie as
		// an int.
		CallSWFMethod( "AddIndicator", GetIndicatorHash( gi ), LinkTable.Get().GetLink( gi.type.ToString(), (int) LinkTable.IndicatorData.Icon ), (int) gi.GetColor() );
	}

	public void RemoveIndicator( GameWorldIndicator gi ) {
		// If no indicator with this hash is listed, the list and the movie are left untouched.
		if ( GetIndicator( gi ) == null )
			return;

		indicators.Remove( gi );
		CallSWFMethod( "RemoveIndicator", GetIndicatorHash( gi ) );
	}

	// Returns the stored indicator for the message, or a new one.
	public GameWorldIndicator CreateRecycledIndicator( MessageGalaxyIndicator msg ) {
		// See if we have it stored
		GameWorldIndicator gi = GetIndicator( msg.Get(), msg.GetContext().id );
		// A stored indicator is returned as is; its display flags are not read again.
		if ( gi != null )
			return gi;

		// Nope, create a new one
		if ( msg.GetContext().obj is Fleet ) {
			gi = new GameWorldFleetIndicator();
		} else if ( msg.GetContext().obj is Colony ) {
			gi = new GameWorldColonyIndicator();
		} else {
			return null;
		}

		gi.type = msg.Get();
		gi.trackedObj = msg.GetContext();
		// Each flag is OR'd in when LinkTable marks it true for this type's name; a new instance
		// starts with no flags.
		gi.displaySettings |= LinkTable.Get().GetLinkAsBool( gi.type.ToString(), (int) LinkTable.IndicatorData.ShowFromFar ) ? IndicatorDisplay.ShowFromFar : 0;
		gi.displaySettings |= LinkTable.Get().GetLinkAsBool( gi.type.ToString(), (int) LinkTable.IndicatorData.KeepOffScreen ) ? IndicatorDisplay.KeepOffScreen : 0;
		gi.displaySettings |= LinkTable.Get().GetLinkAsBool( gi.type.ToString(), (int) LinkTable.IndicatorData.KeepOnScreen ) ? IndicatorDisplay.KeepOnScreen : 0;
		gi.displaySettings |= LinkTable.Get().GetLinkAsBool( gi.type.ToString(), (int) LinkTable.IndicatorData.Persistent ) ? IndicatorDisplay.Persistant : 0;
		gi.displaySettings |= LinkTable.Get().GetLinkAsBool( gi.type.ToString(), (int) LinkTable.IndicatorData.HideOnNotifClick ) ? IndicatorDisplay.HideOnNotifClick : 0;
		return gi;
	}
}
