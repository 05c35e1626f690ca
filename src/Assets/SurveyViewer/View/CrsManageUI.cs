/*
 * Manages the coordinate reference systems of a survey's models: the user picks a survey, a model
 * and a parent CRS, sees the parent's child CRSs along with CRSs from other models and orphaned
 * ones, and sees the selected child's transform steps. Each selection reloads the lists after it
 * in the order surveys, models, parents, children, transforms, since every loader reads the option
 * selected in the list before it. Edits go through CrsEditUI and CrsEditTransformStepsUI, which
 * hide this panel and call back; changed objects are edited in place and recorded in pending add,
 * change and delete lists. Upload sends those lists to the server through ApiClient, emptying them
 * as it goes.
 */
using PubSub;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;


namespace Assets.SurveyViewer.View
{
    public class CrsManageUI : MonoBehaviour
    {
        public GameObject panelCrsUi;
        public Enabler enabler;
        public QuestionUI questionUI;
        public CrsEditUI crsEditUI;
        public CrsEditTransformStepsUI crsEditTransformStepsUI;
        public Dropdown dropdownSurveys;
        public Dropdown dropdownModels;
        public Dropdown dropdownParentCrss;
        public Button buttonEditParentCrs;
        public ReorderableList listTransforms;
        public Text textNoTransform;
        public Scrollbar scrollbarTransforms;
        public Button buttonNewTransform;
        public Button buttonEditTransform;
        public Button buttonDeleteTransform;
        public Dropdown dropdownChildCrss;
        public Button buttonNewChildCrs;
        public Button buttonEditChildCrs;
        public Button buttonDeleteChildCrs;
        public Image ImageBusy;
        public Button buttonUpload;
        public Button buttonClose;

        /// <summary>
        /// Pending server work; MarkChanged puts a CRS into the change list only when it is in
        /// neither the add nor the change list, so none is listed twice there.
        /// </summary>
        readonly List<Crs> crsToDelete = new List<Crs>();
        readonly List<Crs> crsToChange = new List<Crs>();
        readonly List<Crs> crsToAdd = new List<Crs>();

        /// <summary>
        /// Dropdown option that carries the survey, model or CRS it names; a null Obj marks a
        /// header row in the child list.
        /// </summary>
        private class ObjectOptionData : Dropdown.OptionData
        {
            public object Obj { get; set; }

            public ObjectOptionData(string title, object obj) : base(title)
            {
                this.Obj = obj;
            }
        }

        public void ShowPanel()
        {
            enabler.EnableAction(Enabler.Thing.Dialog);

            panelCrsUi.SetActive(true);
            panelCrsUi.transform.SetAsLastSibling();

            // Every loader after this one returns early on an empty list above it, so with no
            // surveys all lists end up empty.
            LoadSurveysDropdown();
            LoadModelsDropdown();
            LoadParentCrss();
            LoadChildCrssDropdown();
            LoadTransforms();
        }

        #region Load Surveys/Models

        private void LoadSurveysDropdown()
        {
            // The current survey's title is preferred over the saved one; with no match index 0 is
            // chosen, and with duplicate titles the last match wins.
            string previousSelection = Persistence.Instance.Settings.LastSurvey;
            if (ViewerModel.Instance.CurrentSurvey != null)
            {
                previousSelection = ViewerModel.Instance.CurrentSurvey.Title;
            }

            dropdownSurveys.ClearOptions();
            if (ViewerModel.Instance.Surveys != null && ViewerModel.Instance.Surveys.Count > 0)
            {
                int i = 0;
                int selected = 0;
                foreach (Survey survey in ViewerModel.Instance.Surveys)
                {
                    ObjectOptionData optionData = new ObjectOptionData(survey.Title, survey);
                    dropdownSurveys.options.Add(optionData);
                    if (previousSelection == survey.Title)
                    {
                        selected = i;
                    }

                    i++;
                }

                if (dropdownSurveys.options.Count > 0)
                {
                    dropdownSurveys.value = selected;
                    dropdownSurveys.RefreshShownValue();
                }
            }
        }

