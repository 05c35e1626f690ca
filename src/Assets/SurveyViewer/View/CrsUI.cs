/*
 * Drives the CRS panel: LoadCRss fills the dropdown from the loaded model's CRS list and selects
 * the entry matching ViewerModel.Instance.CurrentCrs, and choosing an entry makes it current,
 * publishes ApplyCrsToView and stores it as the model's default. Edit and New hand a Crs to
 * crsEditCrsAndTransformUI and hide this panel, and its callback re-shows the panel, updates the
 * dropdown and model, then calls ApiClient. Delete, lock and unlock act on the selected entry
 * through dropdownCRS.value and call ApiClient too, with SetPanelBusy disabling the controls while
 * a request runs.
 */
using PubSub;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

using Assets.SurveyViewer.Model;

namespace Assets.SurveyViewer.View
{
    public class CrsUI : MonoBehaviour
    {
        public Enabler enabler;
        public ViewerView viewerView;
        public CrsEditCrsAndTransformUI crsEditCrsAndTransformUI;
        public Dropdown dropdownCRS;
        public Text textNotes;
        public GameObject panelCrsUi;
        public Text textCrsUnits;

        /// <summary>
        /// Dropdown option that carries its Crs in Obj; LoadCRss adds only this type, so the casts
        /// elsewhere hold. image is the locked sprite for a locked CRS and null otherwise.
        /// </summary>
        private class ObjectOptionData : Dropdown.OptionData
        {
            public object Obj { get; set; }
            public ObjectOptionData(string title, object obj, Sprite imageLocked) : base(title) 
            {
                this.Obj = obj;
                this.image = imageLocked;
            }
        } 

        public Text labelParent;
        public Text textParent;

        public GameObject panelEdit;

        public Button buttonEdit;
        public Button buttonNew;
        public Button buttonDelete;
        public Button buttonUpload;
        public Image imageBusy;

        public Button buttonLock;
        public Button buttonUnlock;
        public Image imageLocked;
        public Image imageItemLocked;

        public QuestionUI questionUI;


        // Start is called before the first frame update
        void Start()
        {
            // A model being loaded or unloaded and a CRS change elsewhere both rebuild the
            // dropdown; the CrsChange path goes through the lock shared with OnCrsNewReturn.
            Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(this, (msg) =>
            {
                OnModelChanged();
            });

            Hub.Default.Subscribe<CrsChange>(this, (msg) =>
            {
                CrsHasChanged();
            });

        }

        public void ShowPanel()
        {
            if (ViewerModel.Instance.CurrentMeta == null)
                return;

            LoadCRss();
     
            // Enabler is switched to Dialog here and back to Ready in OnClose, so the two calls
            // pair up.
            enabler.EnableAction(Enabler.Thing.Dialog);
            panelCrsUi.SetActive(true);
            // The last sibling is drawn on top of the other UI under the same parent; the edit
            // sub-panel starts hidden.
            panelCrsUi.transform.SetAsLastSibling();
            panelEdit.SetActive(false);
        }

        private readonly object updateLockObj = new object();

        public void CrsHasChanged()
        {
            lock(updateLockObj)
            {
                LoadCRss();
            }
        }

        public void OnModelChanged()
        {
            LoadCRss();
        }

        /// <summary>
        /// Rebuilds the dropdown from CurrentMeta.CRSs, clearing the busy state and resetting the
        /// unit and parent texts first so nothing from an earlier model remains when no metadata is
        /// loaded.
        /// </summary>
        private void LoadCRss()
        {
            SetPanelBusy(false);

            dropdownCRS.ClearOptions();
            textCrsUnits.text = CrsConverter.LengthUnitToString(LengthUnit.undefined);
            textParent.text = "";

            var crs = ViewerModel.Instance.CurrentCrs;

            if (ViewerModel.Instance.CurrentMeta != null)
            {
                int crsIndex = 0;
                int itemIndex = 0;

                foreach (var c in ViewerModel.Instance.CurrentMeta.CRSs)
                {
                    string title = c.Title;

                    // Native CRSs are labelled with the model's title instead of their own, e.g. a
                    // model titled Site A shows "[Native CRS] Site A".
                    if (c.IsNative)
                    {
                        title = "[Native CRS] " + ViewerModel.Instance.CurrentMeta.Title;
                    }

                    var option = new ObjectOptionData(title, c, c.IsLocked ? imageItemLocked.sprite : null);

                    dropdownCRS.options.Add(option);

                    // Matched by CrsId, not by reference, so a CurrentCrs object rebuilt elsewhere
                    // still finds its entry; with no match crsIndex stays 0 and the first CRS is
                    // selected.
                    if (crs != null && crs.CrsId == c.CrsId)
                    {
                        crsIndex = itemIndex;
                    }

                    itemIndex++;
                }

                if (dropdownCRS.options.Count > 0)
                {
                    dropdownCRS.value = crsIndex;
                    dropdownCRS.RefreshShownValue();
                }

                // Info and button state follow the same index chosen above, so they match the
                // shown selection.
                ShowCrsInfo(ViewerModel.Instance.CurrentMeta.CRSs[crsIndex]);
            }

        }


