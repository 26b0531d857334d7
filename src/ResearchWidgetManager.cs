using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Controls interaction between widgets and referenced objects.
/// </summary>
public class ResearchWidgetManager : MonoBehaviour {
	
	//References to innerWidget,outerWodget,clickSelection,camera
	public ResearchWidget inner;
	public GeometryDrawer outer;
	public GameObject selection;
	public Camera camUsing;
	
	//Does the user need to take Values for the last slider or any from the selection?
	public bool withdrawLastOnly = false;
	
	//Slider exceeded! Refix values to sum maxline lines.
	public bool automateSliderChange = false;
	
	//Objects needed to be hidden in case of deactivation
	public GameObject[] gameObjectsToHide;
	
	//Aux
	private bool changed = false;
	private int lastChangedVertexIndex;
	private int changedVertexIndex;
	
	//This is each line 'createable' value, in our case is = 1 research Point.
	private float maxValuePerLine = 1;
	
	//The max lines this Widget is allowed to divide Values.
	public int maxLinesToMaxValue = 2;
	
	//Clickonresearchago to this 'info' container, to get that do Ctrl C.
	public void Hitteo(Vector3 posVector3){
		// Places the selection marker relative to the inner widget's local position.
		selection.transform.localPosition = inner.transform.localPosition + posVector3;
		SetSelectionState(true);
	}
	
	//just in case the hub handles hide&show by itself
	public void SetSelectionState(bool state){
		selection.SetActive(state);
	}
	
	/// <summary>
	/// Tracks the latest two distinct sides edited; they decide which other sides the rebalance
	/// takes from or gives to.
	/// </summary>
	public void Changed(int vertexIndex){
		changed = true;
		if(vertexIndex !=  changedVertexIndex){
			lastChangedVertexIndex = changedVertexIndex;
			changedVertexIndex = vertexIndex;
		}
	}
	
	public void SetChanged(){
		changed = true;
	}
	
	public delegate void OnResearchagonChanged();
	public event OnResearchagonChanged ResearchagonChanged;
	
	public bool GetAutomateSliderChange(){
		return this.automateSliderChange;
	}
	
	public void Awake(){
		inner.SetCameraUsing(camUsing);
	}
	
	/// <summary>
	/// Rebalancing runs at most once per physics step, and the change event fires after the values
	/// are fixed.
	/// </summary>
	public void FixedUpdate(){
		
		//Update side sliders
		if(changed){
			UpdateSlidersValues();
			if( ResearchagonChanged != null){
				ResearchagonChanged();
			}
			changed = false;
		}
	}
	
	public Vector3 GetBorderPosOnScreen(int side){
		return outer.GetVertexScreenPos(camUsing,side+1);
	}
	
	public Vector3 GetCenterPosOnScreen(){
		return outer.GetVertexScreenPos(camUsing,0);
	}
	
	private void LimitSliders(){
		
		float RPsAccum 	= inner.CalculateSidesAccums();
		
		//the accum alloed. 2*1 = 2
		float RPsAccumMax = maxLinesToMaxValue * maxValuePerLine; 
		
		if( RPsAccum >= RPsAccumMax){
			inner.LockedToAdd = true;
			// Trims the changed side by the overshoot so the total lands exactly on the cap.
			inner.SetSideValue(changedVertexIndex,inner.GetValues()[changedVertexIndex]- (RPsAccum - RPsAccumMax));
		}
		else{
			inner.LockedToAdd = false;
		}
	}
	
