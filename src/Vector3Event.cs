/*
 * Serializable UnityEvent subclass carrying a Vector3, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class Vector3Event : UnityEvent<Vector3> { }
