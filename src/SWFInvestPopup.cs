/*
 * Modal investment popup for the local civilization. Open disables game input, refills the data
 * and tells the movie to open; OnRemoved releases input and removes the blur again. FillStockData
 * writes a fixed sequence into FlashString: header values, then nested structs for the GEO slices,
 * GSM slices, GDP history and share-percentage history, sent in one SetData call, so the movie
 * must read in the same order. Buy and sell requests are checked against funds or holdings before
 * an action goes to the client, and MessageRefreshEmpire triggers a refill.
 */
using System;
using Backend.Core;
using Scaleform;
using UnityEngine;

public class SWFInvestPopup : SWFMovie {

	public SWFInvestPopup( string swfPath )
		: base( swfPath, ScaleModeType.SM_ShowAll )
	{
		// Keeps the popup above other movies.
		this.AlwaysOnTop = true;

		FillStockData();
		Open();
	}

	public void Open() {
		GameInput.Get().RequestDisableInput( this );
		FillStockData();
		CallSWFMethod( "Open" );
	}

	public void FillStockData() {
		Universe u = Client.GetUniverse();
		float geoPerc = u.GetGEOPercentage( Client.GetLocalPlayerCivilization() );
		// Exchanges are indexed by civilization ID.
		var stock = u.interstellarStockExchanges[ Client.GetLocalCivilizationID() ];

		FlashString.Clear();
		FlashString.Append( u.GetGEOValue() );
		FlashString.Append( u.GetGSMTotalShares() );
		FlashString.Append( stock.GetBuyPrice() );
		FlashString.Append( stock.GetSellPrice() );
		// GDP is rounded and followed by the GEO share as a whole percent, e.g. 0.237 gives
		// "(24%)".
		FlashString.Append( Mathf.Round( stock.GetGDP() ) + " (" + ( (int)( Mathf.Round( geoPerc * 100) ) ) + "%)");

		// With no shares issued, "0%" is shown without computing a percentage.
		string gmfSharesPerc = ( u.GetGSMTotalShares() > 0 ) ? ( ( int ) Mathf.Round( u.GetGSMSharesPercentage( Client.GetLocalPlayerCivilization() ) * 100f ) ) + "%" : "0%";
		FlashString.Append( stock.gmfShares + " (" + gmfSharesPerc + ")");
		FlashString.Append( Client.GetLocalPlayerCivilization().billionCredits );
		FlashString.Append( Client.GetLocalPlayerCivilization().CalculateTotalIncome() );

		// GEO slices: the local civilization first, then every other live major civilization, then
		// the remainder.
		FlashString.PushStruct();
		float digVal = 0;
		// # GEO
		FlashString.PushStruct();
		// digVal sums each slice truncated to two decimals, e.g. 0.237 adds 0.23, so the remainder
		// matches the truncated values.
		digVal += ConvertToDigits( geoPerc, 2 );
		FlashString.Append( geoPerc );
		FlashString.Append( Client.GetLocalPlayerCivilization().race.color );
		FlashString.PopStruct();

		foreach ( var iter in u.LiveMajorCivs ) {
			if ( iter == Client.GetLocalPlayerCivilization() )
				continue;

			FlashString.PushStruct();
			geoPerc = u.GetGEOPercentage( iter );
			digVal += ConvertToDigits( geoPerc, 2 );
			FlashString.Append( geoPerc );
			FlashString.Append( iter.race.color );
			FlashString.PopStruct();
		}

		// GEO LEFT
		FlashString.PushStruct();
		// The remainder slice is 1 minus the summed slices, e.g. 0.23 and 0.41 leave 0.36, drawn
		// in gray.
		FlashString.Append( 1 - digVal );
		var gray = UInt32.Parse( "CCCCCC", System.Globalization.NumberStyles.AllowHexSpecifier );
		FlashString.Append( gray );
		FlashString.PopStruct();
		
		FlashString.PopStruct();
		FlashString.PushStruct(); // start for nations

		// # GSM
		FlashString.PushStruct();
		// Zero when the civilization holds no shares, so the division runs only when it holds
		// some.
		float percVal = stock.gmfShares != 0 ? stock.gmfShares / u.GetGSMTotalShares() : 0f;
		// Reset so the GSM remainder does not include the GEO slices.
		digVal = 0f;
		digVal += ConvertToDigits( percVal, 2 );
		FlashString.Append( percVal );
		FlashString.Append( Client.GetLocalPlayerCivilization().race.color );
		FlashString.PopStruct();

		
		foreach( var civ in u.LiveMajorCivs ) {
			if( civ == Client.GetLocalPlayerCivilization() )
				continue;

			var st = u.interstellarStockExchanges[ civ.ID ];

			FlashString.PushStruct();
			percVal = st.gmfShares != 0 ? st.gmfShares / u.GetGSMTotalShares() : 0f;
			digVal += ConvertToDigits( percVal, 2 );
			FlashString.Append( percVal );
			FlashString.Append( civ.race.color );
			FlashString.PopStruct();
		}

		// GSM LEFT
		FlashString.PushStruct();
		FlashString.Append( 1 - digVal );
		FlashString.Append( gray );
		FlashString.PopStruct();

		FlashString.PopStruct(); // end of nation stock instances
		FlashString.PushStruct();

		var tlm = TimelineManager.Get();
		CivStats cs = null;
		TurnStats t = null;
		int turnsCount = 0;

		// Timeline stats are keyed by race key; both history lists use this civilization's
		// recorded turns.
		cs = tlm.current.timelineStats[ Client.GetLocalPlayerCivilization().race.key ]; // Local player stats over the recorded turns.
		turnsCount = cs.turns.Count;

		for( int i = 0; i < turnsCount; ++i ) {
			t = cs.turns[ i ];
			FlashString.Append( t.gdp );
		}
		// Each history list ends with an empty-string entry.
		FlashString.Append( String.Empty );
		FlashString.PopStruct();
		FlashString.PushStruct();

		for( int i = 0; i < turnsCount; ++i ) {
			t = cs.turns[ i ];
			FlashString.Append( t.gmf_share_percentage );
		}
		FlashString.Append( String.Empty );
		FlashString.PopStruct();

		CallSWFMethod( "SetData", FlashString.ToString() );
	}

