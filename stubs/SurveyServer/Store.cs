// Stand-in for the survey server's database and API commands: the data of DATA_FOLDER/data.json
// (SystemInfo, Groups, Users, and Surveys with their Models, AssetBundles, Crss, CrsConversions and
// Annotations, each stored in the viewer's JSON form; an asset bundle also names its NativeCrsId),
// held in memory and changed by the commands, with the model files beside it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ApiUtils;

namespace SurveyServer
{
    public class Store
    {
        // ApiClient waits for ErrorCode.Success; OK (0) where the viewer's enum has no such name.
        static readonly ErrorCode Success = Enum.TryParse("Success", out ErrorCode code) ? code : ErrorCode.OK;
        static readonly HashSet<string> NotCompared = new HashSet<string> { "ToDelete", "IsLocked", "SurveyId" };
        // The viewer's User permission bits that the server checks.
        const uint PermissionsGroupAdmin = 0x0001, PermissionsRootUser = 0x0020, PermissionsAllowLockingUnLocking = 0x0080;

        public bool Verbose;
        readonly object sync = new object();
        readonly string folder, fileUrl, webSocketUrl;
        readonly Action<string> broadcast;
        readonly JObject data;
        readonly Dictionary<string, long> lastIds = new Dictionary<string, long>();

        // The call being answered.
        NameValueCollection query;
        JObject user;

        public Store(string folder, string fileUrl, string webSocketUrl, Action<string> broadcast)
        {
            this.folder = folder;
            this.fileUrl = fileUrl;
            this.webSocketUrl = webSocketUrl;
            this.broadcast = broadcast;
            data = JObject.Parse(File.ReadAllText(Path.Combine(folder, "data.json")));
        }

        JArray Surveys => (JArray)data["Surveys"];

        public string Call(string command, NameValueCollection query, string body, string authorization)
        {
            ErrorCode code = Success;
            string details = "";
            JToken result = null;
            lock (sync)
            {
                this.query = query;
                user = null;
                try
                {
                    result = Run(command, body, authorization);
                }
                catch (SurveyServerException ex)
                {
                    code = ex.ErrorCode;
                    details = ex.ErrorDetails;
                }
                catch (Exception ex)
                {
                    code = ErrorCode.InvalidParameter;
                    details = ex.Message;
                }
                if (Verbose)
                {
                    Console.Error.WriteLine(command + " " + (string)user?["UserName"] + " -> " + code + " " + details);
                }
            }
            var answer = new JObject
            {
                ["ErrorData"] = new JObject { ["ErrorCode"] = (int)code, ["ErrorName"] = ErrorCodeToString(code), ["ErrorDetails"] = details },
                ["Data"] = result
            };
            return answer.ToString(Formatting.None);
        }