	//delegates side checking
	private delegate bool CheckFunc(float v);
	private void UpdateSlidersValues()
	{
		// This is the inner widget's own array, so the edits below change its values in place.
		float[] oldValues = inner.GetValues();
		float RPsAccumReal 	= inner.CalculateSidesAccums();
		float RPsAccumMax = maxLinesToMaxValue * maxValuePerLine; 
		
		//RPsAccumAccepted Slider exceeded( More than 2
		if( RPsAccumReal > RPsAccumMax){ 
			// Filter sliders minors than the changedIndex
			List<int> SlidersToChange	= GetSliders(oldValues,changedVertexIndex, WithdrawCheck);
			
			// Undo changes to changedIndex. back to 1.5
			if(SlidersToChange.Count == 0){
				//withdraw we can't exceed 100%
				oldValues[changedVertexIndex] = oldValues[changedVertexIndex] - (RPsAccumReal - RPsAccumMax);
			}else{
				if(withdrawLastOnly)
				{
					/// 1 choose the one directly under our selection
					if(!SlidersToChange.Contains(lastChangedVertexIndex)){
						SlidersToChange.RemoveAll(i => i != SlidersToChange[0]);
					}
					
					/// 2 We get this control over sliders we are changing to avoid
					/// Passing from value 0 to 0.6, but almost getting that value
					/// so the applied to the rest 0 of 0.6 for instance, won't be changed
					/// so let say we changed the slider 1 third index, incrementing its val from 0.5 to 2
					/// and in the slider 2 fourth index we have a 0.6, we will need to withdraw 1.1 to maintain
					/// the values when we apply 1.1 / indexCount it will resutl in 0.275, thus wo giving us a final
					/// value of 0.325
					else{
						SlidersToChange.RemoveAll(i => i != lastChangedVertexIndex);
					}
				}
				else{
					//1. We get each index that has a value of at least 0.99
					List<int> greatestThan1 = null;
					// Sides at 0.99 or above are set aside and used only when no other side can
					// give.
					for(int index = SlidersToChange.Count; --index >= 0;)
					{
						if(oldValues[SlidersToChange[index]] < 0.99f) continue;
						if(greatestThan1 == null)
						{
							greatestThan1 = new List<int>();
						}
						greatestThan1.Add(SlidersToChange[index]);
						SlidersToChange.RemoveAt(index);
					}
					//2. If no other index is left, we add the full ones back to our value list
					//as they can help supporting the value driftering
					if(SlidersToChange.Count == 0)
					{
						SlidersToChange.AddRange(greatestThan1);
					}
				}
				
				// Takes the excess, e.g. 2.3-2=0.3, spread evenly across the chosen sides.
				Withdraw(RPsAccumReal - RPsAccumMax, ref oldValues ,ref SlidersToChange);
				
				
			}
		}else if(automateSliderChange){
			// Filter sliders larger than the changedIndex	
			List<int> SlidersToChange	= GetSliders(oldValues,changedVertexIndex, AddCheck);
			
			if(!SlidersToChange.Contains(lastChangedVertexIndex)){
				// An empty list throws here when every other side is already full.
				SlidersToChange.RemoveAll(i => i != SlidersToChange[0]);
			}else{
				SlidersToChange.RemoveAll(i => i != lastChangedVertexIndex);
			}
			
			Add(RPsAccumMax-RPsAccumReal , ref oldValues ,ref SlidersToChange);
		}

		inner.SetSideValues(oldValues);
	}
	
	//usable in GetSliders
	private bool WithdrawCheck(float val){
		return val > 0;
	}
	
	private bool AddCheck(float val){
		return val < maxValuePerLine;
	}
	
	//Filters sliders on a bool param
	private List<int> GetSliders(float[] slidersValue,int index,CheckFunc func)
	{
		List<int> indexFound = new List<int>();
		
		for(int i = 0;i< slidersValue.Length;++i)
		{
			if(i==index) continue; //Skip actual changed vertex.
			if(func(slidersValue[i])){//Is a Check greater than 0 for instance
				indexFound.Add(i);
			}
		}
		
		return indexFound;
	}
	
	//Removes value stored in sliders Value array.
	private void Withdraw(float diffRPs,ref float[] slidersValue,ref List<int> slidersIndex)
	{
		//how much to withdraw from each slider
		float RPsXSlider =  diffRPs / slidersIndex.Count;
		
		float withdrawalsMissed = 0;
 
		//Process each slider possible to withdraw
		for(int i=slidersIndex.Count; --i >= 0;){
			//saving actual val
			float oldVal = slidersValue[slidersIndex[i]];
			//if withdraw is near to become negative. Then that slider withdraws to zero.
			if(oldVal < RPsXSlider ){
				withdrawalsMissed += RPsXSlider - oldVal;
				slidersValue[slidersIndex[i]] = 0;
				slidersIndex.RemoveAt(i);
			}else{
				slidersValue[slidersIndex[i]] = oldVal - RPsXSlider;
			}
		}
		//Recursive for withdraw missed to sliders that can handle withdrawls
		if(withdrawalsMissed > 0){
			Withdraw(withdrawalsMissed,ref slidersValue,ref slidersIndex);
		}
	}
	
	//Adds value to sliders Values array.
	private void Add(float diffRPs,ref float[] slidersValue,ref List<int> slidersIndex)
	{
		//how much to add from each slider
		float RPsXSlider =  diffRPs / slidersIndex.Count;
		
		float addsMissed = 0;
 
		//Process each slider possible to add
		for(int i=slidersIndex.Count; --i >= 0;){
			//saving actual val
			float oldVal = slidersValue[slidersIndex[i]];
			//if Addition is near to become over than 1. Then that slider adds to 1.
			if(oldVal + RPsXSlider > maxValuePerLine){
				addsMissed += (oldVal + RPsXSlider) - maxValuePerLine;
				slidersValue[slidersIndex[i]] = maxValuePerLine;
				slidersIndex.RemoveAt(i);
			}else{
				slidersValue[slidersIndex[i]] = oldVal + RPsXSlider;
			}
		}
		//Recursive for additions missed to sliders that can handle additions
		if(addsMissed > 0){
			Add(addsMissed,ref slidersValue,ref slidersIndex);
		}
	}
	
    
	public void _asd(object o)
    {
        Debug.Log(o + "\n");
    }
}
