/*
 * Once a collider carrying a PlayerInventory enters the trigger, runs each TimedAction in array
 * order on a coroutine, waiting that entry's delay before invoking its event. The triggered flag
 * makes later entries ignored, so the sequence plays at most once per component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace ZenFulcrum.EmbeddedBrowser
{
    /// <summary>
    /// Runs a set of actions after some delay.
    /// Runs them once, when the trigger is hit
    /// </summary>
    public class ActionTimer : MonoBehaviour
    {
        public TimedAction[] thingsToDo;

        /// <summary>
        /// Set before the coroutine starts, so a second entry in the same frame is also ignored.
        /// </summary>
        private bool triggered = false;

        public void OnTriggerEnter(Collider other)
        {
            if (triggered)
            {
                return;
            }
            if (!other.GetComponent<PlayerInventory>())
            {
                return;
            }

            //if we get here, run the things
            triggered = true;
            StartCoroutine(DoThings());
        }

        private IEnumerator DoThings()
        {
            for (int idx = 0; idx < thingsToDo.Length; idx++)
            {
                var curAction = thingsToDo[idx];
                // Delays add up because each wait starts after the previous action ran; with
                // delays 2 and 3, the actions fire at 2 s and at 5 s of scaled time.
                yield return new WaitForSeconds(curAction.delay);
                curAction.action.Invoke();
            }

        }

        [System.Serializable]
        public class TimedAction
        {
            public float delay;
            public UnityEvent action;
        }
    }
}
