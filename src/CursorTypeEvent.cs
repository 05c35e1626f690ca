/*
 * Serializable UnityEvent subclass carrying a ViewerView.CursorType value, so Unity can show it in
 * the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class CursorTypeEvent : UnityEvent<ViewerView.CursorType> { }
