using System;
using System.Globalization;
using System.IO;
using Assets.SurveyViewer.Model;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

// Base of the test classes: settings go to a temp folder, numbers print in the invariant culture,
// and each test starts with a fresh scene and an empty model.
public abstract class SceneTest : IDisposable
{
    // As the server sends it (stubs/SurveyServer/data/data.json): CRS 1 is native, 1 -> 2 -> 3.
    protected const string SurveyJson = @"{ 'SurveyId': 1, 'Title': 'Harbour Wall',
        'AssetBundles': [ { 'AssetBundleId': 1, 'Title': 'Harbour wall', 'UnityVersion': '2020.3.20f1' } ],
        'Crss': [ { 'CrsId': 1, 'Title': 'Wall model', 'Unit': 2, 'IsNative': true }, { 'CrsId': 2, 'Title': 'Harbour grid', 'Unit': 2 },
            { 'CrsId': 3, 'Title': 'Chart datum', 'Unit': 2 } ],
        'CrsConversions': [
            { 'CrsConversionId': 1, 'CrsIdFrom': 1, 'CrsIdTo': 2, 'TransformSteps': [ { 'Type': 4, 'Translation': { 'x': 100, 'y': 0, 'z': -50 } },
                { 'Type': 2, 'Angle': 30 }, { 'Type': 3, 'Scale': { 'x': 2, 'y': 2, 'z': 2 } } ] },
            { 'CrsConversionId': 2, 'CrsIdFrom': 2, 'CrsIdTo': 3, 'TransformSteps': [ { 'Type': 4, 'Translation': { 'x': 0, 'y': -3.5, 'z': 0 } } ] } ],
        'Annotations': [ { 'AnnotationId': 1, 'HoverLabel': 'Bollard', 'Position': { 'x': 1, 'y': 0.5, 'z': 1 }, 'NativeCrsId': 1 } ] }";

    static SceneTest()
    {
        string data = Path.Combine(Path.GetTempPath(), "SurveyViewerTests");
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("SURVEYVIEWER_DATA", data);
    }

    protected SceneTest()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Dispose();
    }

    public void Dispose()
    {
        var model = ViewerModel.Instance;
        model.Surveys.Clear();
        model.CurrentSurvey = null;
        model.CurrentMeta = null;
        model.CurrentCrs = null;
        model.CurrentModel = null;
        PlayerLoop.Reset();
    }

    // The survey as loading a model leaves it: current survey, its asset bundle with the native CRS.
    protected static Survey UseSurvey()
    {
        var survey = JsonConvert.DeserializeObject<Survey>(SurveyJson);
        var model = ViewerModel.Instance;
        model.CurrentSurvey = survey;
        model.CurrentMeta = survey.AssetBundles[0];
        model.CurrentMeta.CRSs.Add(survey.Crss[0]);
        model.CurrentCrs = survey.Crss[0];
        return survey;
    }

    // A server change notice as WebsocketMessageHandler passes it on.
    protected static void Change(string table, DbChangedType type, long id, string row = null)
    {
        DatabaseChange change = type == DbChangedType.add ? new DatabaseRowAdd()
            : type == DbChangedType.update ? (DatabaseChange)new DatabaseRowUpdate() : new DatabaseRowDelete();
        change.Table = table;
        change.Id = id;
        PubSub.Hub.Default.Publish(new DatabaseChangeMessage { DatabaseChange = change, RowDataJson = row });
    }

    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
    {
        Assert.True((expected - actual).magnitude < tolerance, "expected " + expected.ToString("F4") + " but was " + actual.ToString("F4"));
    }
}
