/*
 * Runs a modal dialog that edits only the ordered transform steps of a CrsConversion. ShowPanel
 * works on a separate CrsConversion filled through CopyTo. It lists that conversion's steps as
 * editable rows and refills a palette of read-only rows that can be dragged in. OnOK rebuilds the
 * steps from the rows in their on-screen order and passes the conversion to the callback only if
 * every row parses, while OnCancel passes null. Both first restore the Enabler to Ready and hide
 * the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Assets.SurveyViewer.View
{
    public class CrsEditTransformStepsUI : MonoBehaviour
    {
        public GameObject panelCrsUi;
        public Enabler enabler;

        public ReorderableList listTransforms;
        public ReorderableList listAvailableTransforms;

        class ObjectOptionData : Dropdown.OptionData
        {
            public object Obj { get; set; }
            public ObjectOptionData(string title, object obj) : base(title)
            {
                Obj = obj;
            }
        }

        CrsConversionDelegateVoid onOK;
        /// <summary>
        /// The conversion under edit; a different instance from the ShowPanel argument, read by
        /// LoadTransforms and rewritten by GetTransformFromControls.
        /// </summary>
        CrsConversion conversionToEdit;

        public void ShowPanel( CrsConversion conversionToEdit, CrsConversionDelegateVoid onOK)
        {
            this.onOK = onOK;
            this.conversionToEdit = new CrsConversion();
            conversionToEdit.CopyTo(this.conversionToEdit);
            // Dialog mode is set here and undone by OnOK (on success) and OnCancel; the panel is
            // then moved to last sibling so Unity UI draws it on top.
            enabler.EnableAction(Enabler.Thing.Dialog);
            panelCrsUi.SetActive(true);
            panelCrsUi.transform.SetAsLastSibling();
            PopulateDialog();
        }

        void PopulateDialog()
        {
            LoadTransforms();
            LoadPalette();
        }

        void LoadPalette()
        {
            // Old palette rows are destroyed before new ones are added so repeated shows do not
            // stack them; Unity carries out the destroy at the end of the frame.
            foreach (var item in listAvailableTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                GameObject.Destroy(item.gameObject);
            }

            // One read-only row per step kind, in the order translate, scale, rotate X, Y, Z,
            // matrix, Euler; OnTransformAdded makes a dragged row editable.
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

           // There is no native case here: every step of the conversion gets a row, in stored
           // order, except a step type with no case below, which gets none.
           foreach (var transformStep in conversionToEdit.TransformSteps)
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
                        // Rows in this list hold the step's values and are editable; GetStep reads
                        // them back on OK.
                        _go.GetComponent<CrsTransformStepUi>().SetStep(transformStep);
                        _go.GetComponent<CrsTransformStepUi>().IsEditable = true;
                    }
                }
        }
        private bool GetTransformFromControls()
        {
            // Steps are cleared and rebuilt from the rows in hierarchy order, which follows the
            // user's reordering. If a row's GetStep returns null, a message is shown and false is
            // returned with the list only partly rebuilt; the panel stays open and the next OK
            // starts over.
            conversionToEdit.TransformSteps.Clear();
            foreach (var item in listTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                var step = item.GetStep();
                if (step == null)
                {
                    InfoPanel.ShowMessage("Invalid text in transform step", 5, false);
                    return false;
                }
                conversionToEdit.TransformSteps.Add(step);
            }
            return true;
        }

        public void OnTransformAdded(ReorderableList.ReorderableListEventStruct item)
        {
            // The dropped row becomes editable so a row taken from the read-only palette can be
            // filled in.
            item.DroppedObject.GetComponent<CrsTransformStepUi>().IsEditable = true;
            Debug.Log("Item added to index " + item.ToIndex);
        }

        public void OnTransformDropped(ReorderableList.ReorderableListEventStruct item)
        {
            // A null ToList means the row was dropped outside any list; destroying it takes it out
            // of the steps.
            if (item.ToList == null)
            {
                GameObject.Destroy(item.DroppedObject);
            }
        }

        public void OnOK()
        {
            // The panel closes and the callback runs only after every row has been read; on
            // failure the dialog stays open.
            if (GetTransformFromControls())
            {
                enabler.EnableAction(Enabler.Thing.Ready);
                panelCrsUi.SetActive(false);
                onOK(conversionToEdit);
            }
        }

        public void OnCancel()
        {
            enabler.EnableAction(Enabler.Thing.Ready);
            panelCrsUi.SetActive(false);
            // Cancel uses the same callback with null, so the receiver must treat null as cancel.
            onOK(null);
        }

    }
}
