/*
 * Compares version strings of the form major.minor.patch.build-suffix against the running
 * Application.version. Each string is parsed to up to four integers and compared component by
 * component; the first differing component decides, and equal-length, all-equal lists count as
 * equal. IsThisVersionCompatible and IsVersionLessThanOrEqualToClient both return true when the
 * given version is at or below the running one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.SurveyViewer.Utils
{
    public class VersionUtils
    {

        public static bool IsThisVersionCompatible(string oldestAllowedSurveyViewerVersion)
        {
            bool compatible = false;

            if(IsVersionLessThanClient(oldestAllowedSurveyViewerVersion) || IsCurrentVersionEqual(oldestAllowedSurveyViewerVersion))
            {
                compatible = true;
            }

            return compatible;
        }


        /// <summary>
        /// Parses the first three dot parts and the part of the fourth before '-'; any failure
        /// stops parsing and keeps what was read, e.g. "2.1.0" gives [2,1,0] and "2.x.0.5" gives
        /// [2].
        /// </summary>
        private static List<int> ParseVersionString(string version)
        {
            var result = new List<int>();

            try
            {
                var parts = version.Split('.');

                for(int n = 0; n < 3; n++)
                {
                    result.Add(int.Parse(parts[n]));
                }

                var buildParts = parts[3].Split('-');
                result.Add(int.Parse(buildParts[0]));
            } 
            catch 
            { }

            return result;
        }

        public static string CurrentVersion()
        {
            return Application.version;
        }

        public static bool IsCurrentVersionEqual(string currentSurveyViewerVersion)
        {
            var clientVer = ParseVersionString(currentSurveyViewerVersion);
            var currentVer = ParseVersionString(Application.version);

            if(currentVer.Count == clientVer.Count)
            {
                for(var n = 0; n < currentVer.Count; n++)
                {
                    if(clientVer[n] != currentVer[n])
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        public static bool IsVersionLessThanOrEqualToClient(string version)
        {
            bool less = false;

            if(IsVersionLessThanClient(version) || IsCurrentVersionEqual(version))
            {
                less = true;
            }

            return less;

        }

        private static bool IsVersionLessThanClient(string version)
        {

            var serverVer = ParseVersionString(version);
            var clientVer = ParseVersionString(Application.version);

            for (var n = 0; n < 4; n++)
            {
                // Only components both lists have are compared; if they all tie, the result is
                // false, so equal versions are not less.
                if(clientVer.Count > n && serverVer.Count > n)
                {
                    if(serverVer[n] < clientVer[n])
                    {
                        return true;
                    }
                    else if(serverVer[n] > clientVer[n])
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        public static bool IsVersionGreaterThanClient(string version)
        {
            var serverVer = ParseVersionString(version);
            var clientVer = ParseVersionString(Application.version);

            for (var n = 0; n < 4; n++)
            {
                if (clientVer.Count > n && serverVer.Count > n)
                {
                    if (serverVer[n] > clientVer[n])
                    {
                        return true;
                    }
                    else if (serverVer[n] < clientVer[n])
                    {
                        return false;
                    }
                }
            }
            
            return false;
        }

    }
}
