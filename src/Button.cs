/*
 * Callback type that takes a single untyped object argument.
 */
using GameCore;
using UnityEngine;
using UnityEngine.Rendering;

public delegate void ButtonCallback(object param);
