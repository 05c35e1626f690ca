/*
 * Sets up log4net before the first scene loads, using a config file in Unity's persistent data
 * folder that is created from a bundled resource the first time. UnityDebugAppender is an appender
 * that such a config can name to send output to the Unity console.
 */
using log4net;
using System;
using System.IO;
using UnityEngine;

namespace Assets.SurveyViewer.Controller
{
    public static class LoggingConfiguration
    {
        private static readonly string log4netxmlfile = "Reveal4D-Logging.config";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ConfigureLogging()
        {
            string path = Path.Combine(Application.persistentDataPath, log4netxmlfile );
            // An existing file is never overwritten, so edits to it survive restarts, and changes
            // to the bundled resource reach only installs with no file yet.
            if (!File.Exists(Path.Combine(Application.persistentDataPath, log4netxmlfile)))
            {
                // no file so generating default
                var textAsset = (TextAsset)Resources.Load("log4netconfig");

                // The ##logpath## placeholder becomes the persistent data path plus a file-name
                // prefix, so log files are written beside the config.
                File.WriteAllText(path, textAsset.text.Replace("##logpath##", Path.Combine(Application.persistentDataPath, "Reveal4D-")));
            }

                    // Load the Log4Net configuration file.
                    log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(path));

        }

    }

    public class UnityDebugAppender : log4net.Appender.AppenderSkeleton
    {
        protected override void Append(log4net.Core.LoggingEvent loggingEvent)
        {
            // Every level goes through Debug.Log, so errors show as plain console messages;
            // RenderLoggingEvent formats with the appender's configured layout.
            Debug.Log(RenderLoggingEvent(loggingEvent));
        }
    }
}