        public void OnClose()
        {
            enabler.EnableAction(Enabler.Thing.Ready);
            panelCrsUi.SetActive(false);
        }

        private void ApplyCrs()
        {
            // Does nothing while the panel is hidden, which is why the edit and new callbacks
            // re-show the panel before calling it.
            if (panelCrsUi.activeSelf)
            {
                Crs crs = null;

                int index = dropdownCRS.value;
                if (index < dropdownCRS.options.Count && index >= 0)
                {
                    crs = (Crs)((ObjectOptionData)dropdownCRS.options[index]).Obj;
                }

                if (crs != null)
                {
                    // Model, view and stored per-model default are all updated together so they
                    // agree on the chosen CRS.
                    ViewerModel.Instance.CurrentCrs = crs;
                    Hub.Default.Publish(new ApplyCrsToView() { crs = crs});
                    Persistence.Instance.Settings.SetDefaultCrsForModel(ViewerModel.Instance.CurrentMeta, crs);
                }
            }
        }

        public void OnCrsSelected(int item)
        {
            // ApplyCrs itself reads dropdownCRS.value, not item.
            var o = (ObjectOptionData)dropdownCRS.options[item];

            if (o != null)
            {
                var crs = (Crs)o.Obj;
                ShowCrsInfo(crs);
                ApplyCrs();
            }
        }

        private void ShowCrsInfo(Crs crs)
        {
            textCrsUnits.text = CrsConverter.LengthUnitToString(crs.Unit);
            textNotes.text = crs.Notes;
            labelParent.gameObject.SetActive(crs.Parent != null);
            textParent.gameObject.SetActive(crs.Parent != null);
            if (crs.Parent != null)
            {
                textParent.text = crs.Parent.Title;
            }

            // Buttons are set from the dropdown's selected entry, not from the crs argument, so
            // callers keep the two in step.
            EnableUi();

        }

        public void OnButtonEditClicked()
        {
            var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if (o != null)
            {
                // The editor gets the selected Crs and calls OnCrsEditReturn when done; this panel
                // is hidden meanwhile.
                crsEditCrsAndTransformUI.ShowPanel((Crs)o.Obj, OnCrsEditReturn);
                panelCrsUi.SetActive(false);
            }
        }

        public async void OnCrsEditReturn(Crs crs)
        {
            // Shown again before anything else because ApplyCrs does nothing on a hidden panel.
            panelCrsUi.SetActive(true);

            // A null result means nothing is changed locally or on the server.
            if (crs != null)
            {
                var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];
                if (o != null)
                {
                    var localCrs = (Crs)o.Obj;
                    // Only a real change is applied: the option's Crs is updated through CopyTo,
                    // its title and the info panel are refreshed, the view is re-applied, and then
                    // the edited crs is sent with the current survey; if the server refuses it, the
                    // old values are put back.
                    if(!localCrs.IsEqualTo(crs))
                    {
                        var oldCrs = new Crs();
                        localCrs.CopyTo(ref oldCrs);
                        crs.CopyTo(ref localCrs);
                        o.text = localCrs.Title;
                        dropdownCRS.RefreshShownValue();

                        ShowCrsInfo(localCrs);
                        ApplyCrs();

                        try
                        {
                            SetPanelBusy(true);
                            await ApiClient.Instance.UpdateCrs(crs, ViewerModel.Instance.CurrentSurvey);
                        }
                        catch (SurveyServerException e)
                        {
                            oldCrs.CopyTo(ref localCrs);
                            LoadCRss();
                            Hub.Default.Publish(new ApplyCrsToView() { crs = ViewerModel.Instance.CurrentCrs });
                            PopupMessageUI.ShowMessage("Error updating CRS", ApiUtils.ReportError(e));
                        }
                        catch (Exception e)
                        {
                            oldCrs.CopyTo(ref localCrs);
                            LoadCRss();
                            Hub.Default.Publish(new ApplyCrsToView() { crs = ViewerModel.Instance.CurrentCrs });
                            PopupMessageUI.ShowMessage("Error updating CRS", e.Message);
                        }
                        SetPanelBusy(false);
                    }
                }
            }
        }

