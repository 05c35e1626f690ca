/*
 * Runs a modal dialog for editing a coordinate reference system: its title, notes, length unit and
 * ordered list of transform steps. ShowPanel takes a separate Crs instance and fills the controls
 * from it. The user drags read-only rows from a palette into the editable list, reorders them
 * there, or drags them out. OnOK reads the controls back into that instance, validates them and
 * passes it to the callback, while OnCancel passes null; both first return the Enabler to Ready
 * and hide the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Assets.SurveyViewer.View
{
    public class CrsEditCrsAndTransformUI : MonoBehaviour
    {
        public InputField inputCrsTitle;
        public InputField inputCrsNotes;
        public Dropdown dropdownUnits;
        public Text textBaseCrs;
        public GameObject panelCrsUi;
        public Enabler enabler;

        public ReorderableList listTransforms;
        public Text textNone;
        public Scrollbar scrollbarListTransforms;
        public ReorderableList listAvailableTransforms;

        /// <summary>
        /// Dropdown option that carries the LengthUnit value itself, so reading the choice back
        /// does not depend on the displayed text.
        /// </summary>
        class ObjectOptionData : Dropdown.OptionData
        {
            public object Obj { get; set; }
            public ObjectOptionData(string title, object obj) : base(title)
            {
                Obj = obj;
            }
        }

        CrsDelegateVoid onOK;
        /// <summary>
        /// The Crs being edited; it is a different instance from the ShowPanel argument, and every
        /// Load and Get method works on it.
        /// </summary>
        Crs crsToEdit;

        public void ShowPanel(Crs crsToEdit, CrsDelegateVoid onOK)
        {
            this.onOK = onOK;
            // The dialog fills a new Crs through CopyTo and uses only that instance from here on,
            // never the argument.
            this.crsToEdit = new Crs();
            crsToEdit.CopyTo(ref this.crsToEdit);
            // Dialog mode is set here and undone by OnOK (on success) and OnCancel; moving the
            // panel to last sibling makes Unity UI draw it above its siblings.
            enabler.EnableAction(Enabler.Thing.Dialog);
            panelCrsUi.SetActive(true);
            panelCrsUi.transform.SetAsLastSibling();
            PopulateDialog();
        }

        void PopulateDialog()
        {
            LoadCrs();
            LoadTransforms();
            LoadPalette();
        }

        void LoadUnits()
        {
            // Options are rebuilt on every show, so repeated openings do not pile up duplicates.
            dropdownUnits.ClearOptions();
            ObjectOptionData option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.metre), LengthUnit.metre);
            dropdownUnits.options.Add(option);
            option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.millimetre), LengthUnit.millimetre);
            dropdownUnits.options.Add(option);
            option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.foot), LengthUnit.foot);
            dropdownUnits.options.Add(option);
            option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.inches), LengthUnit.inches);
            dropdownUnits.options.Add(option);
            option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.undefined), LengthUnit.undefined);
            dropdownUnits.options.Add(option);
            // These indexes must match the order the options were added: metre 0, millimetre 1,
            // foot 2, inches 3, undefined 4. A Crs in foot selects index 2, and any unit not
            // tested here falls through to index 4.
            if (crsToEdit.Unit == LengthUnit.metre)
            {
                dropdownUnits.value = 0;
            }
            else if (crsToEdit.Unit == LengthUnit.millimetre)
            {
                dropdownUnits.value = 1;
            }
            else if (crsToEdit.Unit == LengthUnit.foot)
            {
                dropdownUnits.value = 2;
            }
            else if (crsToEdit.Unit == LengthUnit.inches)
            {
                dropdownUnits.value = 3;
            }
            else
            {
                dropdownUnits.value = 4;
            }
            // The options were added to the list directly, so the caption is refreshed here to
            // show the selected entry.
            dropdownUnits.RefreshShownValue();
        }

        void LoadCrs()
        {
            inputCrsTitle.text = crsToEdit.Title;
            inputCrsNotes.text = crsToEdit.Notes;

            LoadUnits();

            // IsNative is checked first, so a native Crs shows "None (Native CRS)" even when it
            // has a Parent; plain "None" means not native and without a parent.
            if (crsToEdit.IsNative)
            {
                textBaseCrs.text = "None (Native CRS)";
            }
            else if (crsToEdit.Parent != null)
            {
                textBaseCrs.text = crsToEdit.Parent.Title;
            }
            else
            {
                textBaseCrs.text = "None";
            }
        }

        void LoadPalette()
        {
            // Old palette rows are destroyed before new ones are added so repeated shows do not
            // stack them; Unity carries out the destroy at the end of the frame.
            foreach (var item in listAvailableTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                GameObject.Destroy(item.gameObject);
            }

            // The palette always holds one read-only row per step kind, in the order translate,
            // scale, rotate X, Y, Z, matrix, Euler; OnTransformAdded makes a dragged row editable.
            // SetParent with false keeps each prefab's local layout instead of its world position.
            GameObject _goT = Instantiate(Resources.Load("PanelTransformListItemTranslate")) as GameObject;
            _goT.transform.SetParent(listAvailableTransforms.Content, false);
            _goT.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goS = Instantiate(Resources.Load("PanelTransformListItemScale")) as GameObject;
            _goS.transform.SetParent(listAvailableTransforms.Content, false);
            _goS.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goX = Instantiate(Resources.Load("PanelTransformListItemRotateX")) as GameObject;
            _goX.transform.SetParent(listAvailableTransforms.Content, false);
            _goX.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goY = Instantiate(Resources.Load("PanelTransformListItemRotateY")) as GameObject;
            _goY.transform.SetParent(listAvailableTransforms.Content, false);
            _goY.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goZ = Instantiate(Resources.Load("PanelTransformListItemRotateZ")) as GameObject;
            _goZ.transform.SetParent(listAvailableTransforms.Content, false);
            _goZ.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goM = Instantiate(Resources.Load("PanelTransformListItemMatrix")) as GameObject;
            _goM.transform.SetParent(listAvailableTransforms.Content, false);
            _goM.GetComponent<CrsTransformStepUi>().IsEditable = false;
            GameObject _goE = Instantiate(Resources.Load("PanelTransformListItemEuler")) as GameObject;
            _goE.transform.SetParent(listAvailableTransforms.Content, false);
            _goE.GetComponent<CrsTransformStepUi>().IsEditable = false;
        }

        void LoadTransforms()
        {
            foreach (var item in listTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                GameObject.Destroy(item.gameObject);
            }

            // A native Crs has no steps to show, so the list and its scrollbar are hidden and the
            // "None" label is shown.
            if (crsToEdit.IsNative)
            {
                listTransforms.gameObject.SetActive(false);
                textNone.gameObject.SetActive(true);
                scrollbarListTransforms.gameObject.SetActive(false);
            }
            else
            {
                listTransforms.gameObject.SetActive(true);
                scrollbarListTransforms.gameObject.SetActive(true);
                textNone.gameObject.SetActive(false);
                // One row per step, in stored order, so the list's child order matches the
                // conversion's step order; a step type with no case here gets no row.
                foreach (var transformStep in crsToEdit.Conversion.TransformSteps)
                {
                    GameObject _go = null;
                    switch (transformStep.Type)
                    {
                        case TransformStepType.RotateAboutX:
                            _go = Instantiate(Resources.Load("PanelTransformListItemRotateX")) as GameObject;
                            break;
                        case TransformStepType.RotateAboutY:
                            _go = Instantiate(Resources.Load("PanelTransformListItemRotateY")) as GameObject;
                            break;
                        case TransformStepType.RotateAboutZ:
                            _go = Instantiate(Resources.Load("PanelTransformListItemRotateZ")) as GameObject;
                            break;
                        case TransformStepType.Scale:
                            _go = Instantiate(Resources.Load("PanelTransformListItemScale")) as GameObject;
                            break;
                        case TransformStepType.Translate:
                            _go = Instantiate(Resources.Load("PanelTransformListItemTranslate")) as GameObject;
                            break;
                        case TransformStepType.Matrix:
                            _go = Instantiate(Resources.Load("PanelTransformListItemMatrix")) as GameObject;
                            break;
                        case TransformStepType.EulerXYZRightHanded:
                            _go = Instantiate(Resources.Load("PanelTransformListItemEuler")) as GameObject;
                            break;
                        default:
                            break;
                    }
                    if (_go != null)
                    {
                        _go.transform.SetParent(listTransforms.Content, false);
                        // Rows in this list hold the step's values and are editable, unlike
                        // palette rows; GetStep reads them back on OK.
                        _go.GetComponent<CrsTransformStepUi>().SetStep(transformStep);
                        _go.GetComponent<CrsTransformStepUi>().IsEditable = true;
                    }
                }
            }
        }
        private bool GetCrsAndTransformFromControls()
        {
            // The cast holds because LoadUnits fills the dropdown only with ObjectOptionData.
            var selectedUnits = (ObjectOptionData)dropdownUnits.options[dropdownUnits.value];
            if (selectedUnits != null)
            {
                crsToEdit.Unit = (LengthUnit)(selectedUnits.Obj);
            }
            else
            {
                InfoPanel.ShowMessage("Please select a Unit", 5, false);
                return false;
            }

            // Fields are written into crsToEdit as they are checked, so a false return can leave
            // it partly updated; the panel stays open and the next OK rewrites every field.
            crsToEdit.Title = inputCrsTitle.text;
            if (crsToEdit.Title == "")
            {
                InfoPanel.ShowMessage("Please enter a title", 5, false);
                return false;
            }
            crsToEdit.Notes = inputCrsNotes.text;

            // Steps are rebuilt from scratch in the rows' hierarchy order, which follows the
            // user's reordering. A row whose GetStep returns null stops the rebuild with a message
            // and false, leaving only the steps read so far until the next OK clears them again.
            crsToEdit.Conversion.TransformSteps.Clear();
            foreach (var item in listTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                var step = item.GetStep();
                if (step == null)
                {
                    InfoPanel.ShowMessage("Invalid text in transform step", 5, false);
                    return false;
                }
                crsToEdit.Conversion.TransformSteps.Add(step);
            }
            return true;
        }

        public void OnTransformAdded(ReorderableList.ReorderableListEventStruct item)
        {
            // Makes the dropped row editable, so a row dragged in from the read-only palette can
            // be filled in.
            item.DroppedObject.GetComponent<CrsTransformStepUi>().IsEditable = true;
            Debug.Log("Item added to index " + item.ToIndex);
        }

        public void OnTransformDropped(ReorderableList.ReorderableListEventStruct item)
        {
            // A null ToList means the row was dropped outside any list; destroying it takes it out
            // of the transform list.
            if (item.ToList == null)
            {
                GameObject.Destroy(item.DroppedObject);
            }
        }
        
        public void OnOK()
        {
            // The panel closes and the callback runs only when every control read succeeds;
            // otherwise the message already shown stays and so does the dialog.
            if (GetCrsAndTransformFromControls())
            {
                enabler.EnableAction(Enabler.Thing.Ready);
                panelCrsUi.SetActive(false);
                onOK(crsToEdit);
            }
        }

        public void OnCancel()
        {
            enabler.EnableAction(Enabler.Thing.Ready);
            panelCrsUi.SetActive(false);
            // Cancel reports through the same callback with null, so the receiver must treat null
            // as no change.
            onOK(null);
        }

    }
}
