/*
 * Serializable UnityEvent subclass carrying a Plane, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class PlaneEvent : UnityEvent<Plane> { }