        public void OnSurveySelected(int item)
        {
            // The index argument is unused; the loaders read dropdownSurveys.value directly.
            LoadModelsDropdown();
            LoadParentCrss();
            LoadChildCrssDropdown();
            LoadTransforms();
        }

        private void LoadModelsDropdown()
        {
            dropdownModels.ClearOptions();
            if (dropdownSurveys.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownSurveys.options[dropdownSurveys.value] as ObjectOptionData;
                var survey = optionData.Obj as Survey;
                string previousSelection = "";
                // The model last used for this survey, keyed by survey title, is preselected;
                // otherwise index 0.
                if (Persistence.Instance.Settings.ExistsLastSurveyModel(survey.Title))
                {
                    previousSelection = Persistence.Instance.Settings.LastSurveyModels[survey.Title];
                }

                if (survey.AssetBundles.Count > 0)
                {
                    int i = 0;
                    int selected = 0;
                    foreach (AssetBundleMeta assetBundle in survey.AssetBundles)
                    {
                        ObjectOptionData modelOption = new ObjectOptionData(assetBundle.Title, assetBundle);
                        dropdownModels.options.Add(modelOption);
                        if (previousSelection == assetBundle.Title)
                        {
                            selected = i;
                        }

                        i++;
                    }

                    if (dropdownModels.options.Count > 0)
                    {
                        dropdownModels.value = selected;
                        dropdownModels.RefreshShownValue();
                    }
                }
            }
        }

        public void OnModelSelected(int item)
        {
            LoadParentCrss();
            LoadChildCrssDropdown();
            LoadTransforms();
        }

        #endregion

        #region Load Crss

        private void LoadParentCrss()
        {
            dropdownParentCrss.ClearOptions();
            if (dropdownModels.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownModels.options[dropdownModels.value] as ObjectOptionData;
                var model = optionData.Obj as AssetBundleMeta;
                int selected = 0;
                // Every CRS of the model is listed as a possible parent, children included, and
                // the first is always selected.
                foreach (Crs crs in model.CRSs)
                {
                    ObjectOptionData crsOption = new ObjectOptionData(crs.Title, crs);
                    dropdownParentCrss.options.Add(crsOption);
                }

                if (dropdownParentCrss.options.Count > 0)
                {
                    dropdownParentCrss.value = selected;
                    dropdownParentCrss.RefreshShownValue();
                }
            }
        }

        public void OnEditParentCrsButtonPress()
        {
            if (dropdownParentCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData;
                // The editor works on its own copy; OnEditParentReturn writes the result back into
                // the object this option holds.
                crsEditUI.ShowPanel(optionData.Obj as Crs, OnEditParentReturn);
                panelCrsUi.SetActive(false);
            }
        }

        public void OnEditParentReturn(Crs editedCrs)
        {
            if (editedCrs != null)
            {
                ObjectOptionData optionData = dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                // The edited values go into the object the option holds, and the caption is
                // refreshed to the new title.
                editedCrs.CopyTo(ref crs);
                optionData.text = crs.Title;
                dropdownParentCrss.RefreshShownValue();
                MarkChanged(crs);
            }
            // The panel is shown again whether the edit was confirmed or returned null.
            panelCrsUi.SetActive(true);
        }

        public void OnParentCrsSelected(int item)
        {
            LoadChildCrssDropdown();
            LoadTransforms();
        }

        #endregion

        #region TransformSteps

