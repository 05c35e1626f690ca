/*
 * Static helpers for file names and folders: one drops the last extension from a name, the other
 * picks a base folder per platform from Unity's data path or HOME.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Assets.SurveyViewer.Utils
{
    public static class FileUtils
    {
        public static string GetFileNameWithoutExtension(this string name)
        {
            string onlyFileName = name;

            // File may have multiple extensions .tar.gz
            // https://stackoverflow.com/questions/462843/how-to-get-rid-of-all-extensions-from-file-name
            Match mtch = Regex.Match(name, @"(.+?)(\.[^.]*$|$)");
            // The lazy first group stops before the final dot-extension, so "archive.tar.gz" gives
            // "archive.tar" and ".profile" stays whole; an empty name fails the match and comes
            // back unchanged.
            if (mtch.Success && mtch.Groups.Count > 1 && mtch.Groups[1].Success)
            {
                onlyFileName = mtch.Groups[1].Value;
            }

            return onlyFileName;
        }

        public static string ExeDirectory()
        {
            string exe = Application.dataPath;

            // required for steam builds otherwise .steam folder gets considered executable path
            if(Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {

                // cant user .StratupPath for Mac as .exe is in different path
                exe = Path.GetFullPath(Environment.GetEnvironmentVariable("HOME"));

            }
            else if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                // dataPath plus "../" names the folder above the data folder; Path.Combine does
                // not collapse the "..".
                exe = Path.Combine(Application.dataPath, @"../");
            }

            return exe;
        }
    }
}