        JToken Run(string command, string body, string authorization)
        {
            switch (command)
            {
                case "GetApiSettings":
                    return new JObject
                    {
                        ["Version"] = 2,
                        ["UserPoolId"] = "eu-west-1_SurveyServer",
                        ["UserPoolClientId"] = "surveyserver",
                        ["AwsRegion"] = "eu-west-1",
                        ["AssetBundleBucket"] = "surveyserver-models",
                        ["DBInstanceAddress"] = "127.0.0.1",
                        ["UserPoolArn"] = "arn:aws:cognito-idp:eu-west-1:000000000000:userpool/eu-west-1_SurveyServer",
                        ["Name"] = "SurveyServer",
                        ["WebSocketUrl"] = webSocketUrl
                    };
                case "notice":
                    var text = JObject.Parse(body);
                    Notify(new JObject { ["action"] = "text", ["From"] = text["From"], ["Text"] = text["Text"], ["TextMessageType"] = text["TextMessageType"] ?? "Info" });
                    return null;
            }

            if (string.IsNullOrEmpty(authorization))
            {
                throw new SurveyServerException(ErrorCode.UserMustLogin, "No token");
            }
            string name = TokenUser(authorization, "id");
            if (name == null)
            {
                throw new SurveyServerException(ErrorCode.UserMustLogin, "Token expired or not valid");
            }
            user = FindUser(name) ?? throw new SurveyServerException(ErrorCode.UserNotAuthorised, "Unknown user " + name);

            JObject survey, bundle;
            switch (command)
            {
                case "GetCurrentUser":
                    return user;
                case "GetSystemInfo":
                    return data["SystemInfo"];
                case "GetAllSurveyNames":
                    return new JArray(Surveys.Cast<JObject>().Where(CanSee).Select(s => new JObject { ["SurveyId"] = s["SurveyId"], ["Title"] = s["Title"] }));
                case "GetAllSurveys":
                    return new JArray(Surveys.Cast<JObject>().Where(CanSee).Select(SurveyOut)
                        .Where(s => query[PARAMETER_UNITY_VERSION] == null || s["AssetBundles"].Any()));
                case "GetSurvey":
                    return SurveyOut(Survey(Id(PARAMETER_SURVEYID)));
                case "GetAssetBundlesForSurvey":
                    survey = Survey(Id(PARAMETER_SURVEYID));
                    return new JArray(Rows(survey, "AssetBundles").Where(VersionAllowed).Select(b => BundleOut(survey, b)));
                case "GetAssetBundleMeta":
                    survey = BundleSurvey(Id(PARAMETER_ASSETBUNDLEID), out bundle);
                    return BundleOut(survey, bundle);
                case "GetAssetBundleUrl":
                    BundleSurvey(Id(PARAMETER_ASSETBUNDLEID), out bundle);
                    return fileUrl + Uri.EscapeDataString((string)bundle["FileName"]);
                case "CreateUser":
                    return CreateUser();
                case "CreateSurvey":
                    return CreateSurvey();
                case "CreateAssetBundleMeta":
                    return CreateAssetBundleMeta();
                case "SetDefaultCrs":
                    survey = Survey(Id(PARAMETER_SURVEY_ID));
                    bundle = Row(survey, "AssetBundles", "AssetBundleId", Id(PARAMETER_ASSETBUNDLEID), ErrorCode.ErrorGettingAssetBundleMeta);
                    bundle["DefaultCrsId"] = Row(survey, "Crss", "CrsId", Id(PARAMETER_CRS_ID), ErrorCode.ErrorSettingDefaultCrs)["CrsId"];
                    Notify("AssetBundles", "update", bundle["AssetBundleId"], BundleOut(survey, bundle));
                    return null;
                case "ChangeCrsLock":
                    survey = LockSurvey();
                    var crs = Row(survey, "Crss", "CrsId", Id(PARAMETER_CRS_ID), ErrorCode.ErrorSettingCrsLock);
                    crs["IsLocked"] = Flag(PARAMETER_IS_LOCKED);
                    Notify("Crss", "update", crs["CrsId"], CrsOut(survey, (long)crs["CrsId"]));
                    return null;
                case "ChangeCrsConversionLock":
                    survey = LockSurvey();
                    var conversion = Row(survey, "CrsConversions", "CrsConversionId", Id(PARAMETER_CRSCONVERSION_ID), ErrorCode.ErrorSettingCrsConversionLock);
                    conversion["IsLocked"] = Flag(PARAMETER_IS_LOCKED);
                    Notify("CrsConversions", "update", conversion["CrsConversionId"], conversion);
                    return null;
                case "ChangeAnnotationLock":
                    survey = LockSurvey();
                    var annotation = Row(survey, "Annotations", "AnnotationId", Id(PARAMETER_ANNOTATION_ID), ErrorCode.ErrorSettingAnnotationLock);
                    annotation["IsLocked"] = Flag(PARAMETER_IS_LOCKED);
                    Notify("Annotations", "update", annotation["AnnotationId"], annotation);
                    return null;
            }

            // The commands sent as a JSON body: {"SurveyId":..,"Annotations":[..]} or {"SurveyId":..,"crs":{..}}.
            if (!new[] { "UpdateAnnotations", "CreateCrs", "UpdateCrs", "DeleteCrs" }.Contains(command))
            {
                throw new SurveyServerException(ErrorCode.InvalidParameter, "Unknown command " + command);
            }
            var parameters = JObject.Parse(body);
            survey = Survey((long)parameters["SurveyId"]);
            if (command == "UpdateAnnotations")
            {
                return UpdateAnnotations(survey, parameters[PARAMETER_ANNOTATION_LIST_JSON] as JArray ?? throw Missing(PARAMETER_ANNOTATION_LIST_JSON));
            }
            var crsSent = parameters["crs"] as JObject ?? throw Missing("crs");
            if (command == "CreateCrs")
            {
                return CreateCrs(survey, crsSent);
            }
            if (command == "UpdateCrs")
            {
                UpdateCrs(survey, crsSent);
            }
            else
            {
                DeleteCrs(survey, crsSent);
            }
            return null;
        }