	public override void OnAdded( UIState byState ) {
		var currentState = UIManager.Get().GetCurrentState();
		// Blurs the current state except this popup and the state's tooltip movie.
		currentState.Blur( true, this, currentState.GetSWF<SWFTooltip>() );

		var c = Client.Get();
		if ( c != null )
			c.RegisterMessageObserver<MessageRefreshEmpire>( this, -1 );
	}

	public override void OnRemoved( UIState byState ) {
		// Undoes the input disable and blur set by Open and OnAdded.
		this.ResetValues();

		var c = Client.Get();
		if ( c != null )
			c.UnregisterMessageObserver<MessageRefreshEmpire>( this, -1 );
	}

	public void OnBtnBackClicked() {
		// Closing goes through the current state's escape handling.
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public void ResetValues() {
		GameInput.Get().ReleaseDisableInput( this );
		UIManager.Get().GetCurrentState().Blur( false );
	}

	public void OnBuyClicked( string amount ) {
		// Empty or whitespace-only text is ignored; int.Parse throws a FormatException for other
		// non-numeric text.
		if ( String.IsNullOrEmpty( amount ) || String.IsNullOrEmpty( amount.Trim() ) )
			return;

		var amt = int.Parse( amount );
		var universe = Client.GetUniverse();
		var stockEx = universe.interstellarStockExchanges[ Client.GetLocalCivilizationID() ];
		// Total cost is amount times buy price, e.g. 10 shares at 2.5 is 25, which exceeds 20
		// credits and shows the no-funds popup.
		if ( amt * stockEx.GetBuyPrice() > Client.GetLocalPlayerCivilization().billionCredits ) {
			UIManager.Get().ShowPopup(
				 Localization.Get().GetText( "BUY_SHARES_NO_FUNDS_TITLE" ),
				 Localization.Get().GetText( "BUY_SHARES_NO_FUNDS_DESCRIPTION" ),
				 new ButtonData( Localization.Get().GetText( "POPUP_OK_BUTTON" ), "Ok" )
			);
		}
		else {
			Client.Send( new Backend.Settlements.ActionBuyShares( Client.GetLocalPlayerCivilization(), amt ) );
		}
	}

	public void OnSellClicked( string amount ) {
		if ( String.IsNullOrEmpty( amount ) || String.IsNullOrEmpty( amount.Trim() ) )
			return;

		var amt = int.Parse( amount );
		var universe = Client.GetUniverse();
		var stockEx = universe.interstellarStockExchanges[ Client.GetLocalCivilizationID() ];
		// Selling more shares than held shows a popup instead of sending the action.
		if ( amt > stockEx.gmfShares ) {
			UIManager.Get().ShowPopup(
				 Localization.Get().GetText( "SELL_SHARES_NO_FUNDS_TITLE" ),
				 Localization.Get().GetText( "SELL_SHARES_NO_FUNDS_DESCRIPTION" ),
				 new ButtonData( Localization.Get().GetText( "POPUP_OK_BUTTON" ), "Ok" )
			);
		}
		else {
			Client.Send( new Backend.Settlements.ActionSellShares( Client.GetLocalPlayerCivilization(), amt ) );
		}
	}

	public override void OnShowTooltip( string tooltip, params object[] additionalData ) {
		TooltipDataBase tipString;
		tipString = TooltipGenerator.Get().GetTooltip( tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData );
		UIManager.Get().ShowTooltip( tipString, this );
	}

	/// <summary>
	/// Truncates toward zero to the given decimals by building a string and parsing it, e.g. 0.237
	/// gives "0.23". The single zero pad for second &lt; 10 turns 0.05 into "0.05"; it matches the
	/// 2 digits every caller uses.
	/// </summary>
	float ConvertToDigits(float value, int digits) {
		float vv = Mathf.Abs( value );
		string strRet = String.Empty;
		int first = (int)vv;
		int second = (int)( ( vv - first ) * Math.Pow( 10, digits ) );
		if ( second < 10 ) {
			strRet = String.Format( "{0}{1}.0{2}", value < 0 ? "-" : String.Empty, first, second );
		}
		else {
			strRet = String.Format( "{0}{1}.{2}", value < 0 ? "-" : String.Empty, first, second );
		}

		return Utils.ParseFloat( strRet );
	}

	public override void OnMessage( Message msg ) {
		if ( msg.IsType<MessageRefreshEmpire>() )
			FillStockData();
	}

	public override void OnUpdate() {
		base.OnUpdate();
		// The UCP event closes the popup only while it accepts mouse input, is visible, and it is
		// the human player's turn. The event is marked handled before closing.
		if ( AcceptMouseEvents() != SWFMouseButton.NONE &&
			Visible &&
			VelnotoGame.Get().IsHumanPlayersTurn &&
			GameInput.Get().OnUCPEvent("SWFInvestPopup::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();

			OnBtnBackClicked();
		}
	}
}
