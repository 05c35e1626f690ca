/*
 * Serializable UnityEvent subclass carrying an Annotation, so Unity can show it in the Inspector.
 */
using UnityEngine;
using UnityEngine.Events;

[System.Serializable] public class AnnotationEvent : UnityEvent<Annotation> { }
