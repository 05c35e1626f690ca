/*
 * Keeps the viewer's persisted user settings and raises SaveEvent after each change it makes, so
 * the subscriber can write the whole object out. Every property setter and every helper that
 * alters state ends in Save(). The public dictionary fields do not save when edited directly, and
 * neither do edits inside a dictionary returned by a property. View states and default CRS ids are
 * keyed by AssetBundleMeta.FileName.
 */
using Assets.SurveyViewer.Model;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.SurveyViewer.Controller
{
    [Serializable]
    public class ViewerSettings
    {
        /// <summary>
        /// Chooses the text layout that ViewerController.CopyPointToClipboard produces.
        /// </summary>
        [Serializable]
        public enum ClipboardFormatEnum
        {
            TabSeparated,
            CommaSeparated,
            JSON
        }
        private string lastAssetBundle;
        private string pointSaveFile;
        private string userName;
        /// <summary>
        /// Fixed list that GetAllowedAssetBundleUnityVersions appends after the running and
        /// override versions.
        /// </summary>
        private List<string> AllowedAssetBundleUnityVersions;
        private Dictionary<string, Vector2> panelPositions;
        private Dictionary<string, Vector2> panelSizes;
        private string lastSurvey;
        private DateTime lastTimeMotdShown;
        private string lastVersionIgnored;
        private SavedCognitoUser savedCognitoUser;
        private bool rememberUser;
        private string assetBundleCacheLocation;
        private bool offlineMode;
        private LengthUnit displayUnits;
        private string assetBundleUnityVersionOverride;
        private bool autohideToolbars;
        private ClipboardFormatEnum clipboardFormat;
        private string surveyClass;
        private string surveyMode;

        public string LastAssetBundle
        {
            get => lastAssetBundle;
            set
            {
                lastAssetBundle = value;
                this.Save();
            }
        }

        public string PointSaveFile
        {
            get => pointSaveFile;
            set
            {
                pointSaveFile = value;
                this.Save();
            }
        }

        public string UserName
        {
            get => userName;
            set
            {
                userName = value;
                this.Save();
            }
        }
        /// <summary>
        /// Maps a survey title to a model title; change it through the helpers below so the change
        /// is saved.
        /// </summary>
        public Dictionary<string, string> LastSurveyModels;
        /// <summary>
        /// Assigning a new dictionary saves; adding or changing entries in the returned one does
        /// not.
        /// </summary>
        public Dictionary<string, Vector2> PanelPositions
        {
            get => panelPositions;
            set
            {
                panelPositions = value;
                this.Save();
            }
        }
        public Dictionary<string, Vector2> PanelSizes
        {
            get => panelSizes;
            set
            {
                panelSizes = value;
                this.Save();
            }
        }
        public string LastSurvey
        {
            get => lastSurvey;
            set
            {
                lastSurvey = value;
                this.Save();
            }
        }
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real time, until a time is stored.
        /// </summary>
        public DateTime LastTimeMotdShown
        {
            get => lastTimeMotdShown;
            set
            {
                lastTimeMotdShown = value;
                this.Save();
            }
        }
        public string LastVersionIgnored
        {
            get => lastVersionIgnored;
            set
            {
                lastVersionIgnored = value;
                this.Save();
            }
        }
        public SavedCognitoUser SavedCognitoUser
        {
            get => savedCognitoUser;
            set
            {
                savedCognitoUser = value;
                this.Save();
            }
        }
        public bool RememberUser
        {
            get => rememberUser;
            set
            {
                rememberUser = value;
                this.Save();
            }
        }
        public string AssetBundleCacheLocation
        {
            get => assetBundleCacheLocation;
            set
            {
                assetBundleCacheLocation = value;
                this.Save();
            }
        }
        public string AssetBundleUnityVersionOverride
        {
            get => assetBundleUnityVersionOverride;
            set
            {
                assetBundleUnityVersionOverride = value;
                this.Save();
            }
        }

        public bool OfflineMode
        {
            get => offlineMode;
            set
            {
                offlineMode = value;
                this.Save();
            }
        }
        /// <summary>
        /// Persistence reads and writes this string as DateTime ticks; see GetFirstOfflineTime.
        /// </summary>
        public string SurveyClass
        {
            get => surveyClass;
            set
            {
                surveyClass = value;
                this.Save();
            }
        }
        /// <summary>
        /// Persistence stores a TimeSpan's ticks here; see GetMaxOfflineTime.
        /// </summary>
        public string SurveyMode
        {
            get => surveyMode;
            set
            {
                surveyMode = value;
                this.Save();
            }
        }
        public bool AutohideToolbars
        {
            get => autohideToolbars;
            set
            {
                autohideToolbars = value;
                this.Save();
            }
        }
        public LengthUnit DisplayUnits
        {
            get => displayUnits;
            set
            {
                displayUnits = value;
                this.Save();
            }
        }

        public ClipboardFormatEnum ClipboardFormat
        {
            get => clipboardFormat;
            set
            {
                clipboardFormat = value;
                this.Save();
            }
        }

        /// <summary>
        /// Keyed by AssetBundleMeta.FileName; use WriteViewState so the change is saved.
        /// </summary>
        public Dictionary<string, ViewState> ViewStates;

        /// <summary>
        /// Keyed by AssetBundleMeta.FileName, holding the CrsId chosen for that bundle.
        /// </summary>
        public Dictionary<string, long> CrsIds;

        [NonSerialized]
        public Action SaveEvent;

        /// <summary>
        /// SaveEvent is null until Persistence subscribes, so the constructor's setter calls below
        /// write nothing.
        /// </summary>
        private void Save()
        {
            SaveEvent?.Invoke();
        }

        /// <summary>
        /// Each property assignment goes through its setter. lastAssetBundle, pointSaveFile,
        /// assetBundleCacheLocation and surveyMode stay null, and clipboardFormat stays
        /// TabSeparated, the first enum value.
        /// </summary>
        public ViewerSettings()
        {
            AllowedAssetBundleUnityVersions = new List<string>() { "2020.3.20f1" };
            UserName = "";
            PanelPositions = new Dictionary<string, Vector2>();
            PanelSizes = new Dictionary<string, Vector2>();
            LastSurveyModels = new Dictionary<string, string>();
            LastSurvey = "";
            LastTimeMotdShown = DateTime.MinValue;
            LastVersionIgnored = "0.0.0.0";
            SavedCognitoUser = null;
            RememberUser = true;
            OfflineMode = false;
            SurveyClass = "";
            ViewStates = new Dictionary<string, ViewState>();
            CrsIds = new Dictionary<string, long>();
            DisplayUnits = LengthUnit.metre;
            AssetBundleUnityVersionOverride = "";
            AutohideToolbars = false;
        }

        public bool ExistsLastSurveyModel(string surveyTitle)
        {
            return this.LastSurveyModels.ContainsKey(surveyTitle);
        }

        /// <summary>
        /// Removing a title that is not present is not an error; the settings are saved either way.
        /// </summary>
        public void RemoveLastSurveyModel(string surveyTitle)
        {
            this.LastSurveyModels.Remove(surveyTitle);
            Save();
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if the title is already present, so check
        /// ExistsLastSurveyModel or remove it first.
        /// </summary>
        public void AddLastSurveyModel(string surveyTitle, string modelTitle)
        {
            this.LastSurveyModels.Add(surveyTitle, modelTitle);
            Save();
        }

        /// <summary>
        /// Replaces or adds the state for this bundle's file name, then saves.
        /// </summary>
        public void WriteViewState(AssetBundleMeta meta, ViewState viewState)
        {
            if (ViewStates.ContainsKey(meta.FileName))
            {
                ViewStates[meta.FileName] = viewState;
            }
            else
            {
                ViewStates.Add(meta.FileName, viewState);
            }
            this.Save();
        }

        /// <summary>
        /// A bundle with no stored state gets a new default ViewState, which is not stored.
        /// </summary>
        public ViewState GetViewState(AssetBundleMeta meta)
        {
            if (ViewStates.ContainsKey(meta.FileName))
            {
                return ViewStates[meta.FileName];
            }
            return new ViewState();
        }

        /// <summary>
        /// Nothing is stored or saved when meta is null or the CRS id is negative.
        /// </summary>
        public void SetDefaultCrsForModel(AssetBundleMeta meta, Crs crs)
        {
            if (meta != null && crs.CrsId >= 0)
            {
                if (CrsIds.ContainsKey(meta.FileName))
                    CrsIds[meta.FileName] = crs.CrsId;
                else
                    CrsIds.Add(meta.FileName, crs.CrsId);
                Save();
            }
        }


        /// <summary>
        /// Tries the stored id if it is still in meta.CRSs; if no id was stored, tries DefaultCrsId
        /// and stores it when found; otherwise returns the first CRS. A stored id missing from the
        /// list goes straight to CRSs[0] without checking DefaultCrsId, and an empty CRSs list
        /// throws there.
        /// </summary>
        public Crs GetDefaultCrsForModel(AssetBundleMeta meta)
        {
            if (meta == null)
                return null;
            if (CrsIds.ContainsKey(meta.FileName))
            {
                var crsid = CrsIds[meta.FileName];
                var crs = meta.CRSs.Find(x => x.CrsId == crsid);
                if (crs != null)
                    return crs;
            }
            else
            {
                var crs = meta.CRSs.Find(m => m.CrsId == meta.DefaultCrsId);
                if (crs != null)
                {
                    // Stores through the Persistence singleton's settings, which saves, so later
                    // lookups on those settings find the stored id first.
                    Persistence.Instance.Settings.SetDefaultCrsForModel(meta, crs);
                    return crs;
                }
            }
            return meta.CRSs[0];
        }

        /// <summary>
        /// Order is the running Unity version, then the override (empty when unset), then the fixed
        /// list; duplicates are kept.
        /// </summary>
        public List<string> GetAllowedAssetBundleUnityVersions()
        {
            var result = new List<string>();
            result.Add(Application.unityVersion);
            result.Add(AssetBundleUnityVersionOverride);
            result.AddRange(AllowedAssetBundleUnityVersions);
            return result;
        }
    }
}