        public void OnButtonNewClicked()
        {
            var currentOption = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if (currentOption != null)
            {
                var parent = (Crs)currentOption.Obj;
                // A new CRS derives from the selected one: it becomes the Parent, is local and
                // non-native, and starts in metres; the editor returns it to OnCrsNewReturn.
                var crs = new Crs()
                {
                    Parent = parent,
                    IsLocal = true,
                    IsNative = false,
                    Unit = LengthUnit.metre
                };

                crsEditCrsAndTransformUI.ShowPanel(crs, OnCrsNewReturn);
                panelCrsUi.SetActive(false);
            }
        }

        public async void OnCrsNewReturn(Crs crs)
        {
            panelCrsUi.SetActive(true);

            if (crs != null && ViewerModel.Instance .CurrentMeta != null)
            {
                try
                {
                    SetPanelBusy(true);
                    var data = await ApiClient.Instance.AddCrs(crs, ViewerModel.Instance.CurrentSurvey);
                    lock (updateLockObj)
                    {
                        // The ids are set before CurrentCrs and the reload because LoadCRss
                        // selects by CrsId, and the saved default refers to this CRS.
                        crs.CrsId = data.CrsId;
                        crs.Conversion.CrsConversionId = data.CrsConversionId;
                        ViewerModel.Instance.CurrentCrs = crs;

                        Hub.Default.Publish(new ApplyCrsToView() { crs = crs });
                        Persistence.Instance.Settings.SetDefaultCrsForModel(ViewerModel.Instance.CurrentMeta, crs);

                        LoadCRss();
                    }
                }
                catch (SurveyServerException e)
                {
                    PopupMessageUI.ShowMessage("Error updating CRS", ApiUtils.ReportError(e));
                }
                catch(Exception e)
                {
                    PopupMessageUI.ShowMessage("Error updating CRS", e.Message);
                }
                SetPanelBusy(false);
            }
        }

        public void OnButtonDeleteClicked()
        {
            var currentOption = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if (currentOption != null)
            {
                var crs = (Crs)currentOption.Obj;

                // Refuses a native CRS, and any CRS that some listed entry names as Parent,
                // matched by CrsId or by reference; only then is confirmation asked, with the
                // answer going to OnDeleteQuestionReturned.
                foreach (var o in dropdownCRS.options)
                {
                    if(crs.IsNative)
                    {
                        InfoPanel.ShowMessage("Can't delete a Native CRS", 20, false);
                        return;
                    }
                    var testCrs = (Crs)((ObjectOptionData)o).Obj;
                    if (testCrs.Parent != null)
                    {
                        if (testCrs.Parent.CrsId == crs.CrsId || testCrs.Parent == crs)
                        {
                            InfoPanel.ShowMessage("Can't delete a CRS with a derived CRS", 20 ,false);

                            return;
                        }
                    }
                }


                questionUI.ShowPanel("Delete CRS", "Are you sure you want to delete CRS: " + crs.Title, "Yes", "No", OnDeleteQuestionReturned);
            }
        }

        public async void OnDeleteQuestionReturned(bool delete)
        {
            if(delete)
            {
                var currentOption = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

                if (currentOption != null)
                {
                    var crs = (Crs)currentOption.Obj;

                    // The option is removed before the server call so the list updates at once;
                    // a failed delete puts it back.
                    var current = dropdownCRS.value;
                    dropdownCRS.options.RemoveAt(dropdownCRS.value);
                    // Selection moves to the previous entry: deleting index 2 of four options
                    // leaves three and selects index 1; an empty list keeps its old value.
                    if (current - 1 <= dropdownCRS.options.Count - 1 && dropdownCRS.options.Count > 0)
                    {
                        dropdownCRS.value = current - 1;
                    }

                    ShowCrsInfo((Crs)((ObjectOptionData)dropdownCRS.options[dropdownCRS.value]).Obj);
                    // ApplyCrs then makes the newly selected entry current before the delete
                    // request is sent.
                    ApplyCrs();

                    try
                    {
                        SetPanelBusy(true);
                        await ApiClient.Instance.DeleteCrs(crs, ViewerModel.Instance.CurrentSurvey);
                    }
                    catch (SurveyServerException e)
                    {
                        dropdownCRS.options.Insert(current, currentOption);
                        PopupMessageUI.ShowMessage("Error updating CRS", ApiUtils.ReportError(e));
                    }
                    catch (Exception e)
                    {
                        dropdownCRS.options.Insert(current, currentOption);
                        PopupMessageUI.ShowMessage("Error updating CRS", e.Message);
                    }
                    SetPanelBusy(false);

                }
            }
        }

