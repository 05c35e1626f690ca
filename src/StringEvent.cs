/*
 * Serializable UnityEvent subclass carrying a string, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class StringEvent : UnityEvent<string> { }
