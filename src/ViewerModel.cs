/*
 * Process-wide store for the loaded surveys and the current user, survey, asset bundle, model and
 * CRS, created on first Instance access. Creation subscribes it to database change messages on the
 * PubSub hub. DatabaseChange routes each message by table name to a helper that deletes, replaces
 * or adds the matching row in every survey of Surveys, then in CurrentSurvey. After a table is
 * handled a change notice is published, and CRS changes also rebuild the current asset bundle's
 * CRS tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PubSub;
using Assets.SurveyViewer.Model;

public class ViewerModel
{
    private static ViewerModel instance;

    /// <summary>
    /// Initialise runs on first access, before the instance is handed out, so a fresh instance
    /// already has Surveys and CurrentUser set.
    /// </summary>
    public static ViewerModel Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new ViewerModel();
                instance.Initialise();
            }
            return instance;
        }


    }

    void Initialise()
    {
       
        Surveys = new List<Survey>();
        CurrentUser = new User();
        PubSub.Hub.Default.Subscribe<Assets.SurveyViewer.Model.DatabaseChangeMessage>(this, (msg) => DatabaseChange(msg));
    }

    /// <summary>
    /// Catches and logs any exception, so a malformed row or a missing list stops only this
    /// message. Unknown table names are ignored and publish nothing.
    /// </summary>
    void DatabaseChange(Assets.SurveyViewer.Model.DatabaseChangeMessage msg)
    {
        try
        {
            Debug.Log("DatabaseChange.Table == " + msg.DatabaseChange.Table);
            Debug.Log("Json " + msg.RowDataJson);


            if (msg.DatabaseChange.Table == "Annotations")
            {
                foreach (Survey survey in Surveys)
                {
                    if (survey.Annotations != null)
                    {
                        UpdateSurveyAnnotation(msg, survey);
                    }
                }
                // CurrentSurvey is handled apart from the loop; the is test also rejects null.
                if (CurrentSurvey is Survey)
                {
                    UpdateSurveyAnnotation(msg, CurrentSurvey);
                }
            }
            else if (msg.DatabaseChange.Table == "Crss")
            {
                foreach (Survey survey in Surveys)
                {
                    if (survey.Crss != null)
                    {
                        UpdateSurveyCrs(msg, survey);
                    }
                }
                if (CurrentSurvey is Survey)
                {
                    UpdateSurveyCrs(msg, CurrentSurvey);

                    // The bundle's native CRS is CRSs[0]. After its fields are refreshed, the list
                    // is rebuilt as a tree from it using the survey's current conversions.
                    if (CurrentMeta is AssetBundleMeta && CurrentMeta.CRSs.Count > 0)
                    {
                        UpdateAssetbundleNativeCrs(msg, CurrentMeta);
                        var childCrsTree = GetCrsTree(CurrentMeta.CRSs[0]);
                        CurrentMeta.CRSs = childCrsTree;
                    }
                }

                PubSub.Hub.Default.Publish<CrsChange>(null);
            }
            else if (msg.DatabaseChange.Table == "CrsConversions")
            {
                foreach (Survey survey in Surveys)
                {
                    if (survey.Crss != null)
                    {
                        UpdateSurveyCrsConversion(msg, survey);
                    }
                }
                if (CurrentSurvey is Survey)
                {
                    UpdateSurveyCrsConversion(msg, CurrentSurvey);

                    if (CurrentMeta is AssetBundleMeta && CurrentMeta.CRSs.Count > 0)
                    {
                        var childCrsTree = GetCrsTree(CurrentMeta.CRSs[0]);
                        CurrentMeta.CRSs = childCrsTree;
                    }
                }

                PubSub.Hub.Default.Publish<CrsChange>(null);
            }
            else if (msg.DatabaseChange.Table == "Surveys")
            {
                // Surveys are matched by SurveyId. An add appends without checking for an existing
                // one, and an update for an unknown id is dropped.
                var ix = Surveys.FindIndex(s => s.SurveyId == msg.DatabaseChange.Id);
                switch (msg.DatabaseChange.ChangedType)
                {
                    case DbChangedType.del:
                        if (ix > -1)
                        {
                            Surveys.RemoveAt(ix);
                        }
                        break;
                    case DbChangedType.update:
                        if (ix > -1)
                        {
                            Surveys[ix] = JsonConvert.DeserializeObject<Survey>(msg.RowDataJson);
                        }
                        break;
                    case DbChangedType.add:
                        Surveys.Add(JsonConvert.DeserializeObject<Survey>(msg.RowDataJson));
                        break;
                }
                PubSub.Hub.Default.Publish<SurveyChange>(null);
            }
            else if (msg.DatabaseChange.Table == "AssetBundles")
            {
                foreach (Survey survey in Surveys)
                {
                    UpdateSurveyAssetBundles(msg, survey);
                }
                if (CurrentSurvey is Survey)
                {
                    UpdateSurveyAssetBundles(msg, CurrentSurvey);
                }
                PubSub.Hub.Default.Publish<AssetBundleChange>(null);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Exception in DatabaseChange() " + ex.ToString());
        }
    }

    /// <summary>
    /// A survey with no bundle list is skipped. Update and add act only when the message object is
    /// the matching DatabaseRow subclass, not just when ChangedType says so. The is tests also
    /// reject a null result from deserialization.
    /// </summary>
    void UpdateSurveyAssetBundles(DatabaseChangeMessage msg, Survey survey)
    {
        if (survey.AssetBundles == null) { return; }
        var ix = survey.AssetBundles.FindIndex(a => a.AssetBundleId == msg.DatabaseChange.Id);
        Debug.Log("msg.RowDataJson " + msg.DatabaseChange.ChangedType.ToString() + " " + msg.RowDataJson);
        switch (msg.DatabaseChange.ChangedType)
        {
            case DbChangedType.del:
                if (ix > -1)
                {
                    survey.AssetBundles.RemoveAt(ix);
                }
                break;
            case DbChangedType.update:
                if (msg.DatabaseChange is DatabaseRowUpdate)
                {
                    var ab = JsonConvert.DeserializeObject<AssetBundleMeta>(msg.RowDataJson);
                    if (ab is AssetBundleMeta && ix > -1)
                    {
                        survey.AssetBundles[ix] = ab;
                    }
                }
                break;
            case DbChangedType.add:
                if (msg.DatabaseChange is DatabaseRowAdd)
                {
                    var ab = JsonConvert.DeserializeObject<AssetBundleMeta>(msg.RowDataJson);
                    if (ab is AssetBundleMeta && ab.UnityVersion != "2019.1.14f1") // don't add IOS bundles
                    {
                        survey.AssetBundles.Add(ab);
                        Debug.Log("Asset bundle add " + ab.Title);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Lists the native CRS first and then its descendants, found through CurrentSurvey's
    /// conversions, so CurrentSurvey must be set. Example: conversions A to B, A to C and B to D
    /// give A, B, C, D.
    /// </summary>
    private List<Crs> GetCrsTree(Crs native)
    {
        var ret = new List<Crs>();
        ret.Add(native);

        GetChildCrsTree(native, ref ret);

        return ret;
    }

    /// <summary>
    /// Appends all direct children of crsParent before recursing into any of them. Conversion and
    /// Parent are written onto the matching Crs objects of CurrentSurvey.Crss, so those shared
    /// objects change in place. A conversion whose target id is not in Crss is skipped.
    /// </summary>
    private void GetChildCrsTree(Crs crsParent, ref List<Crs> tree)
    {
        var childCrsList = new List<Crs>();
        foreach (var crsC in CurrentSurvey.CrsConversions)
        {
            if (crsC.CrsIdFrom == crsParent.CrsId)
            {
                var childCrs = CurrentSurvey.Crss.Find(crs => crs.CrsId == crsC.CrsIdTo);
                if (childCrs is Crs)
                {
                    childCrs.Conversion = crsC;
                    childCrs.Parent = crsParent;
                    childCrsList.Add(childCrs);
                }
            }
        }

        tree.AddRange(childCrsList);

        foreach (var childCrs in childCrsList)
        {
            GetChildCrsTree(childCrs, ref tree);
        }
    }

    /// <summary>
    /// Same delete, replace and add pattern as the other row helpers, keyed on CrsConversionId; an
    /// add does not check for an existing id.
    /// </summary>
    void UpdateSurveyCrsConversion(DatabaseChangeMessage msg, Survey survey)
    {
        var ix = survey.CrsConversions.FindIndex(a => a.CrsConversionId == msg.DatabaseChange.Id);
        switch (msg.DatabaseChange.ChangedType)
        {
            case DbChangedType.del:
                if (ix > -1)
                {
                    survey.CrsConversions.RemoveAt(ix);
                }
                break;
            case DbChangedType.update:
                if (msg.DatabaseChange is DatabaseRowUpdate)
                {
                    var crsC = JsonConvert.DeserializeObject<CrsConversion>(msg.RowDataJson);
                    if (crsC is CrsConversion && ix > -1)
                    {
                        survey.CrsConversions[ix] = crsC;
                    }
                }
                break;
            case DbChangedType.add:
                if (msg.DatabaseChange is DatabaseRowAdd)
                {
                    var crsC = JsonConvert.DeserializeObject<CrsConversion>(msg.RowDataJson);
                    if (crsC is CrsConversion)
                    {
                        survey.CrsConversions.Add(crsC);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Copies only TransformSteps into the stored conversion with the same id. Other fields and
    /// unknown ids are left alone.
    /// </summary>
    void UpdateSurveyCrsConversion(CrsConversion crsC, Survey survey)
    {
        var ix = survey.CrsConversions.FindIndex(a => a.CrsConversionId == crsC.CrsConversionId);
  
        if (ix > -1)
        {
            survey.CrsConversions[ix].TransformSteps= crsC.TransformSteps;
        }
       
    }

    /// <summary>
    /// Acts only on updates to the CRS at index 0, the bundle's native one. It copies just Notes,
    /// Unit and IsLocked into the existing object, so references to it stay valid.
    /// </summary>
    void UpdateAssetbundleNativeCrs(DatabaseChangeMessage msg, AssetBundleMeta ab)
    {
        if (msg.DatabaseChange.ChangedType == DbChangedType.update)
        {
            var ix = ab.CRSs.FindIndex(a => a.CrsId == msg.DatabaseChange.Id);

            if (ix == 0) // only copy from an updated native CRS (in crss list
            {
                if (msg.DatabaseChange is DatabaseRowUpdate)
                {
                    var crs = JsonConvert.DeserializeObject<Crs>(msg.RowDataJson);
                    if (crs is Crs)
                    {
                        ab.CRSs[0].Notes = crs.Notes;
                        ab.CRSs[0].Unit = crs.Unit;
                        ab.CRSs[0].IsLocked = crs.IsLocked;
                    }
                }

            }
        }
    }

    /// <summary>
    /// If the current CRS is deleted, CurrentCrs falls back to the first remaining CRS of
    /// CurrentSurvey and ApplyCrsToView is published; if none remain, CurrentCrs is left as it was.
    /// An update replaces the stored object, copies its embedded conversion's TransformSteps into
    /// the survey's list, and re-applies the view when it is the current CRS.
    /// </summary>
    void UpdateSurveyCrs(DatabaseChangeMessage msg, Survey survey)
    {
        var ix = survey.Crss.FindIndex(a => a.CrsId == msg.DatabaseChange.Id);
        switch (msg.DatabaseChange.ChangedType)
        {
            case DbChangedType.del:
                if (ix > -1)
                {
                    survey.Crss.RemoveAt(ix);

                    if (CurrentCrs != null && CurrentSurvey != null && CurrentCrs.CrsId == msg.DatabaseChange.Id && CurrentSurvey.Crss.Count > 0)
                    {
                        CurrentCrs = CurrentSurvey.Crss[0];
                        PubSub.Hub.Default.Publish(new ApplyCrsToView() { crs = CurrentCrs });
                    }
                }
                break;
            case DbChangedType.update:
                if (msg.DatabaseChange is DatabaseRowUpdate)
                {
                    var crs = JsonConvert.DeserializeObject<Crs>(msg.RowDataJson);
                    if (crs is Crs && ix > -1)
                    {
                        survey.Crss[ix] = crs;

                        // update conversion
                        if (crs.Conversion is CrsConversion)
                        {
                            UpdateSurveyCrsConversion(crs.Conversion, survey);
                        }

                        if (CurrentCrs != null && CurrentCrs.CrsId == crs.CrsId)
                        {
                            CurrentCrs = crs;
                            PubSub.Hub.Default.Publish(new ApplyCrsToView() { crs = crs });
                        }
                    }
                }
                break;
            case DbChangedType.add:
                if (msg.DatabaseChange is DatabaseRowAdd)
                {
                    var crs = JsonConvert.DeserializeObject<Crs>(msg.RowDataJson);
                    if (crs is Crs)
                    {
                        survey.Crss.Add(crs);
                    }
                }
                break;
        }
    }


    /// <summary>
    /// An add whose id is already present replaces that entry instead of duplicating it.
    /// AnnotationChange is published on every call, so one message can raise it once per survey
    /// touched plus once for CurrentSurvey.
    /// </summary>
    static void UpdateSurveyAnnotation(DatabaseChangeMessage msg, Survey survey)
    {
        var ix = survey.Annotations.FindIndex(a => a.AnnotationId == msg.DatabaseChange.Id);
        switch (msg.DatabaseChange.ChangedType)
        {
            case DbChangedType.del:
                if (ix > -1)
                {
                    survey.Annotations.RemoveAt(ix);
                }
                break;
            case DbChangedType.update:
                if (msg.DatabaseChange is DatabaseRowUpdate && ix > -1)
                {
                    var ann = JsonConvert.DeserializeObject<Annotation>(msg.RowDataJson);
                    if (ann is Annotation)
                    {
                        survey.Annotations[ix] = ann;
                    }

                }
                break;
            case DbChangedType.add:
                if (msg.DatabaseChange is DatabaseRowAdd)
                {
                    var ann = JsonConvert.DeserializeObject<Annotation>(msg.RowDataJson);
                    if (ann is Annotation && ix > -1)
                    {
                        survey.Annotations[ix] = ann;
                    }
                    else if (ann is Annotation)
                    {
                        survey.Annotations.Add(ann);
                    }
                }
                break;
        }
        PubSub.Hub.Default.Publish<AnnotationChange>(null);
    }

    /// <summary>
    /// DatabaseChange edits this list and the surveys in it in place.
    /// </summary>
    public List<Survey> Surveys { get; set; }
    public User CurrentUser { get; set; }
    /// <summary>
    /// Its CRSs list holds the native CRS followed by its descendants, as rebuilt by GetCrsTree.
    /// </summary>
    public AssetBundleMeta CurrentMeta { get; set; }
    public Survey CurrentSurvey { get; set; }
    public GameObject CurrentModel { get; set; }
    /// <summary>
    /// UpdateSurveyCrs replaces this when the stored CRS with the same id is updated or deleted.
    /// </summary>
    public Crs CurrentCrs { get; set; }
}