        private void LoadTransforms()
        {
            // Rows from the previous selection are removed; every call rebuilds the list from the
            // selected child's conversion.
            foreach (var item in listTransforms.Content.GetComponentsInChildren<CrsTransformStepUi>())
            {
                Destroy(item.gameObject);
            }

            if (dropdownChildCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                if (optionData.Obj != null)
                {
                    var crs = optionData.Obj as Crs;
                    if (crs.Conversion != null)
                    {
                        foreach (CRSTransformStep transformStep in crs.Conversion.TransformSteps)
                        {
                            GameObject liGo = null;
                            Debug.Log("transform " + transformStep);
                            // Each step type has its own row prefab, loaded by name from
                            // Resources; a type with no case here gets no row.
                            switch (transformStep.Type)
                            {
                                case TransformStepType.RotateAboutX:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemRotateX")) as GameObject;
                                    break;

                                case TransformStepType.RotateAboutY:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemRotateY")) as GameObject;
                                    break;

                                case TransformStepType.RotateAboutZ:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemRotateZ")) as GameObject;
                                    break;

                                case TransformStepType.Scale:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemScale")) as GameObject;
                                    break;

                                case TransformStepType.Translate:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemTranslate")) as GameObject;
                                    break;

                                case TransformStepType.Matrix:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemMatrix")) as GameObject;
                                    break;

                                case TransformStepType.EulerXYZRightHanded:
                                    liGo = Instantiate(Resources.Load("PanelTransformListItemEuler")) as GameObject;
                                    break;
                            }

                            if (liGo != null)
                            {
                                liGo.transform.SetParent(listTransforms.Content, false);
                                liGo.GetComponent<CrsTransformStepUi>().SetStep(transformStep);
                                // Rows here are read-only; steps are changed through the transform
                                // editor.
                                liGo.GetComponent<CrsTransformStepUi>().IsEditable = false;
                            }
                        }
                    }
                }
            }
            // Runs even when no rows were made, so the no-transform text and the buttons follow
            // the current selection.
            EnableUi();
        }

        public void OnNewTransformButtonPress()
        {
            // Starts from an empty conversion; EnableUi enables New only when the selected row has
            // no conversion.
            crsEditTransformStepsUI.ShowPanel(new CrsConversion(), OnTransformEditReturn);
            panelCrsUi.SetActive(false);
        }

        public void OnTransformEditReturn(CrsConversion crsConversion)
        {
            // Shown first: LoadTransforms finds only the rows of an active list.
            panelCrsUi.SetActive(true);
            // A null conversion leaves the child as it was.
            if (crsConversion != null)
            {
                // A header row gives a null CRS here, and the result is then dropped.
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                if (crs != null)
                {
                    // The editor's copy has no ids, so only its steps go into the child's conversion.
                    if (crs.Conversion == null)
                    {
                        crs.Conversion = new CrsConversion();
                    }
                    // An orphaned CRS is linked by it to the chosen parent.
                    if (crs.Parent == null)
                    {
                        crs.Parent = (dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData).Obj as Crs;
                    }
                    crsConversion.CopyTo(crs.Conversion);
                    MarkChanged(crs);
                    LoadTransforms();
                }
            }
        }

        public void OnEditTransformButtonPress()
        {
            if (dropdownChildCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                if (crs != null && crs.Conversion != null)
                {
                    // Passes the child's own conversion; the result comes back through the same
                    // handler as New.
                    crsEditTransformStepsUI.ShowPanel(crs.Conversion, OnTransformEditReturn);
                    panelCrsUi.SetActive(false);
                }
            }
        }

        public void OnDeleteTransformButtonPress()
        {
            if (dropdownChildCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                if (crs != null && crs.Conversion != null)
                {
                    questionUI.ShowPanel("Delete Transform", "Are you sure you want to delete the transform of CRS: " + crs.Title, "Yes", "No", delete =>
                    {
                        if (delete)
                        {
                            // Removed locally; the server sees it when Upload sends this CRS as
                            // changed.
                            crs.Conversion = null;
                            MarkChanged(crs);
                            LoadTransforms();
                        }
                    });
                }
            }
        }

        #endregion

        #region ChildCrss

