/*
 * Owns the viewer and proxy settings objects and the two files behind them in Unity's persistent
 * data folder. A lazily created singleton loads both files and attaches Save to each object's
 * SaveEvent. After that, any change to either object rewrites both files as indented JSON and
 * publishes SettingsChanged on the PubSub hub. Initialising also clears Unity's asset bundle
 * cache. The first offline time and the maximum offline time are kept as tick strings in two
 * ViewerSettings string properties.
 */
using Assets.SurveyViewer.Controller;
using Assets.SurveyViewer.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using UnityEngine;

namespace Assets.SurveyViewer
{
    public class Persistence
    {
        private ViewerSettings _settings;
        private ProxySettings _proxySettings;

        private static Persistence instance = null;

        private static readonly string SettingsFilename = "viewer.settings";
        private static readonly string ProxySettingsFilename = "proxy.settings";


        /// <summary>
        /// The first read builds the object and runs Initialise, so the files are read and the
        /// cache cleared on that first access.
        /// </summary>
        public static Persistence Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Persistence();
                    instance.Initialise();
                }
                return instance;
            }
        }

        /// <summary>
        /// Kept only in memory; Save does not write it.
        /// </summary>
        public DbSystemInfo DbSystemInfo { get; set; }

        public ViewerSettings Settings
        {
            get
            {
                // Initialise runs again whenever _settings is null, reloading both files.
                if (_settings == null)
                    Initialise();

                return _settings;
            }
            set => _settings = value;
        }
        public ProxySettings ProxySettings
        {
            get
            {
                if (_proxySettings == null)
                    InitialiseProxy();

                return _proxySettings;
            }
            set => _proxySettings = value;
        }

        /// <summary>
        /// Load must run first so both objects exist before their SaveEvent handlers are attached.
        /// </summary>
        private void Initialise()
        {
            Load();
            _settings.SaveEvent += Save;
            // Load also reads the proxy settings, so InitialiseProxy never runs to attach this.
            _proxySettings.SaveEvent += Save;
            try
            {
                // Clears Unity's asset bundle cache on each initialisation; any exception is
                // swallowed so start-up continues.
                Caching.ClearCache();
            }
            catch { }
        }

        private void InitialiseProxy()
        {
            Load();
            _proxySettings.SaveEvent += Save;
            try
            {
                Caching.ClearCache();
            }
            catch { }
        }

        /// <summary>
        /// Writes both files on every change, whichever object raised it, the viewer settings
        /// first. Only IOException is caught; any other exception reaches the setter that started
        /// the save.
        /// </summary>
        private void Save()
        {
            try
            {
                File.WriteAllText(
                    Path.Combine(Application.persistentDataPath, SettingsFilename),
                    JsonConvert.SerializeObject(_settings, Formatting.Indented));
                File.WriteAllText(
                    Path.Combine(Application.persistentDataPath, ProxySettingsFilename),
                    JsonConvert.SerializeObject(_proxySettings, Formatting.Indented));
                // Published with a null message, so subscribers learn only that some setting
                // changed.
                PubSub.Hub.Default.Publish<SettingsChanged>(null);
            }
            catch (IOException e)
            {
                Debug.Log("Error save settings " + e);
            }
        }

        /// <summary>
        /// A missing file, or one holding the JSON literal null, gives a new default object. Only
        /// IOException is caught, so malformed JSON throws from here.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(Path.Combine(Application.persistentDataPath, SettingsFilename)))
                {
                    string text = File.ReadAllText(Path.Combine(Application.persistentDataPath, SettingsFilename));
                    // Json.NET builds the object through its constructor and then sets stored
                    // properties through their setters; no handler is attached yet, so nothing is
                    // written back.
                    _settings = JsonConvert.DeserializeObject<ViewerSettings>(text);
                    if (_settings == null)
                        _settings = new ViewerSettings();
                }
                else
                {
                    _settings = new ViewerSettings();
                }

                if (File.Exists(Path.Combine(Application.persistentDataPath, ProxySettingsFilename)))
                {
                    string text = File.ReadAllText(Path.Combine(Application.persistentDataPath, ProxySettingsFilename));
                    _proxySettings = JsonConvert.DeserializeObject<ProxySettings>(text);
                    if (_proxySettings == null)
                        _proxySettings = new ProxySettings();
                }
                else
                {
                    _proxySettings = new ProxySettings();
                }
            }
            catch (IOException e)
            {
                Debug.Log("Error loading settings " + e);
            }
        }

        /// <summary>
        /// Reads SurveyClass as DateTime ticks; an empty, null or non-numeric value returns the
        /// current time.
        /// </summary>
        public DateTime GetFirstOfflineTime()
        {
            var offlineTime = DateTime.Now;
            if (long.TryParse(Settings.SurveyClass, out long ticks))
            {
                offlineTime = new DateTime(ticks);
            }
            return offlineTime;
        }

        /// <summary>
        /// Assigning SurveyClass triggers a save, so the time reaches disk at once.
        /// </summary>
        public void SetFirstOfflineTime()
        {
            var offlineTime = DateTime.Now;
            Settings.SurveyClass = offlineTime.Ticks.ToString();
        }

        /// <summary>
        /// Stores the span's ticks in SurveyMode; 7 days is 6048000000000 ticks. The day count is
        /// not checked.
        /// </summary>
        public void SetMaxOfflineDays(int days)
        {
            var maxOfflineTime = new TimeSpan(days, 0, 0, 0);
            Settings.SurveyMode = maxOfflineTime.Ticks.ToString();
        }

        /// <summary>
        /// Falls back to 7 days when SurveyMode is null, empty or not a number, which holds for new
        /// settings because the constructor never sets it.
        /// </summary>
        public TimeSpan GetMaxOfflineTime()
        {
            var maxOfflineTime = new TimeSpan(7, 0, 0, 0);
            if (long.TryParse(Settings.SurveyMode, out long ticks))
            {
                maxOfflineTime = new TimeSpan(ticks);
            }
            return maxOfflineTime;
        }
    }
}
