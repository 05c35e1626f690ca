/*
 * Lets the user pick two points on a loaded model and shows their coordinates, their difference
 * and the straight-line distance between them. While the panel is open, Update turns a left click
 * with P held into a raycast against the Models layer. The first hit fills the first point and the
 * second hit fills the second, and each hit places a draggable gizmo whose OnMove events feed
 * edits back through SetFirstPoint and SetSecondPoint. Points are kept in native CRS coordinates,
 * and UpdateValues turns them into text in the current CRS and the chosen display unit. Hub
 * messages redraw everything on a CRS change, close the panel when a model is loaded or unloaded,
 * and keep the units dropdown in step.
 */
using Assets.SurveyViewer.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PubSub;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class MeasureDistanceUI : MonoBehaviour
{
	public ViewerView ViewerView;
	public ViewerController ViewerController;
	public GameObject Panel;
	public InputField TextFirstPoint;
	public InputField TextDifference;
	public InputField TextDistance;

	/// <summary>
	/// Picked points in native CRS coordinates. Vector3.positiveInfinity marks a point that has not
	/// been picked yet, and the code tests only the x component against it.
	/// </summary>
	Vector3 firstPoint;
	Vector3 secondPoint;
	/// <summary>
	/// Surface directions at each point, also in native coordinates, taken from the gizmo's forward
	/// axis so the gizmo can be re-aimed after a CRS change.
	/// </summary>
	Vector3 firstPointNormal;
	Vector3 secondPointNormal;
	GameObject FirstPointGizmo;
	GameObject SecondPointGizmo;
	/// <summary>
	/// Indicator that follows the surface while picking. It is tinted with the colour of the point
	/// that the next click will set.
	/// </summary>
	GameObject SurfacePointer;

	public Color FirstPointColour;
	public Color SecondPointColour;

    public Text LabelFirstPoint;
    public Dropdown dropdownUnits;

    // Use this for initialization
    void Start()
    {
		// Both points start unpicked, so the first P+click goes to the first point.
		firstPoint = Vector3.positiveInfinity;
		secondPoint = Vector3.positiveInfinity;

		FirstPointGizmo = Instantiate(Resources.Load("SurfacePointGizmo")) as GameObject;
		SecondPointGizmo = Instantiate(Resources.Load("SurfacePointGizmo")) as GameObject;
		SurfacePointer = Instantiate(Resources.Load("SurfacePointIndicator")) as GameObject;
		SurfacePointer.GetComponent<SurfacePointIndicator>().SetColour(FirstPointColour);
		SurfacePointer.SetActive(true);
		// Only child renderers named Cylinder take the point colour, which tells the two identical
		// gizmo prefabs apart.
		foreach (Renderer renderer in FirstPointGizmo.GetComponentsInChildren<Renderer>())
		{
			if (renderer.name == "Cylinder")
			{
				renderer.material.color = FirstPointColour;
			}
		}
		foreach (Renderer renderer in SecondPointGizmo.GetComponentsInChildren<Renderer>())
		{
			if (renderer.name == "Cylinder")
			{
				renderer.material.color = SecondPointColour;
			}
		}
		LabelFirstPoint.color = FirstPointColour;

		// Dragging a gizmo rewrites the stored point and normal and refreshes the read-outs.
		FirstPointGizmo.GetComponent<GizmoNormalPoint>().OnMove.AddListener(SetFirstPoint);
		SecondPointGizmo.GetComponent<GizmoNormalPoint>().OnMove.AddListener(SetSecondPoint);

        // A CRS change alters how native points map to the scene and to current coordinates, so
        // both the text and the gizmo placement are recomputed.
        Hub.Default.Subscribe<CrsHasBeenAppliedToView>(this, msg =>
        {
            UpdateValues();
            UpdateGizmoPositions();
        });

        Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(this, msg =>
        {
            Close();
        });
        // Units chosen elsewhere only move this dropdown's selection here. The shown values are
        // recomputed the next time UpdateValues runs.
        Hub.Default.Subscribe<DisplayUnitsHaveChanged>(this, msg =>
        {
            SelectUnit(msg.Unit);
        });
    }

	/// <summary>
	/// Called by the first gizmo's OnMove. It converts the gizmo's scene position and forward axis
	/// into native coordinates before updating the text.
	/// </summary>
	public void SetFirstPoint(Transform transform)
	{
		firstPoint = CrsConverter.UnityToNativeCrsPoint(transform.position);
		firstPointNormal = CrsConverter.UnityToNativeCrsDirection(transform.forward); 
		UpdateValues();
	}

	public void SetSecondPoint(Transform transform)
	{
		secondPoint = CrsConverter.UnityToNativeCrsPoint(transform.position);
		secondPointNormal = CrsConverter.UnityToNativeCrsDirection(transform.forward);
		UpdateValues();
	}

	/// <summary>
	/// Inverse of the pickers: converts the stored native points and normals back to scene space.
	/// Hidden gizmos are skipped, since their stored point may still be the unpicked marker.
	/// </summary>
	void UpdateGizmoPositions()
	{
		if (FirstPointGizmo.activeSelf)
		{
			FirstPointGizmo.transform.position = CrsConverter.NativeCrsToUnityPoint(firstPoint);
			FirstPointGizmo.transform.forward = CrsConverter.NativeCrsToUnityDirection(firstPointNormal);
		}

		if (SecondPointGizmo.activeSelf)
		{
			SecondPointGizmo.transform.position = CrsConverter.NativeCrsToUnityPoint(secondPoint);
			SecondPointGizmo.transform.forward = CrsConverter.NativeCrsToUnityDirection(secondPointNormal);
		}

	}

    // Update is called once per frame
    void Update()
    {
		if (Panel.activeSelf)
		{
			if ( (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand) ) )
			{   // control or command + c
				if (Input.GetKeyDown(KeyCode.C))
				{
					CopyToClipboard();
				}
			}

			// Escape hides the panel, gizmos and pointer but leaves the picked points stored.
			if (Input.GetKey(KeyCode.Escape))
            {
                Close();
            }

            if (Input.GetMouseButtonDown(0) && IsAddPointKeyDown()) // Left mouse button
            {
                Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                // Only colliders on the Models layer are tested; objects on other layers are
                // ignored by the raycast.
                int layerMask = LayerMask.GetMask(new[] { "Models" });
				RaycastHit hit;
				if (Physics.Raycast(ray, out hit, float.MaxValue, layerMask))
				{
					// With both points unpicked, a click sets the first point and the next click
					// sets the second. Once both are set, further clicks match neither branch and
					// change nothing until ShowPanel resets them.
					if (firstPoint.x == Vector3.positiveInfinity.x)
					{
                        firstPoint = CrsConverter.UnityToNativeCrsPoint(hit.point);
						FirstPointGizmo.SetActive(true);
						FirstPointGizmo.transform.position = hit.point;
						// The gizmo faces into the surface, opposite the hit normal. Its forward
						// axis is then stored as the native normal.
						FirstPointGizmo.transform.forward = -hit.normal;
						firstPointNormal = CrsConverter.UnityToNativeCrsDirection(FirstPointGizmo.transform.forward);
						UpdateValues();

						// Show second point surface point indicator
						Destroy(SurfacePointer);
						SurfacePointer = Instantiate(Resources.Load("SurfacePointIndicator")) as GameObject;
						SurfacePointer.GetComponent<SurfacePointIndicator>().SetColour(SecondPointColour);
						SurfacePointer.SetActive(true);
						
					} 
					else if (secondPoint.x == Vector3.positiveInfinity.x)
					{
                        secondPoint = CrsConverter.UnityToNativeCrsPoint(hit.point);
						SecondPointGizmo.SetActive(true);
						SecondPointGizmo.transform.position = hit.point;
						SecondPointGizmo.transform.forward = -hit.normal;
						secondPointNormal = CrsConverter.UnityToNativeCrsDirection(SecondPointGizmo.transform.forward);
						// With both points chosen, the surface indicator is hidden until ShowPanel
						// creates a new one.
						SurfacePointer.SetActive(false);
						UpdateValues();
					}
				}
				else
				{
					// A miss leaves both points unchanged.
					InfoPanel.ShowMessage("Point not found on model, try again");
				}
            }			
		}


    }

	/// <summary>
	/// Holding P is what turns a left click into a pick; without it, Update ignores the click.
	/// </summary>
	public static bool IsAddPointKeyDown()
    {
		return Input.GetKey(KeyCode.P);
	}

	/// <summary>
	/// Fills the first-point field once the first point exists, and the difference and distance
	/// fields only once both exist. With one point picked, those two fields keep whatever text they
	/// had, which is empty after ShowPanel.
	/// </summary>
	void UpdateValues()
	{
		Crs crs = ViewerModel.Instance.CurrentCrs;
		if (firstPoint.x != Vector3.positiveInfinity.x)
		{
			// GetPointText separates coordinates with tabs, which are shown as " , " in the field.
			TextFirstPoint.text = CrsConverter.GetPointText(CrsConverter.NativeCrsToUnityPoint(firstPoint), false).Replace("\t", " , ");
		}
		
		Debug.Log($"firstPoint native {firstPoint.ToString()} secondPoint native {secondPoint.ToString()}");

		{
			if (firstPoint.x != Vector3.positiveInfinity.x && secondPoint.x != Vector3.positiveInfinity.x)
			{
				// Both ends are converted to the current CRS before subtracting, so the difference
				// runs along that CRS's axes.
				Vector3 secondPositionLocal = CrsConverter.NativeToCurrentCrsVector(secondPoint, false);
				Vector3 firstPositionLocal = CrsConverter.NativeToCurrentCrsVector(firstPoint, false);
				Debug.Log($"firstPoint current {firstPositionLocal.ToString()} secondPoint current {secondPositionLocal.ToString()}");
				Vector3 difference = secondPositionLocal - firstPositionLocal;

				// Feet-and-inches text is used only when the CRS has a defined unit. Otherwise the
				// numeric branch runs with the chosen display unit.
				if (Persistence.Instance.Settings.DisplayUnits == LengthUnit.footInches && crs.Unit != LengthUnit.undefined)
				{
					TextDifference.text = string.Format("{0:0.000} , {1:0.000} , {2:0.000}", 
						CrsConverter.FloatFeetToFeetInchesString(CrsConverter.ConvertUnit(crs.Unit, LengthUnit.footInches, difference.x)),
						CrsConverter.FloatFeetToFeetInchesString(CrsConverter.ConvertUnit(crs.Unit, LengthUnit.footInches, difference.y)),
						CrsConverter.FloatFeetToFeetInchesString(CrsConverter.ConvertUnit(crs.Unit, LengthUnit.footInches, difference.z)));
					// Distance is the Euclidean length between the converted ends, recomputed here
					// rather than taken from difference. For example, ends (0,0,0) and (3,4,0)
					// give 5 in the CRS unit, which is converted to feet and then written as feet
					// and inches.
					TextDistance.text = CrsConverter.FloatFeetToFeetInchesString(CrsConverter.ConvertUnit(crs.Unit, LengthUnit.footInches, Vector3.Distance(CrsConverter.NativeToCurrentCrsVector(firstPoint, false), CrsConverter.NativeToCurrentCrsVector(secondPoint, false))));
				}
				else
				{
					TextDifference.text = string.Format("{0:0.000} , {1:0.000} , {2:0.000}",
						CrsConverter.ConvertUnit(crs.Unit, Persistence.Instance.Settings.DisplayUnits, difference.x),
						CrsConverter.ConvertUnit(crs.Unit, Persistence.Instance.Settings.DisplayUnits, difference.y),
						CrsConverter.ConvertUnit(crs.Unit, Persistence.Instance.Settings.DisplayUnits, difference.z));
					// Numeric branch: each value is converted from the CRS unit to the display
					// unit and printed with three decimals, so a converted 2.5 shows as 2.500.
					TextDistance.text = string.Format("{0:0.000}", CrsConverter.ConvertUnit(crs.Unit, Persistence.Instance.Settings.DisplayUnits, Vector3.Distance(CrsConverter.NativeToCurrentCrsVector(firstPoint, false), CrsConverter.NativeToCurrentCrsVector(secondPoint, false))));
				}
			}
		}
	}

	/// <summary>
	/// Copies the first point, the difference and the distance to the system clipboard, in the
	/// format chosen in settings. It reads both stored points, so the output is meaningful only
	/// once both have been picked.
	/// </summary>
	public void CopyToClipboard()
	{
		switch (Persistence.Instance.Settings.ClipboardFormat)
        {
			case ViewerSettings.ClipboardFormatEnum.TabSeparated:
				// Tab-separated: the first point and the difference come from GetPointText on
				// scene positions, and the distance is the text already shown in the distance
				// field.
				GUIUtility.systemCopyBuffer = CrsConverter.GetPointText(CrsConverter.NativeCrsToUnityPoint(firstPoint), false)
					+ "\t" + CrsConverter.GetPointText(CrsConverter.NativeCrsToUnityPoint(secondPoint) - CrsConverter.NativeCrsToUnityPoint(firstPoint), false)
					+ "\t" + TextDistance.text.Replace('\t', ',');
				break;
			case ViewerSettings.ClipboardFormatEnum.CommaSeparated:
				// Culture decimal separators become "." before tabs become ",", so commas only
				// separate fields. For example, "1,5\t2,0" becomes "1.5\t2.0" and then "1.5,2.0".
				GUIUtility.systemCopyBuffer = CrsConverter.GetPointText(CrsConverter.NativeCrsToUnityPoint(firstPoint), false).Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".").Replace('\t', ',')
					+ "," + CrsConverter.GetPointText(CrsConverter.NativeCrsToUnityPoint(secondPoint) - CrsConverter.NativeCrsToUnityPoint(firstPoint), false).Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".").Replace('\t', ',')
					+ "," + TextDistance.text.Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, ".").Replace('\t', ',');
				break;
			case ViewerSettings.ClipboardFormatEnum.JSON:
				// JSON recomputes every number in the current CRS and display unit instead of
				// reusing field text, so the values are unrounded floats.
				float distance = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, Vector3.Distance(CrsConverter.NativeToCurrentCrsVector(firstPoint, false), CrsConverter.NativeToCurrentCrsVector(secondPoint, false)));
				Vector3 secondPositionLocal = CrsConverter.NativeToCurrentCrsVector(secondPoint, false);
				Vector3 firstPositionLocal = CrsConverter.NativeToCurrentCrsVector(firstPoint, false);

				Vector3 difference = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, secondPositionLocal - firstPositionLocal);
				Vector3 first = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, firstPositionLocal);
				Vector3 second = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, secondPositionLocal);
				ClipboardFormatMeasure clip = new ClipboardFormatMeasure();
				clip.CRS = ViewerModel.Instance.CurrentCrs.Title;
				// Feet-and-inches is a display format only, so the JSON floats are labelled as
				// foot.
				clip.Unit = CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits == LengthUnit.footInches ? LengthUnit.foot : Persistence.Instance.Settings.DisplayUnits);
				clip.Measurement = new Measurement()
				{
					Distance = distance,
					Difference = new float[] { difference.x, difference.y, difference.z },
					Ends = new List<float>[] { new List<float> { first.x, first.y, first.z }, new List<float> { second.x, second.y, second.z } }
				};
				GUIUtility.systemCopyBuffer = (JObject.FromObject(clip)).ToString();
				break;
		}

		InfoPanel.ShowMessage("Measurements copied to clipboard", InfoPanel.InfoType.Three, playSound:false);
	}

	/// <summary>
	/// Hides the visuals but keeps the stored points; ShowPanel is what resets them.
	/// </summary>
	public void Close()
	{
		Panel.SetActive(false);
		FirstPointGizmo.SetActive(false);
		SecondPointGizmo.SetActive(false);
		SurfacePointer.SetActive(false);
	}

	/// <summary>
	/// Starts a new measurement: rebuilds the units list, clears the fields, brings the panel to
	/// the front and marks both points unpicked.
	/// </summary>
	public void ShowPanel()
	{
        LoadUnits();

        TextFirstPoint.text = "";
		TextDifference.text = "";
		TextDistance.text = "";
		Panel.SetActive(true);
        Panel.transform.SetAsLastSibling();
		firstPoint = Vector3.positiveInfinity;
		secondPoint = Vector3.positiveInfinity;

		// Before Start has run, the indicator does not exist yet. Otherwise it is replaced by a
		// fresh one tinted for the first point.
		if (SurfacePointer != null)
		{
			Destroy(SurfacePointer);
			SurfacePointer = Instantiate(Resources.Load("SurfacePointIndicator")) as GameObject;
			SurfacePointer.GetComponent<SurfacePointIndicator>().SetColour(FirstPointColour);
			SurfacePointer.SetActive(true);
		}

        // The unit choice is hidden when the CRS has no defined unit.
        dropdownUnits.gameObject.SetActive(ViewerModel.Instance.CurrentCrs.Unit != LengthUnit.undefined);
    }

    /// <summary>
    /// Dropdown option that also carries the value it stands for, which OnUnitSelected reads back.
    /// </summary>
    private class ObjectOptionData : Dropdown.OptionData
    {
        public ObjectOptionData(string title, object obj) : base(title)
        {
            Obj = obj;
        }

        public object Obj { get; set; }
    }
    #region Dropdown units
    /// <summary>
    /// Saves the chosen unit, announces it through Hub and refreshes this panel's values. Options
    /// that are not ObjectOptionData are ignored.
    /// </summary>
    public void OnUnitSelected(int item)
    {
        ObjectOptionData selected = dropdownUnits.options[item] as ObjectOptionData;

        if (selected != null)
        {
            Persistence.Instance.Settings.DisplayUnits = (LengthUnit)selected.Obj;

            Hub.Default.Publish(new DisplayUnitsHaveChanged() { Unit = (LengthUnit)selected.Obj });
            UpdateValues();
        }
    }

    /// <summary>
    /// The order in which options are added here fixes the indices that SelectUnit uses.
    /// </summary>
    void LoadUnits()
    {
        dropdownUnits.ClearOptions();

        LengthUnit currentUnit = Persistence.Instance.Settings.DisplayUnits;

        ObjectOptionData option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.metre), LengthUnit.metre);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.millimetre), LengthUnit.millimetre);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.foot), LengthUnit.foot);
        dropdownUnits.options.Add(option);
        
        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.inches), LengthUnit.inches);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.footInches), LengthUnit.footInches);
        dropdownUnits.options.Add(option);

        SelectUnit(currentUnit);
    }

    /// <summary>
    /// Maps a unit to its index in LoadUnits' order: metre 0, millimetre 1, foot 2, inches 3,
    /// footInches 4. Any other unit leaves the selection as it was, and nothing happens before
    /// LoadUnits has filled the list.
    /// </summary>
    void SelectUnit(LengthUnit unit)
    {

        if (dropdownUnits.options.Count > 0)
        {
            if (unit == LengthUnit.metre) { dropdownUnits.value = 0; }
            if (unit == LengthUnit.millimetre) { dropdownUnits.value = 1; }
            if (unit == LengthUnit.foot) { dropdownUnits.value = 2; }
            if (unit == LengthUnit.inches) { dropdownUnits.value = 3; }
            if (unit == LengthUnit.footInches) { dropdownUnits.value = 4; }
            dropdownUnits.RefreshShownValue();
        }
    }

    #endregion
}
