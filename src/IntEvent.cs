/*
 * Serializable UnityEvent subclass carrying an int, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class IntEvent : UnityEvent<int> { }