        private void LoadChildCrssDropdown()
        {
            dropdownChildCrss.ClearOptions();

            // Builds three groups in order: children whose parent id equals the selected parent's,
            // then non-local CRSs of the survey's other models under a header, then the survey's
            // orphaned CRSs under another header; a header is added only before its first entry,
            // so an empty group has none.
            if (dropdownParentCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownSurveys.options[dropdownSurveys.value] as ObjectOptionData;
                var survey = optionData.Obj as Survey;

                optionData = dropdownModels.options[dropdownModels.value] as ObjectOptionData;
                var model = optionData.Obj as AssetBundleMeta;

                optionData = dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData;
                var parentCrs = optionData.Obj as Crs;

                foreach (Crs crs in model.CRSs)
                {
                    // Matched by CrsId rather than by object, so a child is listed whenever its
                    // parent reference carries the same id.
                    if (crs.Parent != null && crs.Parent.CrsId == parentCrs.CrsId)
                    {
                        ObjectOptionData crsOption = new ObjectOptionData(crs.Title, crs);
                        dropdownChildCrss.options.Add(crsOption);
                    }
                }

                bool addedHeader = false;
                foreach (AssetBundleMeta assetBundle in survey.AssetBundles)
                {
                    if (model != assetBundle)
                    {
                        foreach (Crs crs in assetBundle.CRSs)
                        {
                            if (!crs.IsLocal)
                            {
                                if (!addedHeader)
                                {
                                    addedHeader = true;
                                    ObjectOptionData headerOption = new ObjectOptionData("--Unlinked CRSs--", null);
                                    dropdownChildCrss.options.Add(headerOption);
                                }

                                ObjectOptionData crsOption = new ObjectOptionData(crs.Title, crs);
                                dropdownChildCrss.options.Add(crsOption);
                            }
                        }
                    }
                }

                if (survey != null && survey.OrphanedCrss != null)
                {
                    addedHeader = false;
                    foreach (Crs crs in survey.OrphanedCrss)
                    {
                        if (!addedHeader)
                        {
                            addedHeader = true;
                            ObjectOptionData headerOption = new ObjectOptionData("--Orphaned CRSs--", null);
                            dropdownChildCrss.options.Add(headerOption);
                        }

                        ObjectOptionData crsOption = new ObjectOptionData(crs.Title, crs);
                        dropdownChildCrss.options.Add(crsOption);
                    }
                }

                if (dropdownChildCrss.options.Count > 0)
                {
                    // Index 0 is a header row when the parent has no children; EnableUi and the
                    // buttons treat its null Obj as no CRS.
                    dropdownChildCrss.value = 0;
                    dropdownChildCrss.RefreshShownValue();
                }
            }
        }

        public void OnChildCrsSelected(int item)
        {
            ObjectOptionData optionData = dropdownChildCrss.options[item] as ObjectOptionData;
            if (optionData.Obj == null)
            {
                //selected a header
                if (dropdownChildCrss.value < dropdownChildCrss.options.Count - 1)
                {
                    dropdownChildCrss.value = dropdownChildCrss.value + 1;
                }
            }
            else
            {
                LoadTransforms();
            }
        }

        public void OnNewChildCrsButtonPress()
        {
            if (dropdownParentCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData;
                var crs = new Crs()
                {
                    Parent = optionData.Obj as Crs,
                    IsLocal = true,
                    IsNative = false,
                    Unit = LengthUnit.metre
                };
                // The callback receives the editor's copy, not crs, so that copy is what gets
                // queued and listed; it is not added to the model's CRS list, so a reload of this
                // dropdown no longer shows it while it stays in crsToAdd.
                crsEditUI.ShowPanel(crs, newCrs =>
                {
                    panelCrsUi.SetActive(true);
                    if (newCrs != null)
                    {
                        // First in the list, among the chosen parent's children.
                        crsToAdd.Add(newCrs);
                        dropdownChildCrss.options.Insert(0, new ObjectOptionData(newCrs.Title, newCrs));
                        dropdownChildCrss.value = 0;
                        dropdownChildCrss.RefreshShownValue();
                        // Also runs EnableUi for the new selection.
                        LoadTransforms();
                    }
                });
                panelCrsUi.SetActive(false);
            }
        }

