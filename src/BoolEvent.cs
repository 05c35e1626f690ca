/*
 * Serializable UnityEvent subclass carrying a bool, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class BoolEvent : UnityEvent<bool> { }
