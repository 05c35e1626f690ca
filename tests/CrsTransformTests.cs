/*
 * Checks the coordinate-reference-system conversions. It covers chains of transform steps applied
 * to points and directions, and their reverses. It also covers parent-to-child chaining read from
 * survey data, the model placement that follows from a CRS, and step lists read from server JSON.
 * Steps supplies one step of each kind, shared by the round-trip and placement tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class CrsTransformTests : SceneTest
{
    // One step of each kind (scales uniform, as the model path needs).
    static IEnumerable<CRSTransformStep> Steps() => new CRSTransformStep[]
    {
        new TranslateTransformStep { Translation = new Vector3(10f, -4f, 2.5f) },
        new RotateAboutAxisTransformStep(TransformStepType.RotateAboutX) { Angle = 30f },
        new RotateAboutAxisTransformStep(TransformStepType.RotateAboutY) { Angle = -45f },
        new RotateAboutAxisTransformStep(TransformStepType.RotateAboutZ) { Angle = 60f },
        new EulerXYZRightHandedTransformStep { Rotation = new Vector3(10f, 20f, 30f) },
        new ScaleTransformStep { Scale = new Vector3(2f, 2f, 2f) },
        new MatrixTransformStep { Matrix = Matrix4x4.TRS(new Vector3(5f, -1f, 2f), Quaternion.Euler(15f, 25f, 35f), new Vector3(1.5f, 1.5f, 1.5f)) },
    };

    [Fact]
    public void ReverseTransformUndoesEveryStepKind()
    {
        var crs = new Crs();
        crs.Conversion.TransformSteps.AddRange(Steps());
        // A non-uniform scale is added last, which the reverse must undo as well.
        crs.Conversion.TransformSteps.Add(new ScaleTransformStep { Scale = new Vector3(1f, 0.5f, 4f) });
        var p = new Vector3(1f, -2f, 3f);
        Vector3 moved = crs.Transform(p);
        // The point must move by more than a unit, so the round trip cannot pass by doing nothing.
        Assert.True((moved - p).magnitude > 1f);
        Near(p, crs.ReverseTransform(moved));

        // Directions only turn: no translation or scale.
        Vector3 turned = crs.Transform(Vector3.up, true);
        Assert.Equal(1f, turned.magnitude, 3);
        Near(Vector3.up, crs.ReverseTransform(turned, true));
    }

    [Fact]
    public void AMatrixStepMovesAPointAsTheMatrixDoes()
    {
        // A quarter turn about z, then (5, -1, 2).
        var m = Matrix4x4.TRS(new Vector3(5f, -1f, 2f), Quaternion.AngleAxis(90f, Vector3.forward), Vector3.one);
        var conversion = new CrsConversion();
        conversion.TransformSteps.Add(new MatrixTransformStep { Matrix = m });
        var p = new Vector3(1f, 2f, 3f);
        // Worked: a quarter turn about z sends (1, 2, 3) to (-2, 1, 3), and adding (5, -1, 2)
        // gives (3, 0, 5).
        Near(new Vector3(3f, 0f, 5f), conversion.Transform(p));
        Near(p, conversion.ReverseTransform(new Vector3(3f, 0f, 5f)));

        // An all-zero matrix (rows never filled in) is no transform and is skipped.
        conversion.TransformSteps[0] = new MatrixTransformStep();
        Near(p, conversion.Transform(p));
    }

    [Fact]
    public void AChildCrsTransformsThroughItsParent()
    {
        // The survey's conversion 2, from CRS 2 to CRS 3, is replaced by one step of type 4. Type
        // 4 is read as Translate, as the JSON test below shows, and this step raises z by 10.
        UseSurvey();
        Change("CrsConversions", DbChangedType.update, 2, @"{ 'CrsConversionId': 2, 'CrsIdFrom': 2, 'CrsIdTo': 3,
            'TransformSteps': [ { 'Type': 4, 'Translation': { 'x': 0, 'y': 0, 'z': 10 } } ] }");
        var tree = ViewerModel.Instance.CurrentMeta.CRSs;
        // The CRSs come back in id order, and each child's Parent is the one before it.
        Assert.Equal(new long[] { 1, 2, 3 }, tree.Select(c => c.CrsId));
        Crs datum = tree[2];
        Assert.Same(tree[1], datum.Parent);
        Assert.Same(tree[0], tree[1].Parent);

        // (p + (100, 0, -50)) turned 30 degrees about z and doubled, then raised 10.
        var p = new Vector3(1f, 2f, 3f);
        // Traced: (101, 2, -47) turns to (86.469, 52.232, -47), doubles to (172.937, 104.464,
        // -94), and the raise of 10 gives z = -84.
        Near(new Vector3(172.9371f, 104.4641f, -84f), datum.Transform(p));
        Near(p, datum.ReverseTransform(datum.Transform(p)));
    }

    [Fact]
    public void ACrsPlacesTheModelWhereItTakesModelPoints()
    {
        var parent = new Crs();
        parent.Conversion.TransformSteps.Add(new TranslateTransformStep { Translation = new Vector3(3f, 1f, -2f) });
        var crs = new Crs { Parent = parent };
        crs.Conversion.TransformSteps.AddRange(Steps());
        // CrsConverter is given no CRS, so it works from the current one set here.
        ViewerModel.Instance.CurrentCrs = crs;

        // As ViewerView.ApplyCrs places the model, from where it was loaded.
        var model = new GameObject("Model");
        crs.Transform(model.transform);

        foreach (var p in new[] { Vector3.zero, new Vector3(-4f, 0.5f, 7f) })
        {
            // Model points are axis-swapped into Unity space and then carried by the placed
            // model's transform. The result must match the converter's own mapping of the native
            // point, both ways, and directions must match likewise.
            Vector3 shown = model.transform.TransformPoint(ModelMaths.ModelToUnityPosition(p));
            Near(CrsConverter.NativeCrsToUnityPoint(p), shown, 0.01f);
            Near(p, CrsConverter.UnityToNativeCrsPoint(shown), 0.01f);
            Near(CrsConverter.NativeCrsToUnityDirection(p), model.transform.TransformDirection(ModelMaths.ModelToUnityPosition(p)), 0.01f);
        }
    }

    [Fact]
    public void StepListsAreReadFromServerJsonByNumberOrName()
    {
        // Type may be a number or a name in any letter case: 4 is read as Translate and 3 as
        // Scale. The matrix sets only the fields given, and m03 is its x translation.
        var steps = JsonConvert.DeserializeObject<CrsTransformStepList>(@"[
            { 'Type': 4, 'Translation': { 'x': 100, 'y': 0, 'z': -50 } },
            { 'Type': 'rotateaboutz', 'Angle': 30 },
            { 'Type': 'RotateAboutX', 'Angle': -5 },
            { 'Type': 3, 'Scale': { 'x': 2, 'y': 2, 'z': 2 } },
            { 'Type': 'eulerxyzrighthanded', 'Rotation': { 'x': 1, 'y': 2, 'z': 3 } },
            { 'Type': 'matrix', 'Matrix': { 'm00': 1, 'm11': 1, 'm22': 1, 'm33': 1, 'm03': 7 } } ]");
        Assert.Equal("Translate RotateAboutZ RotateAboutX Scale EulerXYZRightHanded Matrix", string.Join(" ", steps.Select(s => s.Type)));
        Near(new Vector3(100f, 0f, -50f), ((TranslateTransformStep)steps[0]).Translation);
        Assert.Equal(30f, ((RotateAboutAxisTransformStep)steps[1]).Angle);
        Near(new Vector3(2f, 2f, 2f), ((ScaleTransformStep)steps[3]).Scale);
        Near(new Vector3(1f, 2f, 3f), ((EulerXYZRightHandedTransformStep)steps[4]).Rotation);
        Assert.Equal(7f, ((MatrixTransformStep)steps[5]).Matrix.m03);

        // A step type the viewer does not know fails the whole list.
        Assert.ThrowsAny<ArgumentException>(() => JsonConvert.DeserializeObject<CrsTransformStepList>("[ { 'Type': 'shear' } ]"));
    }
}
