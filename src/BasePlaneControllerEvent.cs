/*
 * Serializable UnityEvent subclass carrying a BasePlaneController, so Unity can show it in the
 * Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class BasePlaneControllerEvent : UnityEvent<BasePlaneController> { }
