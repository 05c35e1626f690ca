/*
 * Keeps downloaded survey bundles in a folder on disk, with a surveys.cache index of cached
 * surveys and a .hash file per bundle for the downloaded version. GetAssetBundleFile makes sure a
 * current copy is on disk, checking the server hash when online and downloading when needed.
 * OpenLocalAssetBundle then loads that file and instantiates the model into ViewerModel. Only one
 * bundle is held at a time in currentBundle; loading another, or quitting, unloads it first.
 * Progress uses one 0 to 1 scale: download fills 0 to 0.5, bundle loading 0.5 to 0.75, asset
 * loading 0.75 to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Assets.SurveyViewer.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Assets.SurveyViewer.Utils;
using Random = UnityEngine.Random;

/// <summary>
/// Handles the local Asset Bundle Cache
/// Stores the surveys in Persistence/Cache
/// Also manages unloading survey
/// </summary>
public class AssetCache : MonoBehaviour
{
    public ViewerController viewerController;
    /// <summary>
    /// Set from elsewhere in the assembly to cancel GetAssetBundleFile; each call resets it to
    /// false at the start.
    /// </summary>
    public bool Abort { get; internal set; }
    /// <summary>
    /// The bundle whose model is in the scene, or null; UnloadCurrent and OnApplicationQuit act
    /// only when it is set.
    /// </summary>
    AssetBundle currentBundle = null;

    // Start is called before the first frame update
    void Start()
    {
        // if cache location empty use the default
        if (String.IsNullOrEmpty(Persistence.Instance.Settings.AssetBundleCacheLocation))
        {
            // Only fills an empty setting; a location already configured is kept even if the
            // folder does not exist yet.
            Persistence.Instance.Settings.AssetBundleCacheLocation = Path.GetFullPath(Path.Combine(Application.persistentDataPath, "Cache"));
        }

        // create if not exits
        if (!Directory.Exists(Persistence.Instance.Settings.AssetBundleCacheLocation))
        {
            try
            {
                Directory.CreateDirectory(Persistence.Instance.Settings.AssetBundleCacheLocation);
            }
            catch (Exception e)
            {
                // Failure only shows a message; Start carries on, and later file operations here
                // fail inside their own catch blocks.
                PopupMessageUI.ShowMessage("Error Creating Cache", "Cannot create cache " + Persistence.Instance.Settings.AssetBundleCacheLocation + " close, create folder and make it writable");
            }
        }

        //this will merge a survey to the cache when it is loaded, so don't need to check later
        PubSub.Hub.Default.Subscribe<CacheSurvey>(this,
            (msg) =>
            {
                // Any CacheSurvey message on the hub rewrites surveys.cache with that survey, not
                // only downloads made by this class.
                MergeSurveyWithCache(msg.Survey);
            });
    }

    private void OnApplicationQuit()
    {
        if (currentBundle != null)
        {
            // Unload(true) also destroys the objects loaded from the bundle.
            currentBundle.Unload(true);
        }
    }

    public List<string> GetAvailableAssets()
    {
        var availableAssets = new List<string>();

        try
        {
            // Returns the full path of every .survey file in the cache folder; a missing or
            // unreadable folder yields an empty list.
            var assetlist = Directory.GetFiles(Persistence.Instance.Settings.AssetBundleCacheLocation, "*.survey");
            if (assetlist != null)
            {
                availableAssets.AddRange(assetlist);
            }
        }
        catch
        {
        }
        return availableAssets;
    }

    private Hash128 GetCacheHash(AssetBundleMeta meta)
    {
        // A missing or unreadable .hash file is ignored; hash keeps this initial value and still
        // goes to Hash128.Parse.
        string hash = "";
        try
        {
            hash = JsonConvert.DeserializeObject<string>(
                File.ReadAllText(Path.Combine(
                        Persistence.Instance.Settings.AssetBundleCacheLocation,
                        FileUtils.GetFileNameWithoutExtension(meta.FileName) + ".hash")));
        }
        catch
        {
        }
        return Hash128.Parse(hash);
    }

    private void WriteCacheHash(AssetBundleMeta meta)
    {
        try
        {
            string file = Path.Combine(
                            Persistence.Instance.Settings.AssetBundleCacheLocation,
                             FileUtils.GetFileNameWithoutExtension(meta.FileName) + ".hash");
            // The hash is stored as a JSON string, which GetCacheHash reads back with
            // DeserializeObject<string>.
            string contents = JsonConvert.SerializeObject(meta.GetHash().ToString());
            File.WriteAllText(file, contents);
        }
        catch
        {
        }
    }

    public List<Survey> GetCacheSurveys()
    {
        List<Survey> surveys = new List<Survey>();

        try
        {
            // A missing or malformed surveys.cache lands in the empty catch and returns whatever
            // was collected so far.
            var serializedSurveys = 
                JsonConvert.DeserializeObject<List<Survey>>(File.ReadAllText(
                    Path.Combine(
                        Persistence.Instance.Settings.AssetBundleCacheLocation,
                        "surveys.cache")));
            // Entries are rebuilt with only Annotations, SurveyId, Title and the bundles whose
            // files exist in the cache folder; other Survey fields are not carried over.
            foreach (var s in serializedSurveys)
            {
                var survey = new Survey()
                {
                    Annotations = s.Annotations,
                    SurveyId = s.SurveyId,
                    Title = s.Title,
                    AssetBundles = new List<AssetBundleMeta>(),
                };

                foreach (var a in s.AssetBundles)
                {
                    if (File.Exists(Path.Combine(
                                        Persistence.Instance.Settings.AssetBundleCacheLocation,
                                        a.FileName)))
                    {
                        survey.AssetBundles.Add(a);
                    }
                }

                // A survey with no bundle files left on disk is dropped from the result.
                if (survey.AssetBundles.Count > 0)
                {
                    surveys.Add(survey);
                }
            }
        }
        catch
        {
        }

        return surveys;
    }

    // copy an asset bundle to another location.
    // used to upload surveys
    internal void CopyAssetBundle(AssetBundleMeta meta, string destination)
    {
        // Overwrites the destination; unlike the other file methods here, errors are not caught
        // and reach the caller.
        System.IO.File.Copy(
                        Path.Combine(Persistence.Instance.Settings.AssetBundleCacheLocation, meta.FileName),
                        destination, true);
    }

    //write a list of surveys in the cachhe
    private void WriteCacheSurveys(List<Survey> surveys)
    {
        try
        {
            // Null writes nothing, leaving the existing index untouched.
            if (surveys != null)
            {
                string file = Path.Combine(Persistence.Instance.Settings.AssetBundleCacheLocation, "surveys.cache");
                string contents = JsonConvert.SerializeObject(surveys, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(file, contents);
            }
        }
        catch
        {
        }
    }

    //called to merge a survey with the cache
    private void MergeSurveyWithCache(Survey surveyToAdd)
    {
        // Starts from the filtered index, so each merge also drops entries whose files are gone
        // and the fields GetCacheSurveys leaves out.
        var cache = GetCacheSurveys();
        // Matches by SurveyId: an existing entry is replaced whole, otherwise the survey is
        // appended.
        var index = cache.FindIndex(s => s.SurveyId == surveyToAdd.SurveyId);

        if (index > -1)
        {
            cache[index] = surveyToAdd;
        }
        else
        {
            cache.Add(surveyToAdd);
        }

        WriteCacheSurveys(cache);
    }

    public async Task<string> GetAssetBundleFile(Survey survey, AssetBundleMeta meta,
                                                FloatDelegateVoid progressCallback,
                                                StringBoolDelegateVoid statusCallback,
                                                BoolDelegateVoid onFinished)
    {
        // Returns the local file path on success, and an empty string after an abort or a download
        // error.
        Abort = false;
        Survey currentSurvey = survey;
        AssetBundleMeta currentMeta = meta;
        // The target path always uses the FileName of the meta passed in, even if currentMeta is
        // later swapped for the server's version.
        var localSurveyFilePath = Path.Combine(Persistence.Instance.Settings.AssetBundleCacheLocation, meta.FileName);
        bool downloadSurvey = false;

        //see if the file is in the local cache
        if (File.Exists(localSurveyFilePath))
        {
            try
            {
                //if we are online, check if we have the latest version
                if (!Persistence.Instance.Settings.OfflineMode)
                {
                    // The server's meta is looked up by AssetBundleId in the survey passed in; a
                    // bundle missing from it raises a SurveyServerException to the caller.
                    var assetMetaFromServer = currentSurvey.AssetBundles.Find(ab => ab.AssetBundleId == meta.AssetBundleId);
                    if (assetMetaFromServer == null)
                    {
                        throw(new SurveyServerException(ApiUtils.ErrorCode.ErrorGettingAssetBundleMeta, "Doesn't exist on server"));
                    }

                    // A hash mismatch means the cached file is stale; the server's meta is then
                    // used for the URL and for the hash written after download.
                    if (assetMetaFromServer.GetHash() != GetCacheHash(meta))
                    {
                        downloadSurvey = true;
                        currentMeta = assetMetaFromServer;
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so server-check errors reach the caller without onFinished
                // being called.
                throw;
            }
        }
        else
        {
            downloadSurvey = true;
        }

        if (Abort)
        {
            onFinished(false);
            return "";
        }

        if (downloadSurvey)
        {
            var url = "";
            try
            {
                // Errors getting the URL are likewise rethrown to the caller.
                url = await ApiClient.Instance.GetAssetBundleUrl(currentMeta, "");
            }
            catch (Exception)
            {
                throw;
            }
            try
            {
                //Download to the local cache
                statusCallback("Downloading...", true);
                //wait until we have a response here...
                using (WebClient client = new WebClient())
                {
                    ApiClient.ApplyProxy(client, url);
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        // Download percent 0 to 100 is mapped onto 0 to 0.5 of the overall
                        // progress: 50 percent reports 0.25.
                        progressCallback(e.ProgressPercentage / 200.0f);
                        if (Abort)
                        {
                            // Abort is checked on each progress event, so cancelling takes effect
                            // at the next progress update.
                            client.CancelAsync();
                            onFinished(false);
                        }
                    };

                    await client.DownloadFileTaskAsync(url, localSurveyFilePath);
                }

                if (!Abort)
                {
                    // The .hash file is written only after a download that was not aborted.
                    WriteCacheHash(currentMeta);
                }
            }
            catch (Exception e)
            {
                statusCallback("Error downloading " + e.Message, false);
                onFinished(false);
                    return "";
                }
            }

            if (Abort)
                return "";

            // The survey is recorded in surveys.cache both after a fresh download and on a cache
            // hit.
            MergeSurveyWithCache(currentSurvey);
            return localSurveyFilePath;
    }

    public IEnumerator OpenLocalAssetBundle(Survey survey, string localSurveyFilePath,
                                            AssetBundleMeta meta,
                                            FloatDelegateVoid progressCallback,
                                            StringBoolDelegateVoid statusCallback,
                                            BoolDelegateVoid onFinished)
    {
        //display the file in unity
        statusCallback("Loading...", true);
        // Yields a frame after each status change so the UI can redraw before the next step.
        yield return null;

        //Unload previous
        UnloadCurrent();
        // The previous bundle is unloaded first, since only one is held. When localSurveyFilePath
        // is rooted, Path.Combine returns it unchanged rather than placing it under
        // streamingAssetsPath.
        AssetBundleCreateRequest bundleLoadRequest = AssetBundle.LoadFromFileAsync(
            Path.Combine(Application.streamingAssetsPath, localSurveyFilePath));

        yield return null;
        while (!bundleLoadRequest.isDone)
        {
            // Load progress 0 to 1 maps to 0.5 to 0.75: halfway reports 0.625.
            progressCallback(0.5f + bundleLoadRequest.progress / 4);
            yield return null;
        }

        AssetBundle bundle;
        try
        {
            bundle = bundleLoadRequest.assetBundle;
        }
        catch (Exception e)
        {
            statusCallback("Error loading survey, file possibly corrupted " + meta.FileName + " " + e.Message, false);
            onFinished(false);
            yield break;
        }

        // Unity reports a failed load as a null bundle, so both this check and the catch above
        // report a possibly corrupt file and stop.
        if (bundle == null)
        {
            statusCallback("Error loading survey, file possibly corrupted " + meta.FileName, false);
            onFinished(false);
            yield break;
        }

        AssetBundleRequest request = bundle.LoadAllAssetsAsync<GameObject>();
        yield return null;
        while (!request.isDone)
        {
            // Asset loading fills the last quarter, 0.75 to 1.
            progressCallback(0.75f + request.progress / 4);
            yield return null;
        }

        statusCallback("Displaying...", true);
        yield return null;
        ViewerModel.Instance.CurrentSurvey = survey;
        ViewerModel.Instance.CurrentMeta = meta;
        // Only the first GameObject loaded from the bundle is instantiated as the model.
        // ViewerModel is filled before LoadOrUnloadModel is published, so subscribers see the new
        // survey, meta, model and CRS.
        ViewerModel.Instance.CurrentModel = GameObject.Instantiate((GameObject)request.allAssets[0]);
        ViewerModel.Instance.CurrentCrs = Persistence.Instance.Settings.GetDefaultCrsForModel(meta);
        PubSub.Hub.Default.Publish<LoadOrUnloadModel>(new LoadOrUnloadModel() { IsLoading = true });
        // currentBundle is set last, so a bundle that failed to load above is never recorded.
        currentBundle = bundle;
        onFinished(true);
    }

    public void UnloadCurrent()
    {
        // Nothing happens unless a bundle is held, so a model put into ViewerModel by other code
        // is left alone here.
        if (currentBundle != null)
        {
            // The scene is saved before the model and ViewerModel fields are cleared, and the
            // unload message goes out before the bundle itself is unloaded.
            viewerController.SaveCurrentScene();
            if (ViewerModel.Instance.CurrentModel != null)
            {
                GameObject.Destroy(ViewerModel.Instance.CurrentModel);
            }

            ViewerModel.Instance.CurrentModel = null;
            ViewerModel.Instance.CurrentMeta = null;
            ViewerModel.Instance.CurrentSurvey = null;
            ViewerModel.Instance.CurrentCrs = null;
            PubSub.Hub.Default.Publish<LoadOrUnloadModel>(new LoadOrUnloadModel() { IsLoading = false });
            currentBundle.Unload(true);
            currentBundle = null;
        }
    }

    /// <summary>
    /// Standalone - the surveys are kept in the surveys folder
    /// </summary>
    public static string StandaloneSurveyDirectory()
    {
        // Windows player and editor give dataPath/../Surveys/windows, the macOS player
        // dataPath/../../Surveys/osx, the macOS editor dataPath/osx, and any other platform
        // dataPath unchanged.
        string surveyPath = Application.dataPath;

        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            surveyPath = Path.Combine(Application.dataPath, "../../Surveys");
        }
        else if (Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor)
        {
            surveyPath = Path.Combine(Application.dataPath, "../Surveys");
        }

        if (Application.platform == RuntimePlatform.WindowsPlayer
                 || Application.platform == RuntimePlatform.WindowsEditor)
        {
            surveyPath = Path.Combine(surveyPath, "windows");
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer
                 || Application.platform == RuntimePlatform.OSXEditor)
        {
            surveyPath = Path.Combine(surveyPath, "osx");
        }

        return surveyPath;
    }

    //read - get all the asset bundle meta files from the specified directory
    public static List<AssetBundleMeta> GetStandaloneAssetBundleMetas()
    {
        var result = new List<AssetBundleMeta>();
        try
        {
            // Any error, such as a missing survey directory, returns the metas collected before
            // it.
            var assetPath = StandaloneSurveyDirectory();
            var assetlist = Directory.GetFiles(assetPath, "*.survey");
            foreach (var path in assetlist)
            {
                // Replaces the trailing "survey" with "json" and keeps the dot:
                // "Surveys/site.survey" becomes "Surveys/site.json"; bundles without that file are
                // skipped.
                var metaPath = path.Substring(0, path.Length - 6) + "json";
                if (File.Exists(metaPath))
                {
                    var meta = AssetBundleMeta.LoadAssetBundleMeta(metaPath);
                    if (meta != null)
                    {
                        result.Add(meta);
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return result;
    }
}