        /// <summary>
        /// Shows the busy image and disables all controls while busy is true; callers set it around
        /// each server request.
        /// </summary>
        public void SetPanelBusy(bool busy)
        {
            imageBusy.gameObject.SetActive(busy);
            EnableUi(!busy);
        }

        /// <summary>
        /// Works out the buttons for the selected CRS: locked blocks edit and delete, native blocks
        /// delete, and enable false overrides both. With no options, edit and delete keep their
        /// default true. E.g. an unlocked native CRS on an idle panel allows edit and new but not
        /// delete.
        /// </summary>
        private void EnableUi(bool enable = true)
        {

            bool canEdit = true;
            bool canDelete = true;

            if(dropdownCRS.options.Count > 0)
            {
                var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];
                if(o != null)
                {
                    var currentCrs = (Crs)o.Obj;
                    canDelete = !currentCrs.IsNative && !currentCrs.IsLocked;
                    canEdit = !currentCrs.IsLocked;

                    // Lock shows only for an unlocked CRS and Unlock only for a locked one, and
                    // either only if the current user has the locking permission.
                    buttonLock.gameObject.SetActive(!currentCrs.IsLocked && ViewerModel.Instance.CurrentUser.HasPermission(User.PermissionsAllowLockingUnLocking));
                    buttonUnlock.gameObject.SetActive(currentCrs.IsLocked && ViewerModel.Instance.CurrentUser.HasPermission(User.PermissionsAllowLockingUnLocking));

                    imageLocked.gameObject.SetActive(currentCrs.IsLocked);
                }
            }

            dropdownCRS.enabled = enable;

            UiUtils.EnableButton(buttonEdit, enable && canEdit);
            UiUtils.EnableButton(buttonNew, enable);
            UiUtils.EnableButton(buttonDelete, enable && canDelete);

            // Lock and unlock follow only the busy state; whether they appear is set above.
            UiUtils.EnableButton(buttonLock, enable);
            UiUtils.EnableButton(buttonUnlock, enable);
        }

        public async void OnLock()
        {
            // ChangeCrsLock reports its own errors, so this method goes on to refresh the option
            // icon and the buttons once it returns.
            SetPanelBusy(true);

            await ChangeCrsLock(true);

            var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if(o != null)
            {
                // Same sprite LoadCRss gives locked CRSs, so the list marks this entry without a
                // reload once it is locked; OnUnlock clears it once unlocked.
                o.image = ((Crs)o.Obj).IsLocked ? imageItemLocked.sprite : null;
                dropdownCRS.RefreshShownValue();
            }

            EnableUi();
            SetPanelBusy(false);
        }

        public async void OnUnlock()
        {
            SetPanelBusy(true);

            await ChangeCrsLock(false);

            var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if (o != null)
            {
                o.image = ((Crs)o.Obj).IsLocked ? imageItemLocked.sprite : null;
                dropdownCRS.RefreshShownValue();
            }

            EnableUi();
            SetPanelBusy(false);
        }

        private async Task ChangeCrsLock(bool IsLocked)
        {
            // Server first, then the local flag, so IsLocked only changes after the request
            // returns; the conversion is locked the same way only if it has a server id above 0.
            var o = (ObjectOptionData)dropdownCRS.options[dropdownCRS.value];

            if (o != null)
            {
                try
                {
                    var currentCrs = (Crs)o.Obj;

                    await ApiClient.Instance.ChangeCrsLock(currentCrs, ViewerModel.Instance.CurrentSurvey, IsLocked);
                    currentCrs.IsLocked = IsLocked;

                    if(currentCrs.Conversion != null && currentCrs.Conversion.CrsConversionId > 0)
                    {
                        await ApiClient.Instance.ChangeCrsConversionLock(currentCrs.Conversion, ViewerModel.Instance.CurrentSurvey, IsLocked);
                        currentCrs.Conversion.IsLocked = IsLocked;
                    }
                }
                catch (SurveyServerException e)
                {
                    PopupMessageUI.ShowMessage("Error Unlocking CRS", ApiUtils.ReportError(e));
                }
                catch (Exception e)
                {
                    PopupMessageUI.ShowMessage("Error Unlocking CRS", e.Message);
                }
            }
        }
    }
}
