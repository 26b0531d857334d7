/*
 * Snaps a screen-space point onto registered GameObjects whose projected screen positions fall
 * inside a snap zone of 30 millimetres converted to pixels. A single lazily created instance holds
 * the candidate list, which SetSnapObjects replaces. GetClosestObject and FindSnapPoint project
 * every candidate through CoordinateConverter on each call and compare pixel distances.
 * FindSnapPoint also records the object it last snapped to and when, and keeps returning that
 * object for a short hold before searching again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tobii.EyeTracking;
using UnityEngine;

public class FocusedObjectsManager
{
    private static FocusedObjectsManager _instance;
    private float _sizeOfSnapZoneInMm;

    public void SetSnapObjects(IEnumerable<GameObject> snapObjects)
    {
        _snapObjects = snapObjects.ToList();
    }

    public GameObject GetClosestObject(Vector2 screenPoint, float maxDistance = 0)
    {
        // A maxDistance of zero, including the default, falls back to the snap zone radius in
        // pixels.
        if (Math.Abs(maxDistance) < float.Epsilon)
            maxDistance = SnapZoneRadius;

        var closeObjects = _snapObjects.Where(go => (screenPoint - CoordinateConverter.WorldToScreenPoint(go.transform.position)).magnitude < maxDistance);
        // Distances are compared strictly, so an object exactly at maxDistance is excluded, and
        // null is returned when nothing is close enough.
        var closestObject = closeObjects.OrderBy(go => (screenPoint - CoordinateConverter.WorldToScreenPoint(go.transform.position)).magnitude).FirstOrDefault();
        return closestObject;
    }

    private List<GameObject> _snapObjects;
    private GameObject _lastFocusedObject;
    private float _lastFocusedTime;
    private float _snapTime;
    private FocusedObjectsManager()
    {
        _sizeOfSnapZoneInMm = 30f;
        _snapObjects = new List<GameObject>();
        _snapTime = 0.2f;
    }

    public static FocusedObjectsManager Get()
    {
        if (_instance == null)
        {
            _instance = new FocusedObjectsManager();
        }
        return _instance;
    }

    private int SnapZoneRadius
    {
        get
        {
            
            var screenBounds = EyeTrackingHostStub.GetInstance().ScreenBounds;
            var displaySize = EyeTrackingHostStub.GetInstance().DisplaySize;
            if (screenBounds.IsValid && displaySize.IsValid)
            {
                // Scales the zone by screen width over display width, e.g. 30 * 1920 / 600 gives
                // 96, and the cast truncates.
                return (int)(_sizeOfSnapZoneInMm * screenBounds.Value.width / displaySize.Value.x);
            }
            // just to ensure that we have a positive non-zero value available
            return 50;
        }
    }
    public Vector2 FindSnapPoint(Vector2 point)
    {
        // Keep the focus on the same object for 0.2 sec, don't try to find a new one
        if (_lastFocusedObject != null && (Time.unscaledTime - _lastFocusedTime) < _snapTime)
        {
            var screenPoint = CoordinateConverter.WorldToScreenPoint(_lastFocusedObject.transform.position);
            return screenPoint;
        }

        var snapObjects = _snapObjects.Where(go => (point - CoordinateConverter.WorldToScreenPoint(go.transform.position)).magnitude < SnapZoneRadius).ToArray();
    
        // These are the objects within half the radius; when two or more are there, the first in
        // list order wins, not the nearest.
        var activeObjects = snapObjects.Where(go => (point - CoordinateConverter.WorldToScreenPoint(go.transform.position)).magnitude < SnapZoneRadius * 0.5).ToArray();
        if (activeObjects.Length > 1)
        {
            var focus = activeObjects[0];
            _lastFocusedObject = focus;
            _lastFocusedTime = Time.unscaledTime;
            var screenPoint = CoordinateConverter.WorldToScreenPoint(focus.transform.position);
            return screenPoint;
        }

        if (snapObjects.Length > 0)
        {
            var focus = snapObjects
                .OrderBy(go => (point - CoordinateConverter.WorldToScreenPoint(go.transform.position)).magnitude).First();

            _lastFocusedObject = focus;
            _lastFocusedTime = Time.unscaledTime;
            point = CoordinateConverter.WorldToScreenPoint(focus.transform.position);
        }
        else
        {
            // Clearing it ends any hold, so the next call searches again, and the input point is
            // returned unchanged.
            _lastFocusedObject = null;
        }
        return point;
    }
}
