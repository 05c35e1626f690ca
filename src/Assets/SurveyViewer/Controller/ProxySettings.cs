/*
 * Holds proxy host, port, credentials and PAC script address, raising SaveEvent after every
 * property change so a subscriber can write them out; Persistence attaches that handler after
 * loading.
 */
using System;

namespace Assets.SurveyViewer.Controller
{
    [Serializable]
    public class ProxySettings
    {
        private string proxyAddress;
        private string proxyPort;
        private string proxyUsername;
        private string proxyPassword;
        private string pacScriptAddress;

        /// <summary>
        /// NonSerialized keeps the handler list out of the stored settings; it stays null until
        /// Persistence attaches Save.
        /// </summary>
        [NonSerialized]
        public Action SaveEvent;

        public string ProxyAddress
        {
            get => proxyAddress;
            set
            {
                proxyAddress = value;
                Save();
            }
        }
        public string ProxyPort
        {
            get => proxyPort;
            set
            {
                proxyPort = value;
                Save();
            }
        }
        public string ProxyUsername
        {
            get => proxyUsername;
            set
            {
                proxyUsername = value;
                Save();
            }
        }
        public string ProxyPassword
        {
            get => proxyPassword;
            set
            {
                proxyPassword = value;
                Save();
            }
        }
        public string PacScriptAddress
        {
            get => pacScriptAddress;
            set
            {
                pacScriptAddress = value;
                Save();
            }
        }

        /// <summary>
        /// With nothing subscribed the call does nothing, which covers the constructor's setter
        /// calls and Json.NET filling a new object during load.
        /// </summary>
        private void Save()
        {
            SaveEvent?.Invoke();
        }

        /// <summary>
        /// Every value starts as an empty string rather than null; the port is plain text with no
        /// parsing or range check.
        /// </summary>
        public ProxySettings()
        {
            ProxyAddress = "";
            ProxyUsername = "";
            ProxyPassword = "";
            ProxyPort = "";
            PacScriptAddress = "";
        }
    }
}