        public void OnEditChildCrsButtonPress()
        {
            if (dropdownChildCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                if (optionData.Obj != null)
                {
                    // OnEditCrsOk applies the returned copy and shows this panel again.
                    crsEditUI.ShowPanel(optionData.Obj as Crs, OnEditCrsOk);
                    panelCrsUi.SetActive(false);
                }
            }
        }

        public void OnDeleteChildCrsButtonPress()
        {
            if (dropdownChildCrss.options.Count > 0)
            {
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                if (crs != null)
                {
                    questionUI.ShowPanel("Delete CRS", "Are you sure you want to delete CRS: " + crs.Title, "Yes", "No", delete =>
                    {
                        if (delete)
                        {
                            // One not uploaded yet is only dropped.
                            if (!crsToAdd.Remove(crs))
                            {
                                crsToChange.Remove(crs);
                                crsToDelete.Add(crs);
                            }
                            // Only the option goes; the model's CRS list is unchanged, so
                            // reloading the dropdown lists the CRS again.
                            dropdownChildCrss.options.Remove(optionData);
                            // Selection returns to the first row, which may be a header.
                            dropdownChildCrss.value = 0;
                            dropdownChildCrss.RefreshShownValue();
                            LoadTransforms();
                        }
                    });
                }
            }
        }

        #endregion

        // A CRS still to be added goes up with its changes.
        private void MarkChanged(Crs crs)
        {
            // Contains compares by Equals, so a CRS already queued is not recorded again.
            if (!crsToAdd.Contains(crs) && !crsToChange.Contains(crs))
            {
                crsToChange.Add(crs);
            }
        }

        public void OnUploadChanges()
        {
            // The busy state disables the controls until SendChangesToServer finishes, after
            // success or error.
            SetPanelBusy(true);
            SendChangesToServer();
        }

        /// <summary>
        /// async void: OnUploadChanges returns at the first await, and every exception is caught
        /// inside so none escapes to the caller.
        /// </summary>
        private async void SendChangesToServer()
        {
            try
            {
                // Each CRS leaves its list as it is sent: an error drops only that one, and the rest
                // go with the next Upload.
                ObjectOptionData optionData = dropdownSurveys.options[dropdownSurveys.value] as ObjectOptionData;
                var survey = optionData.Obj as Survey;
                // Adds, then changes, then deletes, each awaited in turn; ToArray lets the loop
                // remove items from the list it walks.
                foreach (Crs crs in crsToAdd.ToArray())
                {
                    crsToAdd.Remove(crs);
                    var data = await ApiClient.Instance.AddCrs(crs, survey);
                    // The server's ids are written into the same object the dropdowns and lists
                    // hold.
                    crs.CrsId = data.CrsId;
                    if (crs.Conversion != null)
                    {
                        crs.Conversion.CrsConversionId = data.CrsConversionId;
                    }
                }
                foreach (Crs crs in crsToChange.ToArray())
                {
                    crsToChange.Remove(crs);
                    await ApiClient.Instance.UpdateCrs(crs, survey);
                }
                foreach (Crs crs in crsToDelete.ToArray())
                {
                    crsToDelete.Remove(crs);
                    await ApiClient.Instance.DeleteCrs(crs, survey);
                }
                // Shown only when all three lists were sent without an exception.
                InfoPanel.ShowMessage("CRS Updated ", 10, false);
            }
            catch (SurveyServerException e)
            {
                PopupMessageUI.ShowMessage("Error updating CRS ", ApiUtils.ReportError(e), TextMessageType.None);
            }
            catch (System.Exception e)
            {
                PopupMessageUI.ShowMessage("Error updating CRS ", e.Message, TextMessageType.None);
            }
            // Reached after either catch too, since both handlers return normally.
            SetPanelBusy(false);
        }

