/*
 * Feeds database change notices into ViewerModel and checks both the model's lists and the
 * messages it publishes on the PubSub hub. The constructor subscribes before any test body runs.
 * So published holds one name for each change message, in the order sent, and applied holds each
 * CRS the view is asked to apply. As the checked ids show, UseSurvey's sample survey holds CRSs 1
 * to 3, two conversions, one asset bundle and annotation 1. The last test goes through
 * WebsocketMessageHandler instead.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.SurveyViewer.Model;
using Assets.SurveyViewer.Server;
using PubSub;
using UnityEngine;
using Xunit;

public class ViewerModelTests : SceneTest
{
    // The change messages the model publishes, in order.
    readonly List<string> published = new List<string>();
    readonly List<Crs> applied = new List<Crs>();

    public ViewerModelTests()
    {
        Hub.Default.Subscribe<SurveyChange>(this, m => published.Add("survey"));
        Hub.Default.Subscribe<AssetBundleChange>(this, m => published.Add("bundle"));
        Hub.Default.Subscribe<CrsChange>(this, m => published.Add("crs"));
        Hub.Default.Subscribe<AnnotationChange>(this, m => published.Add("annotation"));
        Hub.Default.Subscribe<ApplyCrsToView>(this, m => applied.Add(m.crs));
    }

    [Fact]
    public void SurveyChangesAreApplied()
    {
        var surveys = ViewerModel.Instance.Surveys;
        Change("Surveys", DbChangedType.add, 7, "{ 'SurveyId': 7, 'Title': 'Quarry Face' }");
        Change("Surveys", DbChangedType.update, 7, "{ 'SurveyId': 7, 'Title': 'Quarry Face North' }");
        Assert.Equal("Quarry Face North", Assert.Single(surveys).Title);
        Change("Surveys", DbChangedType.del, 7);
        Assert.Empty(surveys);
        // Add, update and delete each publish one message.
        Assert.Equal(Enumerable.Repeat("survey", 3), published);
    }

    [Fact]
    public void AssetBundleChangesAreAppliedExceptIosBundles()
    {
        var survey = UseSurvey();
        Change("AssetBundles", DbChangedType.add, 5, "{ 'AssetBundleId': 5, 'Title': 'Wall 2', 'UnityVersion': '2020.3.20f1' }");
        // Bundle 6, marked iOS and built with another Unity version, is not kept, yet its notice
        // still publishes: four notices give four messages.
        Change("AssetBundles", DbChangedType.add, 6, "{ 'AssetBundleId': 6, 'Title': 'Wall 2 (iOS)', 'UnityVersion': '2019.1.14f1' }");
        Change("AssetBundles", DbChangedType.update, 1, "{ 'AssetBundleId': 1, 'Title': 'Harbour wall east', 'UnityVersion': '2020.3.20f1' }");
        Change("AssetBundles", DbChangedType.del, 5);
        Assert.Equal("Harbour wall east", Assert.Single(survey.AssetBundles).Title);
        Assert.Equal(Enumerable.Repeat("bundle", 4), published);
    }

    [Fact]
    public void CrsChangesAreAppliedAndTheTreeRebuilt()
    {
        var survey = UseSurvey();
        Change("Crss", DbChangedType.add, 4, "{ 'CrsId': 4, 'Title': 'Site grid' }");
        Change("CrsConversions", DbChangedType.add, 3, "{ 'CrsConversionId': 3, 'CrsIdFrom': 3, 'CrsIdTo': 4, 'TransformSteps': [] }");
        Assert.Equal(new long[] { 1, 2, 3, 4 }, ViewerModel.Instance.CurrentMeta.CRSs.Select(c => c.CrsId));
        // Conversion 3 runs from CRS 3 to CRS 4, so the rebuilt tree makes CRS 3 the parent of the
        // new CRS at index 3.
        Assert.Equal(3, survey.Crss[3].Parent.CrsId);

        // The native CRS's notes and unit reach the model's native CRS.
        Change("Crss", DbChangedType.update, 1, "{ 'CrsId': 1, 'Title': 'Wall model', 'Notes': 'Rescanned', 'Unit': 3, 'IsNative': true }");
        // The unit is checked in CurrentMeta's CRS list and the notes in the survey's CRS list, so
        // this one update reaches both.
        Assert.Equal(LengthUnit.foot, ViewerModel.Instance.CurrentMeta.CRSs[0].Unit);
        Assert.Equal("Rescanned", survey.Crss[0].Notes);

        Change("CrsConversions", DbChangedType.del, 3);
        Change("Crss", DbChangedType.del, 4);
        Assert.Equal(new long[] { 1, 2, 3 }, ViewerModel.Instance.CurrentMeta.CRSs.Select(c => c.CrsId));
        Assert.Equal(new long[] { 1, 2, 3 }, survey.Crss.Select(c => c.CrsId));
        // Conversion 3 is deleted before CRS 4, which leaves the survey's two original
        // conversions.
        Assert.Equal(2, survey.CrsConversions.Count);
        Assert.Equal(Enumerable.Repeat("crs", 5), published);
    }

    [Fact]
    public void ChangingTheCurrentCrsAppliesItToTheView()
    {
        var survey = UseSurvey();
        ViewerModel.Instance.CurrentCrs = survey.Crss[1];

        // An update with its conversion replaces the CRS and the steps of the stored conversion.
        Change("Crss", DbChangedType.update, 2, @"{ 'CrsId': 2, 'Title': 'Harbour grid 2', 'Unit': 2,
            'Conversion': { 'CrsConversionId': 1, 'CrsIdFrom': 1, 'CrsIdTo': 2, 'TransformSteps': [ { 'Type': 4, 'Translation': { 'x': 1, 'y': 1, 'z': 1 } } ] } }");
        Crs current = ViewerModel.Instance.CurrentCrs;
        Assert.Equal("Harbour grid 2", current.Title);
        // The stored conversion 1 now holds only the one translate step that the notice carried.
        Assert.IsType<TranslateTransformStep>(Assert.Single(survey.CrsConversions[0].TransformSteps));

        // Deleting it falls back to the first CRS of the survey.
        Change("Crss", DbChangedType.del, 2);
        // The current CRS was deleted, so the model falls back to index 0 of the survey's CRSs.
        Assert.Same(survey.Crss[0], ViewerModel.Instance.CurrentCrs);
        // The view is asked to apply first the updated CRS, then the fallback.
        Assert.Equal(new[] { current, survey.Crss[0] }, applied);
    }

    [Fact]
    public void AnnotationChangesAreApplied()
    {
        var survey = UseSurvey();
        Change("Annotations", DbChangedType.add, 5, "{ 'AnnotationId': 5, 'HoverLabel': 'Crack', 'Position': { 'x': 3, 'y': 1.5, 'z': 1 } }");
        Change("Annotations", DbChangedType.update, 1, "{ 'AnnotationId': 1, 'HoverLabel': 'Bollard 2' }");
        // The added annotation goes after the held one, and an update with no position changes the
        // label.
        Assert.Equal(new[] { "Bollard 2", "Crack" }, survey.Annotations.Select(a => a.HoverLabel));
        Near(new Vector3(3f, 1.5f, 1f), survey.Annotations[1].Position);
        Change("Annotations", DbChangedType.del, 5);
        Assert.Equal(new long[] { 1 }, survey.Annotations.Select(a => a.AnnotationId));
        Assert.Equal(Enumerable.Repeat("annotation", 3), published);
    }

    [Fact]
    public void AnAddNoticeForAnAnnotationAlreadyHeldReplacesIt()
    {
        var survey = UseSurvey();
        Change("Annotations", DbChangedType.add, 1, "{ 'AnnotationId': 1, 'HoverLabel': 'Bollard 2' }");
        // A second add for id 1 replaces the held annotation instead of adding a duplicate.
        Assert.Equal("Bollard 2", Assert.Single(survey.Annotations).HoverLabel);
    }

    [Fact]
    public void WebsocketChangesReachTheModelInOrderInTheNextFrame()
    {
        new GameObject("Server").AddComponent<WebsocketMessageHandler>();
        // The handler gets one frame before any notice is published.
        PlayerLoop.RunFrame();
        void Notice(DatabaseChange change, string row = null) =>
            Hub.Default.Publish(new DatabaseChangeMessageHandler { DatabaseChange = change, RowDataJson = row });
        Notice(new DatabaseRowAdd { Table = "Surveys", Id = 9 }, "{ 'SurveyId': 9 }");
        Notice(new DatabaseRowDelete { Table = "Surveys", Id = 9 });
        Notice(new DatabaseRowAdd { Table = "Surveys", Id = 10 }, "{ 'SurveyId': 10 }");
        // Published notices do not reach the model within the same frame.
        Assert.Empty(ViewerModel.Instance.Surveys);
        PlayerLoop.RunFrame();
        // Applied in order, add 9 and then delete 9 cancel out, which leaves only survey 10.
        Assert.Equal(new long[] { 10 }, ViewerModel.Instance.Surveys.Select(s => s.SurveyId));
    }
}
