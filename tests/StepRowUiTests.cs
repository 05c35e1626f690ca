/*
 * Each test builds one row of the transform step list on a fresh canvas, writes a step into it
 * with SetStep, checks the text its input fields show, then edits that text and checks what
 * GetStep reads back. Text that does not make a whole, valid step makes GetStep return null rather
 * than a partial step.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The rows of the transform step list, built with their input fields as the prefabs hold them.
public class StepRowUiTests : SceneTest
{
    /// <summary>
    /// Every call makes its own canvas, so no row shares input fields with another test's row.
    /// </summary>
    static T Row<T>() where T : CrsTransformStepUi => UiFactory.Panel<T>(UiFactory.NewCanvas().transform, "PanelTransformListItem");

    [Fact]
    public void ATranslationIsShownAndReadBack()
    {
        var row = Row<CrsTransformStepTranslateUi>();
        row.SetStep(new TranslateTransformStep { Translation = new Vector3(1.5f, -2f, 1234.5678f) });
        // Each part is written with three decimals and separated by " , ". So 1234.5678 shows as
        // 1234.568 and reads back as that rounded value, not the one that was set.
        Assert.Equal("1.500 , -2.000 , 1234.568", row.inputTranslate.text);
        Near(new Vector3(1.5f, -2f, 1234.568f), Assert.IsType<TranslateTransformStep>(row.GetStep()).Translation);

        // Plain commas also separate the parts; anything but three numbers is no step.
        row.inputTranslate.text = "1,2.5,-3";
        Near(new Vector3(1f, 2.5f, -3f), ((TranslateTransformStep)row.GetStep()).Translation);
        row.inputTranslate.text = "1 , 2";
        Assert.Null(row.GetStep());
        row.inputTranslate.text = "1 , two , 3";
        Assert.Null(row.GetStep());
    }

    [Fact]
    public void AScaleWithAZeroAxisIsRejected()
    {
        var row = Row<CrsTransformStepScaleUi>();
        row.SetStep(new ScaleTransformStep { Scale = new Vector3(2f, 0.5f, 1f) });
        Near(new Vector3(2f, 0.5f, 1f), Assert.IsType<ScaleTransformStep>(row.GetStep()).Scale);
        row.inputScale.text = "2 , 0 , 1";
        Assert.Null(row.GetStep());
    }

    [Fact]
    public void ARotationKeepsTheAxisOfItsRow()
    {
        var row = Row<CrsTransformStepRotateUi>();
        row.Type = TransformStepType.RotateAboutY;
        row.SetStep(new RotateAboutAxisTransformStep(TransformStepType.RotateAboutY) { Angle = -12.5f });
        // Unlike the translation, the angle is not padded to three decimals.
        Assert.Equal("-12.5", row.inputRotate.text);
        var step = Assert.IsType<RotateAboutAxisTransformStep>(row.GetStep());
        Assert.Equal(TransformStepType.RotateAboutY, step.Type);
        Assert.Equal(-12.5f, step.Angle);
        row.inputRotate.text = "twelve";
        Assert.Null(row.GetStep());
    }

    [Fact]
    public void AMatrixIsShownRowByRowAndReadBack()
    {
        var row = Row<CrsTransformStepMatrixUi>();
        var m = Matrix4x4.TRS(new Vector3(5f, -1f, 2f), Quaternion.AngleAxis(90f, Vector3.forward), Vector3.one);
        row.SetStep(new MatrixTransformStep { Matrix = m });
        // A rotation about z leaves the z row unrotated, and the z offset of the translation (5,
        // -1, 2) is 2, so row 2 reads 0, 0, 1, 2.
        Assert.Equal("0.000 , 0.000 , 1.000 , 2.000", row.inputRow2.text);
        Matrix4x4 read = Assert.IsType<MatrixTransformStep>(row.GetStep()).Matrix;
        for (int i = 0; i < 4; i++)
        {
            // Rows are compared by the length of their difference, to four decimals.
            Assert.Equal(0f, (read.GetRow(i) - m.GetRow(i)).magnitude, 4);
        }

        row.inputRow3.text = "0 , 0 , 1";
        Assert.Null(row.GetStep());

        // A locked conversion's rows cannot be edited.
        row.IsEditable = false;
        Assert.False(row.inputRow0.enabled || row.inputRow1.enabled || row.inputRow2.enabled || row.inputRow3.enabled);
    }
}
