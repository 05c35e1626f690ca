/*
 * Survey and asset bundle change messages repopulate the dropdowns, but only while the panel is
 * open and no load is running. The surveys and models lists back the two dropdowns by index, and
 * each dropdown preselects the last choice stored in the settings. OnLoad locks the controls,
 * fetches the survey again when online and has the asset cache produce a local file. It then opens
 * that file in a coroutine, and OnFinished restores the controls when the load ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.SurveyViewer.View
{
    /// <summary>
    /// The survey server's asset bundle dialog: picks a survey and one of its models, downloads the
    /// model into the cache (or takes the cached copy) and opens it. Offline, the cached surveys are
    /// listed and opened without the server.
    /// </summary>
    public class AssetBundleUI : MonoBehaviour
    {
        public AssetCache assetCache;
        public GameObject panelAssetBundles;
        public Dropdown dropdownSurveys;
        public Dropdown dropdownModels;
        public Image progressBar;
        public Text status;
        public Button loadButton;
        public Button cancelButton;
        public Button closeButton;
        public Text headingText;
        public Enabler enabler;

        private List<Survey> surveys = new List<Survey>();
        private List<AssetBundleMeta> models = new List<AssetBundleMeta>();
        /// <summary>
        /// Set by OnLoad and cleared by OnFinished; while it is set, Refresh leaves the lists and
        /// dropdowns that the load started from untouched.
        /// </summary>
        private bool loading;

        void Start()
        {
            PubSub.Hub.Default.Subscribe<SurveyChange>(this, msg => Refresh());
            PubSub.Hub.Default.Subscribe<AssetBundleChange>(this, msg => Refresh());
        }

        private void Refresh()
        {
            if (panelAssetBundles.activeSelf && !loading)
            {
                PopulateUI();
            }
        }

        public void ShowPanel()
        {
            enabler.EnableAction(Enabler.Thing.Dialog);
            panelAssetBundles.SetActive(true);
            panelAssetBundles.transform.SetAsLastSibling();
            PopulateUI();
            // Sets the idle state: progress bar hidden, dropdowns enabled, Cancel hidden, Close
            // shown, and Load enabled only when the shown survey has models.
            OnFinished(false);
            SetStatus("Ready...", false);
        }

        public void HidePanel()
        {
            panelAssetBundles.SetActive(false);
            enabler.EnableAction(Enabler.Thing.Ready);
        }

        public void PopulateUI()
        {
            surveys = new List<Survey>(ViewerModel.Instance.Surveys);
            // FindIndex gives -1 when the last survey is no longer listed, and Fill turns that
            // into the first entry.
            int selected = surveys.FindIndex(s => s.Title == Persistence.Instance.Settings.LastSurvey);
            Fill(dropdownSurveys, surveys.ConvertAll(s => s.Title), selected);
            // Reads the value Fill just set, so the model list follows the survey actually shown;
            // with no surveys that value is 0.
            OnSurveySelected(dropdownSurveys.value);
        }

        public void OnSurveySelected(int index)
        {
            // An index past the end (0 with no surveys) or a survey without asset bundles gives an
            // empty list; otherwise models is the survey's own list, not a copy.
            models = index < surveys.Count && surveys[index].AssetBundles != null ? surveys[index].AssetBundles : new List<AssetBundleMeta>();
            string lastModel = null;
            if (index < surveys.Count)
            {
                Persistence.Instance.Settings.LastSurveyModels.TryGetValue(surveys[index].Title, out lastModel);
            }
            Fill(dropdownModels, models.ConvertAll(m => m.Title), models.FindIndex(m => m.Title == lastModel));
            UiUtils.EnableButton(loadButton, models.Count > 0);
        }

        private static void Fill(Dropdown dropdown, List<string> titles, int selected)
        {
            dropdown.ClearOptions();
            titles.ForEach(t => dropdown.options.Add(new Dropdown.OptionData(t)));
            // Math.Max maps a missing selection (-1) to the first option; with no options the
            // value is 0.
            dropdown.value = Math.Max(selected, 0);
            dropdown.RefreshShownValue();
        }

        public async void OnLoad()
        {
            // With no models the dropdown value 0 is not below Count 0, so nothing is loaded.
            if (dropdownModels.value >= models.Count)
            {
                return;
            }
            var listSurvey = surveys[dropdownSurveys.value];
            var meta = models[dropdownModels.value];
            loading = true;
            UiUtils.EnableButton(loadButton, false);
            dropdownSurveys.enabled = false;
            dropdownModels.enabled = false;
            closeButton.gameObject.SetActive(false);
            cancelButton.gameObject.SetActive(true);
            progressBar.gameObject.SetActive(true);
            SetProgress(0);
            try
            {
                // Offline the cached survey is opened as it is; online the whole survey comes from the server
                var survey = listSurvey;
                if (!Persistence.Instance.Settings.OfflineMode)
                {
                    SetStatus("Getting survey...", true);
                    survey = await ApiClient.Instance.GetSurvey(listSurvey.SurveyId);
                    // Takes the refetched survey's entry with the same AssetBundleId; if there is
                    // none, or the survey has no asset bundles, the listed meta is kept.
                    meta = survey.AssetBundles?.Find(m => m.AssetBundleId == meta.AssetBundleId) ?? meta;
                }
                // The asset cache reports progress and status through these callbacks; a null or
                // empty file means no file was obtained, and its Abort flag tells a cancel apart
                // from a failure.
                string file = await assetCache.GetAssetBundleFile(survey, meta, SetProgress, SetStatus, OnFinished);
                if (string.IsNullOrEmpty(file))
                {
                    if (assetCache.Abort)
                    {
                        SetStatus("Cancelled", false);
                    }
                    OnFinished(false);
                    return;
                }
                // The download is done, so Cancel, which only sets the cache's Abort flag, is
                // hidden while the bundle opens.
                cancelButton.gameObject.SetActive(false);
                assetCache.StartCoroutine(assetCache.OpenLocalAssetBundle(survey, file, meta, SetProgress, SetStatus, success =>
                {
                    if (success)
                    {
                        var settings = Persistence.Instance.Settings;
                        settings.LastSurvey = survey.Title;
                        if (settings.ExistsLastSurveyModel(survey.Title))
                        {
                            settings.RemoveLastSurveyModel(survey.Title);
                        }
                        settings.AddLastSurveyModel(survey.Title, meta.Title);
                        headingText.text = meta.Title;
                    }
                    // Runs on failure too, so the controls come back even when opening fails; the
                    // panel closes only on success.
                    OnFinished(success);
                    if (success)
                    {
                        HidePanel();
                    }
                }));
            }
            catch (Exception e)
            {
                SetStatus("Error loading survey", false);
                PopupMessageUI.ShowMessage("Error loading survey", e is SurveyServerException s ? ApiUtils.ReportError(s) : e.Message, TextMessageType.Error);
                OnFinished(false);
            }
        }

        public void OnCancel()
        {
            assetCache.Abort = true;
        }

        public void SetProgress(float progress)
        {
            progressBar.fillAmount = progress;
        }

        public void SetStatus(string text, bool busy)
        {
            status.text = text;
        }

        // The end of a load, or of a download that failed or was cancelled.
        public void OnFinished(bool success)
        {
            loading = false;
            progressBar.gameObject.SetActive(false);
            progressBar.fillAmount = 0;
            dropdownSurveys.enabled = true;
            dropdownModels.enabled = true;
            UiUtils.EnableButton(loadButton, models.Count > 0);
            cancelButton.gameObject.SetActive(false);
            closeButton.gameObject.SetActive(true);
        }
    }
}
