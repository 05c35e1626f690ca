/*
 * Dialog that lists the standalone surveys found by AssetCache and loads the chosen one. ShowPanel
 * fills the dropdown through PopulateUI and preselects the bundle loaded last time; the dropdown
 * then sets currentId, and the load button or the Enter key uses it. OnLoad locks the controls and
 * starts the OpenLocalAssetBundle coroutine. That coroutine copies sidecar files, reads the .json
 * meta, tears down any survey already shown, loads the .survey bundle while reporting progress and
 * publishes the new model into ViewerModel. Every exit of the coroutine ends in OnLoaded, which
 * unlocks the controls and closes the dialog only on success.
 */
using Assets.SurveyViewer.Utils;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class LocalAssetBundleUI : MonoBehaviour
{
    public ViewerController viewerController;
    public GameObject panelLocalAssetBundles;
    public Dropdown previousBundles;
    public Image progressBar;
    public Text status;
    public Button loadButton;
    public Button closeButton;
    public Text headingText;
    /// <summary>
    /// File name, without extension, of the selected survey; it stays null until PopulateUI sees at
    /// least one entry.
    /// </summary>
    private string currentId;
    public Enabler enabler;

    /// <summary>
    /// Bundle behind the model now on screen, kept so it can be unloaded when another survey
    /// replaces it or the application quits.
    /// </summary>
    private AssetBundle currentBundle;
    /// <summary>
    /// Maps each listed survey's file name, without extension, to its dropdown option; every
    /// PopulateUI call rebuilds it.
    /// </summary>
    private Dictionary<string, UnityEngine.UI.Dropdown.OptionData> optionDic = new Dictionary<string, Dropdown.OptionData>();
    /// <summary>
    /// Result of the last ShowPanel call; dropdown indices line up with this list's indices.
    /// </summary>
    private List<AssetBundleMeta> surveyList;

    private void OnApplicationQuit()
    {
        // Release the loaded asset bundle so its file isn't left locked
        if (currentBundle != null)
        {
            currentBundle.Unload(true);
        }
    }

    public void SetModelIdFromPreviousDropdown()
    {
        // The bounds check stops an index that the dropdown still holds but the list no longer has
        // from being used.
        if (previousBundles.value < surveyList.Count)
        {
            currentId = surveyList[previousBundles.value].FileName.GetFileNameWithoutExtension();
        }
    }

    public void ShowPanel()
    {
        // Re-read on every opening so newly added standalone surveys appear.
        surveyList = AssetCache.GetStandaloneAssetBundleMetas();

        previousBundles.ClearOptions();

        enabler.EnableAction(Enabler.Thing.Dialog);
        panelLocalAssetBundles.SetActive(true);
        // Moves the panel to the end of its parent's children so it draws above its siblings.
        panelLocalAssetBundles.transform.SetAsLastSibling();
        PopulateUI(surveyList);

        SetStatus("Ready...");
    }

    public void HidePanel()
    {
        panelLocalAssetBundles.SetActive(false);
        enabler.EnableAction(Enabler.Thing.Ready);
    }

    public void PopulateUI(List<AssetBundleMeta> surveyList)
    {
        // Records whether the remembered bundle was found; if several entries share that name, the
        // last one stays selected.
        bool lastMatched = false;
        previousBundles.ClearOptions();
        optionDic.Clear();

        for (var s = 0; s < surveyList.Count; s++)
        {
            Dropdown.OptionData option = new Dropdown.OptionData(surveyList[s].Title);
            // Dictionary.Add throws ArgumentException if two surveys share a file name, which
            // stops the fill part way through.
            optionDic.Add(surveyList[s].FileName.GetFileNameWithoutExtension(), option);
            previousBundles.options.Add(option);
            if (surveyList[s].FileName.GetFileNameWithoutExtension() == Persistence.Instance.Settings.LastAssetBundle)
            {
                previousBundles.value = s;
                previousBundles.RefreshShownValue();
                currentId = Persistence.Instance.Settings.LastAssetBundle;
                lastMatched = true;
            }
        }

        // Fallback when nothing matches: with, say, three entries the first is selected; an empty
        // list leaves the dropdown empty and currentId as it was.
        if (!lastMatched && surveyList.Count > 0)
        {
            currentId = surveyList[0].FileName.GetFileNameWithoutExtension();
            previousBundles.value = 0;
            previousBundles.RefreshShownValue();
        }
    }

    public void OnLoad()
    {
        // Nothing is chosen while no standalone bundle is listed.
        if (currentId == null)
        {
            return;
        }
        // Hiding the close button also turns off the Escape shortcut in Update until OnLoaded
        // shows the button again.
        UiUtils.EnableButton(loadButton, false);
        previousBundles.enabled = false;
        closeButton.gameObject.SetActive(false);
        progressBar.gameObject.SetActive(true);

        LoadLocalAssetBundle(currentId);
    }

    public void DownloadFinished()
    {
        closeButton.gameObject.SetActive(true);
    }

    public void SetProgress(float progress)
    {
        progressBar.fillAmount = progress;
    }

    public void SetStatus(string statusText)
    {
        status.text = statusText;
    }

    /// <summary>
    /// Called on every exit of the load coroutine; a null meta means failure, so the panel stays
    /// open with the error left in the status text.
    /// </summary>
    public void OnLoaded(AssetBundleMeta meta)
    {
        progressBar.gameObject.SetActive(false);
        progressBar.fillAmount = 0;
        previousBundles.enabled = true;
        UiUtils.EnableButton(loadButton, true);
        closeButton.gameObject.SetActive(true);

        if (meta != null)
        {
            // Remembered so PopulateUI preselects this survey the next time the dialog opens.
            Persistence.Instance.Settings.LastAssetBundle = currentId;
            headingText.text = meta.Title;
            HidePanel();
        }
    }

    private void Update()
    {
        if (loadButton.isActiveAndEnabled)
        { 
            // check for enter key if the load button is enabled
            if (Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Return))
            {
                OnLoad();
            }

        }

        if (closeButton.isActiveAndEnabled)
        {
            // hitting escape when the close button is enabled will close its dialog (only if the modal
            // previousBundles menu is closed)
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Note that the escape key will set .enabled to false on the previousBundles menu first.
                HidePanel();
            }
        }
    }

    public void LoadLocalAssetBundle(string id)
    {
        StartCoroutine(OpenLocalAssetBundle(id));
    }

    IEnumerator OpenLocalAssetBundle(string id)
    {
        // The .json and .survey files sit in the standalone directory, while .annotations and
        // .planes are read from its parent directory and copied into persistentDataPath,
        // overwriting older copies.
        string sur = AssetCache.StandaloneSurveyDirectory();
        string surveyFileId = Path.Combine(sur, id);

        // Copy failures are only logged, and the load carries on without the sidecar files.
        try
        {
            string loc = Path.GetFullPath(Path.Combine(sur, "../"));
            string source = Path.Combine(loc, id);
            if (File.Exists(source + ".annotations"))
            {
                File.Copy(source + ".annotations", Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(surveyFileId)) + ".annotations", true);
            }

            if (File.Exists(source + ".planes"))
            {
                File.Copy(source + ".planes", Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(surveyFileId)) + ".planes", true);
            }

        }
        catch (Exception ex)
        {
            Debug.Log("Error copying annotations / planes file " + ex.ToString());
        }




        if (!File.Exists(surveyFileId + ".json"))
        {
            SetStatus("Error, file deosn't exist: " + surveyFileId + ".json");
            OnLoaded(null);
            yield break;
        }

        AssetBundleMeta meta; 
        try
        {
            meta = AssetBundleMeta.LoadAssetBundleMeta(surveyFileId + ".json");
            SetStatus("Loading: " + meta.Title);
        }
        catch (Exception ex)
        {
            SetStatus("Fatal error loading survey meta file. " + ex.ToString());
            OnLoaded(null);
            yield break;
        }
        
        SetProgress(.1f);
        // Yields one frame so the 10% progress and the status text are drawn before the bundle
        // load.
        yield return null;

        if (meta == null)
        {
            SetStatus("Failed to load survey meta file. " + surveyFileId + ".json");
            OnLoaded(null);
            yield break;
        }

        // The current survey is saved and torn down before the new .survey file is checked. A
        // missing or unloadable file therefore leaves no model shown, and the IsLoading false
        // event tells listeners the old model is gone.
        if (currentBundle != null)
        {
            viewerController.SaveCurrentScene();
            if (ViewerModel.Instance.CurrentModel != null)
            {
                Destroy(ViewerModel.Instance.CurrentModel);
            }
            ViewerModel.Instance.CurrentModel = null;
            ViewerModel.Instance.CurrentMeta = null;
            ViewerModel.Instance.CurrentSurvey = null;
            ViewerModel.Instance.CurrentCrs = null;

            PubSub.Hub.Default.Publish(new Assets.SurveyViewer.Model.LoadOrUnloadModel
            {
                IsLoading = false
            });
            
            // Unload(true) also destroys the objects that were loaded from the old bundle.
            currentBundle.Unload(true);
        }

        if (!File.Exists(surveyFileId + ".survey"))
        {

            SetStatus("Error, file deosn't exist: " + surveyFileId + ".survey");
            OnLoaded(null);
            yield break;
        }
        AssetBundle bundle;
        // Create the Bundle from the path
        try
        {
            bundle = AssetBundle.LoadFromFile(surveyFileId + ".survey");
            if (bundle == null)
            {
                SetStatus("Error loading survey, file possibly corrupted.");
                OnLoaded(null);
                yield break;
            }
        }
        catch (Exception ex)
        {
            SetStatus("Fatal error loading survey. " + ex.ToString());
            OnLoaded(null);
            yield break;
        }

        // Load the container Prefab from the Bundle
        var request = bundle.LoadAllAssetsAsync<GameObject>();
        // Progress maps the asynchronous load onto the remaining 90%: a request.progress of 0.5
        // shows 0.1 + 0.45 = 0.55.
        while (!request.isDone)
        {
            SetProgress(.1f + request.progress * 0.9f);
            yield return null;
        }

        List<Annotation> annotations = new List<Annotation>();
        string annotationsFile = Path.Combine(Application.persistentDataPath, Path.GetFileNameWithoutExtension(surveyFileId)) + ".annotations";
        // Annotations come from the persistent copy, which the copy step above may have just
        // written or which may remain from earlier; if no file exists the list is empty.
        if (File.Exists(annotationsFile))
        {
            string annotationsJson = File.ReadAllText(annotationsFile);
            annotations.AddRange(JsonConvert.DeserializeObject<List<Annotation>>(annotationsJson));
        }

        Survey survey = new Survey
        {
            AssetBundles = new List<AssetBundleMeta> { meta },
            Title = meta.Title,
            Annotations = annotations
        };
        
        ViewerModel.Instance.CurrentSurvey = survey;
        ViewerModel.Instance.CurrentMeta = meta;
        // Only the first GameObject asset in the bundle is instantiated as the model.
        ViewerModel.Instance.CurrentModel = Instantiate((GameObject)request.allAssets[0]);
        ViewerModel.Instance.CurrentCrs = Persistence.Instance.Settings.GetDefaultCrsForModel(meta);

        // Published after ViewerModel is filled, so listeners see the new survey, meta, model and
        // CRS.
        PubSub.Hub.Default.Publish(new Assets.SurveyViewer.Model.LoadOrUnloadModel
        {
            IsLoading = true
        });

        currentBundle = bundle;

        OnLoaded(meta);
    }
}