        public JObject UserForAccessToken(string token)
        {
            lock (sync)
            {
                string name = TokenUser(token, "access");
                return name == null ? null : FindUser(name);
            }
        }

        // The user named by a sign-in stand-in token "KIND.<base64url(username)>.<expiry Unix seconds>",
        // or null when it is malformed or expired.
        static string TokenUser(string token, string kind)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length != 3 || parts[0] != kind || !long.TryParse(parts[2], out long expiry) || expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return null;
            }
            try
            {
                string text = parts[1].Replace('-', '+').Replace('_', '/');
                return Encoding.UTF8.GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=')));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        JObject FindUser(string name)
        {
            return data["Users"].Cast<JObject>().FirstOrDefault(u => string.Equals((string)u["UserName"], name, StringComparison.OrdinalIgnoreCase));
        }

        // A model file named by an asset bundle, or null.
        public byte[] ModelFile(string fileName)
        {
            lock (sync)
            {
                bool known = Surveys.SelectMany(s => s["AssetBundles"]).Any(b => (string)b["FileName"] == fileName);
                string path = Path.Combine(folder, fileName);
                return known && Path.GetFileName(fileName) == fileName && File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
        }

        #region Parameters and look-ups

        static SurveyServerException Missing(string name)
        {
            return new SurveyServerException(ErrorCode.MissingParameter, "Must include " + name);
        }

        string Param(string name)
        {
            string value = query[name];
            return string.IsNullOrEmpty(value) ? throw Missing(name) : value;
        }

        long Id(string name)
        {
            return long.TryParse(Param(name), out long id) ? id : throw new SurveyServerException(ErrorCode.InvalidParameter, name);
        }

        bool Flag(string name)
        {
            return bool.TryParse(Param(name), out bool flag) ? flag : throw new SurveyServerException(ErrorCode.InvalidParameter, name);
        }

        bool Can(uint permission)
        {
            return ((ulong)user["Permissions"] & permission) != 0;
        }

        bool CanSee(JObject survey)
        {
            return survey["Groups"].Any(g => user["Groups"].Any(u => (long)u["Id"] == (long)g["Id"]));
        }

        // The unityversion filter: a JSON list of the Unity versions whose bundles the viewer loads.
        bool VersionAllowed(JObject bundle)
        {
            string versions = query[PARAMETER_UNITY_VERSION];
            return versions == null || JArray.Parse(versions).Any(v => (string)v == (string)bundle["UnityVersion"]);
        }

        JObject Survey(long id)
        {
            var survey = Surveys.Cast<JObject>().FirstOrDefault(s => (long)s["SurveyId"] == id)
                ?? throw new SurveyServerException(ErrorCode.CannotFindSurvey, "Survey " + id);
            return CanSee(survey) ? survey : throw new SurveyServerException(ErrorCode.UserCannotAccessSurvey, "Survey " + id);
        }

        JObject LockSurvey()
        {
            var survey = Survey(Id(PARAMETER_SURVEY_ID));
            return Can(PermissionsAllowLockingUnLocking) ? survey : throw new SurveyServerException(ErrorCode.UserCannotChangeLock, "");
        }

        JObject BundleSurvey(long id, out JObject bundle)
        {
            foreach (JObject survey in Surveys)
            {
                bundle = Rows(survey, "AssetBundles").FirstOrDefault(b => (long)b["AssetBundleId"] == id);
                if (bundle != null)
                {
                    return Survey((long)survey["SurveyId"]);
                }
            }
            throw new SurveyServerException(ErrorCode.ErrorGettingAssetBundleMeta, "Asset bundle " + id);
        }

        static IEnumerable<JObject> Rows(JObject survey, string table)
        {
            return survey[table].Cast<JObject>();
        }

        static JObject Row(JObject survey, string table, string key, long id, ErrorCode notFound)
        {
            return Rows(survey, table).FirstOrDefault(r => (long)r[key] == id) ?? throw new SurveyServerException(notFound, key + " " + id);
        }

        static JObject ConversionTo(JObject survey, long crsId)
        {
            return Rows(survey, "CrsConversions").FirstOrDefault(c => (long)c["CrsIdTo"] == crsId);
        }

        // A new id for a table, as a database sequence gives it.
        long NextId(string table, string key)
        {
            if (!lastIds.ContainsKey(table))
            {
                var rows = table == "Surveys" ? Surveys : table == "Users" ? data["Users"] : Surveys.SelectMany(s => s[table]);
                lastIds[table] = rows.Select(r => (long)r[key]).DefaultIfEmpty(0).Max();
            }
            return ++lastIds[table];
        }

        #endregion

        #region Answers

        JObject SurveyOut(JObject survey)
        {
            return new JObject
            {
                ["SurveyId"] = survey["SurveyId"],
                ["Title"] = survey["Title"],
                ["Groups"] = survey["Groups"],
                ["Models"] = survey["Models"],
                ["AssetBundles"] = new JArray(Rows(survey, "AssetBundles").Where(VersionAllowed).Select(b => BundleOut(survey, b))),
                ["Crss"] = new JArray(Rows(survey, "Crss").Select(c => CrsOut(survey, (long)c["CrsId"]))),
                ["OrphanedCrss"] = new JArray(Rows(survey, "Crss").Where(c => !(bool)c["IsNative"] && ConversionTo(survey, (long)c["CrsId"]) == null)),
                ["CrsConversions"] = survey["CrsConversions"],
                ["Annotations"] = survey["Annotations"]
            };
        }

        // A CRS with the conversion from its parent and that parent (in the same form) filled in.
        static JObject CrsOut(JObject survey, long crsId)
        {
            var crs = (JObject)Row(survey, "Crss", "CrsId", crsId, ErrorCode.ErrorGettingCrs).DeepClone();
            var conversion = ConversionTo(survey, crsId);
            if (conversion != null)
            {
                crs["Conversion"] = conversion.DeepClone();
                crs["Parent"] = CrsOut(survey, (long)conversion["CrsIdFrom"]);
            }
            return crs;
        }

        // An asset bundle with its hash (the file's MD5) and its CRSs: the tree from its native CRS.
        JObject BundleOut(JObject survey, JObject bundle)
        {
            var result = (JObject)bundle.DeepClone();
            var tree = new List<long> { (long)result["NativeCrsId"] };
            result.Remove("NativeCrsId");
            for (int i = 0; i < tree.Count; i++)
            {
                long parent = tree[i];
                tree.AddRange(Rows(survey, "CrsConversions").Where(c => (long)c["CrsIdFrom"] == parent).Select(c => (long)c["CrsIdTo"]));
            }
            result["CRSs"] = new JArray(tree.Select(id => CrsOut(survey, id)));
            string path = Path.Combine(folder, (string)bundle["FileName"] ?? "");
            string hash = "";
            if (File.Exists(path))
            {
                using (var md5 = MD5.Create())
                {
                    hash = string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
                }
            }
            result["HashWindows"] = hash;
            result["HashOsx"] = hash;
            result["SurveyId"] = survey["SurveyId"];
            return result;
        }

        void Notify(string table, string changedType, JToken id, JToken rowData = null)
        {
            var notice = new JObject { ["action"] = "db", ["Table"] = table, ["ChangedType"] = changedType, ["Id"] = id };
            if (rowData != null)
            {
                notice["RowData"] = rowData;
            }
            Notify(notice);
        }

        void Notify(JObject notice)
        {
            broadcast(notice.ToString(Formatting.None));
        }

        #endregion

        #region Changes

        JToken CreateUser()
        {
            if (!Can(PermissionsGroupAdmin | PermissionsRootUser))
            {
                throw new SurveyServerException(ErrorCode.UserMustBeAdmin, "");
            }
            string name = Param(PARAMETER_USERNAME);
            if (FindUser(name) != null)
            {
                throw new SurveyServerException(ErrorCode.DatabaseUserAlreadyExists, name);
            }
            string groupName = Param(PARAMETER_GROUPNAME);
            var group = data["Groups"].FirstOrDefault(g => (string)g["Name"] == groupName) ?? throw new SurveyServerException(ErrorCode.ErrorGettingGroup, groupName);
            long id = NextId("Users", "Id");
            ((JArray)data["Users"]).Add(new JObject
            {
                ["Id"] = id,
                ["CognitoId"] = Guid.NewGuid().ToString(),
                ["UserName"] = name,
                ["Permissions"] = ulong.Parse(Param(PARAMETER_PERMISSIONS)),
                ["Groups"] = new JArray(group),
                ["ApiKey"] = Guid.NewGuid().ToString()
            });
            return id;
        }

        JToken CreateSurvey()
        {
            if (!Can(PermissionsGroupAdmin | PermissionsRootUser))
            {
                throw new SurveyServerException(ErrorCode.UserMustBeAdmin, "");
            }
            long groupId = Id(PARAMETER_GROUPID);
            var group = data["Groups"].FirstOrDefault(g => (long)g["Id"] == groupId) ?? throw new SurveyServerException(ErrorCode.ErrorGettingGroup, "Group " + groupId);
            var survey = new JObject
            {
                ["SurveyId"] = NextId("Surveys", "SurveyId"),
                ["Title"] = Param(PARAMETER_SURVEY_TITLE),
                ["Groups"] = new JArray(group),
                ["Models"] = new JArray(),
                ["AssetBundles"] = new JArray(),
                ["Crss"] = new JArray(),
                ["CrsConversions"] = new JArray(),
                ["Annotations"] = new JArray()
            };
            Surveys.Add(survey);
            Notify("Surveys", "add", survey["SurveyId"], SurveyOut(survey));
            return survey["SurveyId"];
        }

        // Adds the bundle; its native CRS is the first of its CRSs when that one is in the survey,
        // else a new native CRS made from that first one (or from the title).
        JToken CreateAssetBundleMeta()
        {
            var survey = Survey(Id(PARAMETER_SURVEY_ID));
            var meta = JObject.Parse(Param(PARAMETER_ASSETBUNDLEMETA_JSON));
            var first = (meta["CRSs"] as JArray)?.FirstOrDefault() as JObject;
            long nativeId = (long?)first?["CrsId"] ?? 0;
            if (!Rows(survey, "Crss").Any(c => (long)c["CrsId"] == nativeId))
            {
                nativeId = NextId("Crss", "CrsId");
                ((JArray)survey["Crss"]).Add(new JObject
                {
                    ["CrsId"] = nativeId,
                    ["Title"] = first?["Title"] ?? meta["Title"],
                    ["Notes"] = first?["Notes"] ?? "",
                    ["Unit"] = first?["Unit"] ?? 2,
                    ["IsLocal"] = false,
                    ["IsLocked"] = false,
                    ["IsNative"] = true,
                    ["SurveyId"] = survey["SurveyId"]
                });
                Notify("Crss", "add", nativeId, CrsOut(survey, nativeId));
            }
            var bundle = new JObject
            {
                ["AssetBundleId"] = NextId("AssetBundles", "AssetBundleId"),
                ["Title"] = meta["Title"],
                ["FileName"] = meta["FileName"],
                ["UnityVersion"] = meta["UnityVersion"],
                ["CrcWindows"] = meta["CrcWindows"] ?? 0,
                ["CrcOsx"] = meta["CrcOsx"] ?? 0,
                ["ModelId"] = meta["ModelId"] ?? 0,
                ["NativeCrsId"] = nativeId,
                ["DefaultCrsId"] = nativeId,
                ["SurveyId"] = survey["SurveyId"]
            };
            ((JArray)survey["AssetBundles"]).Add(bundle);
            Notify("AssetBundles", "add", bundle["AssetBundleId"], BundleOut(survey, bundle));
            return bundle["AssetBundleId"];
        }

        // Creates (AnnotationId -1), updates and deletes (ToDelete) the annotations sent, refusing
        // the whole list if it would change or delete a locked one; answers all of the survey's.
        JToken UpdateAnnotations(JObject survey, JArray sent)
        {
            var stored = (JArray)survey["Annotations"];
            foreach (JObject annotation in sent)
            {
                long id = (long)annotation["AnnotationId"];
                var old = stored.Cast<JObject>().FirstOrDefault(a => (long)a["AnnotationId"] == id);
                bool delete = (bool?)annotation["ToDelete"] ?? false;
                if (id > 0 && old == null && !delete)
                {
                    throw new SurveyServerException(ErrorCode.ErrorUpdatingAnnotation, "Annotation " + id + " not found");
                }
                if (old != null && (bool)old["IsLocked"] && (delete || !Same(old, annotation)))
                {
                    throw new SurveyServerException(ErrorCode.AnnotationIsLocked, (string)old["HoverLabel"]);
                }
            }
            foreach (JObject annotation in sent)
            {
                long id = (long)annotation["AnnotationId"];
                var old = stored.Cast<JObject>().FirstOrDefault(a => (long)a["AnnotationId"] == id);
                var row = (JObject)annotation.DeepClone();
                row["ToDelete"] = false;
                row["SurveyId"] = survey["SurveyId"];
                if ((bool?)annotation["ToDelete"] ?? false)
                {
                    if (old != null)
                    {
                        old.Remove();
                        Notify("Annotations", "del", id);
                    }
                }
                else if (old == null)
                {
                    row["AnnotationId"] = NextId("Annotations", "AnnotationId");
                    row["IsLocked"] = false;
                    stored.Add(row);
                    Notify("Annotations", "add", row["AnnotationId"], row);
                }
                else if (!Same(old, annotation))
                {
                    row["IsLocked"] = old["IsLocked"];
                    old.Replace(row);
                    Notify("Annotations", "update", id, row);
                }
            }
            return stored;
        }

        // Adds the CRS under its Parent, with the conversion from that parent.
        JToken CreateCrs(JObject survey, JObject crs)
        {
            long parentId = (long?)(crs["Parent"] as JObject)?["CrsId"] ?? throw Missing("parent CRS");
            Row(survey, "Crss", "CrsId", parentId, ErrorCode.ErrorAddingCrs);
            long crsId = NextId("Crss", "CrsId");
            ((JArray)survey["Crss"]).Add(new JObject
            {
                ["CrsId"] = crsId,
                ["Title"] = crs["Title"],
                ["Notes"] = crs["Notes"],
                ["Unit"] = crs["Unit"] ?? 2,
                ["IsLocal"] = crs["IsLocal"] ?? true,
                ["IsLocked"] = false,
                ["IsNative"] = false,
                ["SurveyId"] = survey["SurveyId"]
            });
            var conversion = AddConversion(survey, parentId, crsId, (crs["Conversion"] as JObject)?["TransformSteps"] as JArray ?? new JArray());
            Notify("Crss", "add", crsId, CrsOut(survey, crsId));
            Notify("CrsConversions", "add", conversion["CrsConversionId"], conversion);
            return new JObject { ["CrsId"] = crsId, ["CrsConversionId"] = conversion["CrsConversionId"] };
        }

        JObject AddConversion(JObject survey, long parentId, long crsId, JArray steps)
        {
            var conversion = new JObject
            {
                ["CrsConversionId"] = NextId("CrsConversions", "CrsConversionId"),
                ["TransformSteps"] = steps,
                ["IsLocked"] = false,
                ["CrsIdFrom"] = parentId,
                ["CrsIdTo"] = crsId,
                ["SurveyId"] = survey["SurveyId"]
            };
            ((JArray)survey["CrsConversions"]).Add(conversion);
            return conversion;
        }

        // Changes the CRS's title, notes, unit and locality, and the steps of the conversion into it:
        // a null conversion removes it, one sent for a CRS without it links the CRS to its Parent.
        void UpdateCrs(JObject survey, JObject crs)
        {
            long crsId = (long)crs["CrsId"];
            var stored = Row(survey, "Crss", "CrsId", crsId, ErrorCode.ErrorUpdatingingCrs);
            if ((bool)stored["IsLocked"])
            {
                throw new SurveyServerException(ErrorCode.CrsIsLocked, (string)stored["Title"]);
            }
            var conversion = ConversionTo(survey, crsId);
            var steps = (crs["Conversion"] as JObject)?["TransformSteps"] as JArray;
            bool removed = conversion != null && crs["Conversion"]?.Type == JTokenType.Null;
            bool stepsChanged = conversion != null && steps != null && !Same(conversion["TransformSteps"], steps);
            if ((stepsChanged || removed) && (bool)conversion["IsLocked"])
            {
                throw new SurveyServerException(ErrorCode.CrsConversionIsLocked, (string)stored["Title"]);
            }
            foreach (string key in new[] { "Title", "Notes", "Unit", "IsLocal" })
            {
                stored[key] = crs[key] ?? stored[key];
            }
            if (stepsChanged)
            {
                conversion["TransformSteps"] = steps;
                Notify("CrsConversions", "update", conversion["CrsConversionId"], conversion);
            }
            if (removed)
            {
                conversion.Remove();
                Notify("CrsConversions", "del", conversion["CrsConversionId"]);
            }
            if (conversion == null && steps != null && crs["Parent"] is JObject parent)
            {
                conversion = AddConversion(survey, (long)parent["CrsId"], crsId, steps);
                Notify("CrsConversions", "add", conversion["CrsConversionId"], conversion);
            }
            Notify("Crss", "update", crsId, CrsOut(survey, crsId));
        }

        void DeleteCrs(JObject survey, JObject crs)
        {
            long crsId = (long)crs["CrsId"];
            var stored = Row(survey, "Crss", "CrsId", crsId, ErrorCode.ErrorDeletingCrs);
            var conversion = ConversionTo(survey, crsId);
            if ((bool)stored["IsNative"])
            {
                throw new SurveyServerException(ErrorCode.ErrorDeletingCrs, "Can't delete a Native CRS");
            }
            if (Rows(survey, "CrsConversions").Any(c => (long)c["CrsIdFrom"] == crsId))
            {
                throw new SurveyServerException(ErrorCode.ErrorDeletingCrs, "Can't delete a CRS with a derived CRS");
            }
            if ((bool)stored["IsLocked"])
            {
                throw new SurveyServerException(ErrorCode.CrsIsLocked, (string)stored["Title"]);
            }
            if (conversion != null && (bool)conversion["IsLocked"])
            {
                throw new SurveyServerException(ErrorCode.CrsConversionIsLocked, (string)stored["Title"]);
            }
            stored.Remove();
            Notify("Crss", "del", crsId);
            if (conversion != null)
            {
                conversion.Remove();
                Notify("CrsConversions", "del", conversion["CrsConversionId"]);
            }
        }

        // Whether a sent row leaves the stored one as it is: the values of the names both have are
        // equal (numbers to float precision), lock and delete flags aside.
        static bool Same(JToken stored, JToken sent)
        {
            if (stored is JObject a && sent is JObject b)
            {
                return a.Properties().All(p => NotCompared.Contains(p.Name) || b[p.Name] == null || Same(p.Value, b[p.Name]));
            }
            if (stored is JArray x && sent is JArray y)
            {
                return x.Count == y.Count && x.Zip(y, Same).All(same => same);
            }
            bool IsNumber(JToken t) => t.Type == JTokenType.Integer || t.Type == JTokenType.Float;
            if (IsNumber(stored) && IsNumber(sent))
            {
                double m = (double)stored, n = (double)sent;
                return Math.Abs(m - n) <= 1e-6 * (1 + Math.Abs(m));
            }
            return JToken.DeepEquals(stored, sent);
        }

        #endregion
    }
}
