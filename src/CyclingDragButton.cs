using UnityEngine;

//This component monitors mouse drag for a game object.
//This component allows the user to adjust the Angle value of transform and it can be used for effect like rotate, arc length or anything derived from it.
//
//In the case of an Wheel
//To simulate the rotation based on mouse movement, the function OnDragging needs to be called until the mouse-click is released.
//Use the Angle value to apply the rotation to the object (through Transform.Rotate).
//The Min/Max Limits need to be applied so the rotation does not cross the desired bounds (say if the speedwheel for example isn't fully circular).
//
//There are also two convenience functions, IsDecreasing and IsIncreasing which will have a true value if the mouse is moving in the respective direction.
//
//These functions are do not do effects specific operations and thus can be used to create an array of effects (the above wheel for example).

public class CyclingDragButton : MonoBehaviour
{
    //The angle in radians. Useful when setting the Transform.Rotate value.
    float angle = 0.0f;

    //The distance of the object's position to the center.
    float dist = 0;

    //The drag delta distance.
    float delta = 0;

    //The frame delta value. Can be used to determine if the mouse is going forth or back.
    float frameDelta = 0;

    //the first angle when the object was clicked.
    float initialAngle;

    /// <summary>
    /// Guards StartDragging so a repeated call mid-drag cannot reset initialAngle and startDragPos.
    /// </summary>
    bool dragging = false;
    Vector2 startDragPos;

    public string shaderPropertyName;       // At least for aurora and wreckages

    // The limits we can clamp the value too
    float maxLimit = Mathf.PI;
    /// <summary>
    /// Starts at max = +pi, min = -pi (no forbidden arc) until limits are set through the properties.
    /// </summary>
    float minLimit = -Mathf.PI;

    public void Start(){
        Vector2 pos = new Vector2 (transform.position.x, transform.position.y);
        // Vector2.Angle with a zero vector gives 0, so the start angle is always 0 regardless of
        // position.
        angle = Vector2.Angle(Vector2.right, Vector2.zero) * Mathf.Deg2Rad;
        dist = pos.magnitude;
    }

    public bool IsIncreasing {
        get { return this.frameDelta > 0.001; }
    }

    public bool IsDecreasing {
        get { return this.frameDelta < -0.001; }
    }

    public float MinLimit{
        get{return minLimit;}
        set{minLimit = NormalizeAngle(value);}
    }

    public float MaxLimit{
        get{return maxLimit;}
        set{maxLimit = NormalizeAngle(value);}
    }

    public float DistanceToCenter{
        get{return dist;}
    }

    public float Angle{
        get{return angle;}
        // Wraps into [-pi, pi); e.g. 4 becomes 4 - 2pi, about -2.28.
        set{angle = Mathf.Repeat(value + Mathf.PI, 2 * Mathf.PI) - Mathf.PI;}
    }

    //Updates the Angle and stores the frameDelta.
    //Call to every frame while dragging.
    public void OnDragging()
    {
        Vector2 incomingPoint = GetMouseDir();
        float previousDelta = delta;
        // Signed angle between drag start and current mouse direction; the cross product's z gives
        // the turning direction.
        delta = Vector2.Angle(incomingPoint, startDragPos) * Mathf.Deg2Rad * Mathf.Sign(Vector3.Cross(startDragPos.normalized, incomingPoint.normalized).z);
        frameDelta = delta - previousDelta;

        // No mouse movement since last frame leaves the angle untouched.
        if (frameDelta == 0) { return; }

        float prevAngle = Angle;

        // Angle is measured from the value at drag start, not accumulated per frame, so rounding
        // errors do not build up.
        this.Angle = NormalizeAngle(initialAngle + delta);

        //If we have set limits and we go past them here
        //Bring it back to the closest limit
        if (IsBetween (maxLimit, minLimit)) 
        {
            // Angle landed in the forbidden arc between maxLimit and minLimit; it snaps to
            // whichever limit prevAngle was nearer.
            if (CyclingDragButton.GetDeltaAngle(prevAngle, maxLimit) < CyclingDragButton.GetDeltaAngle(minLimit, prevAngle))
            {
                //We should be applying a very small value after the limit or we'll be too far over
                this.Angle = maxLimit - 0.0000004f;
            }
            else 
            {
                // Nudged just inside the limit so IsBetween does not still report it as out of
                // range on the next frame.
                this.Angle = minLimit + 0.0000004f;
            }  
        }
    }

    /// <summary>
    /// This has to be called when the pointer starts drag on the button 
    /// </summary>
    public void StartDragging(){
        if (dragging) { return; }

        dragging = true;
        initialAngle = angle;   //We could also update this if we change the angle without dragging
        startDragPos = GetMouseDir();
    }

    /// <summary>
    /// Call if the mouse gets released
    /// </summary>
    public void EndDragging(){
        if (!dragging) { return; }

        dragging = false;
    }

    /// <summary>
    /// Determines whether the instance is being dragged or not.
    /// </summary>
    /// <returns><c>true</c> if this instance is dragging; otherwise, <c>false</c>.</returns>
    public bool IsDragging() { return this.dragging; }

    //Utility functions >>>>>>>>>>>>>>>>>>>>>>>>>>

    //Simplicity function for getting the delta angle between two angles
    //Expects all angles to be in the [-pi,+pi] range
    public static float GetDeltaAngle(float minAngle, float maxAngle)
    {
        // Measures counter-clockwise from minAngle across the wrap; e.g. from 3 to -3 gives -3 +
        // 2pi - 3, about 0.28.
        if (minAngle > maxAngle) 
        {
            return maxAngle + 2 * Mathf.PI - minAngle;
        }

        return maxAngle - minAngle;
    }

    //Normalize angle to within [-pi,+pi] rage so all functions have to deal with a specific range
    public static float NormalizeAngle(float angle)
    {
        // Corrects a single wrap only; inputs beyond 3pi in magnitude stay outside [-pi, pi].
        if (angle < -Mathf.PI)
        {
            return angle + 2*Mathf.PI;
        }
        else if(angle > Mathf.PI)
        {
            return angle - 2*Mathf.PI;
        }

        return angle;
    }

    //Returns true if the angle is on the interval of (minAngle, maxAngle) and false otherwise
    //Takes into account that the interval crosses the [-pi,+pi] junction
    public bool IsBetween(float minAngle, float maxAngle)
    {
        minAngle = NormalizeAngle (minAngle);
        maxAngle = NormalizeAngle (maxAngle);

       // Equal or reversed bounds mean the interval crosses the +-pi seam, so it is the union of
       // the two ends.
       if (minAngle > maxAngle || Mathf.Approximately(minAngle,maxAngle))
       {
           return angle < maxAngle || angle > minAngle;
       }

       return angle < maxAngle && angle > minAngle;
   }

    //Gets the direction of the mouse.
    Vector2 GetMouseDir(){ 
        // Y is flipped so 0 is the top of the screen; the vector is measured from the screen's
        // lower-left corner, not from the object.
        return new Vector2(Input.mousePosition.x,Screen.height - Input.mousePosition.y); 
    }
}
