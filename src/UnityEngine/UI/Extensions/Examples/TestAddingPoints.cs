/*
 * Appends a point typed into two text fields to a UILineRenderer, or empties it; each change
 * builds a new point array and assigns it back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI.Extensions.Examples
{
    public class TestAddingPoints : MonoBehaviour
    {
		public UILineRenderer LineRenderer;

		public Text XValue;
		public Text YValue;

		public void AddNewPoint(){
			// float.Parse throws if either field does not hold a number.
			Vector2 newPoint = new Vector2 () {x = float.Parse(XValue.text), y = float.Parse(YValue.text)};
			//Or use a list for easier manipulation and conversion
			List<Vector2> tempList = new List<Vector2> (LineRenderer.Points);
			tempList.Add (newPoint);
			LineRenderer.Points = tempList.ToArray ();
		}

		public void ClearPoints(){
			LineRenderer.Points = new Vector2[0];
		}
    }
}