        public void SetPanelBusy(bool busy)
        {
            ImageBusy.gameObject.SetActive(busy);
            // EnableUi(false) still recomputes which transform controls are visible.
            EnableUi(!busy);
        }

        private void EnableUi(bool enable = true)
        {
            dropdownSurveys.enabled = enable;
            dropdownModels.enabled = enable;
            dropdownParentCrss.enabled = enable;
            buttonEditParentCrs.enabled = enable;

            // True when the selected row holds a CRS with a conversion; a header row or a child
            // without one shows the no-transform text instead.
            bool buttonsShow = false;
            if (dropdownChildCrss.options.Count > 0)
            {
                var optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var crs = optionData.Obj as Crs;
                if (crs != null && crs.Conversion != null)
                {
                    buttonsShow = true;
                }
            }
            listTransforms.enabled = enable;
            listTransforms.gameObject.SetActive(buttonsShow);

            scrollbarTransforms.gameObject.SetActive(buttonsShow);
            textNoTransform.gameObject.SetActive(!buttonsShow);

            buttonDeleteTransform.enabled = enable && buttonsShow;
            // New needs a selected row without a conversion and at least one parent; a header row
            // also qualifies, and the return handler then ignores the result.
            buttonNewTransform.enabled = enable && !buttonsShow && dropdownChildCrss.options.Count > 0 && dropdownParentCrss.options.Count > 0;
            buttonEditTransform.enabled = enable && buttonsShow;

            dropdownChildCrss.enabled = enable;
            // Edit and delete depend only on the row count; their handlers skip header rows
            // themselves.
            buttonDeleteChildCrs.enabled = enable && dropdownChildCrss.options.Count > 0;
            buttonNewChildCrs.enabled = enable;
            buttonEditChildCrs.enabled = enable && dropdownChildCrss.options.Count > 0;
            buttonUpload.enabled = enable;
            buttonClose.enabled = enable;
            listTransforms.enabled = enable;
        }

        public void OnClose()
        {
            // Pending lists are kept, so unsent changes go with a later Upload, even after
            // reopening.
            enabler.EnableAction(Enabler.Thing.Ready);
            panelCrsUi.SetActive(false);
        }

        public void OnDeleteCrs()
        {
            ObjectOptionData optionData = dropdownParentCrss.options[dropdownParentCrss.value] as ObjectOptionData;
            if (optionData != null)
            {
                questionUI.ShowPanel("Delete CRS", "Are you sure you want to delete CRS: " + (optionData.Obj as Crs).Title, "Yes", "No", OnDeleteQuestion);
            }
        }

        public void OnDeleteQuestion(bool delete)
        {
            if (delete)
            {
                InfoPanel.ShowMessage("Deleted ", 5, false);
            }
        }

        public void OnEditCrsApply(Crs crs)
        {
            if (crs != null)
            {
                // The editor changes only the title, notes and unit of the chosen child.
                ObjectOptionData optionData = dropdownChildCrss.options[dropdownChildCrss.value] as ObjectOptionData;
                var childCrs = optionData.Obj as Crs;
                childCrs.Title = crs.Title;
                childCrs.Notes = crs.Notes;
                childCrs.Unit = crs.Unit;
                // Caption text follows the new title; RefreshShownValue redraws it.
                optionData.text = childCrs.Title;
                dropdownChildCrss.RefreshShownValue();
                MarkChanged(childCrs);
            }
        }


        public void OnEditCrsOk(Crs crs)
        {
            OnEditCrsApply(crs);
            // Shown again after applying, also when the editor returned null.
            panelCrsUi.SetActive(true);
        }
    }
}
