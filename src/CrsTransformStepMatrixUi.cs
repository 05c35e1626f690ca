/*
 * Edits a general 4x4 matrix transform step through four text fields, one per matrix row,
 * converting between the fields and a MatrixTransformStep.
 */
using UnityEngine;
using UnityEngine.UI;

public class CrsTransformStepMatrixUi : CrsTransformStepUi
{
    public InputField inputRow0;
    public InputField inputRow1;
    public InputField inputRow2;
    public InputField inputRow3;

    public CrsTransformStepMatrixUi()
    {
        Type = TransformStepType.Matrix;
    }

    public override CRSTransformStep GetStep()
    {
        Vector4 row0;
        Vector4 row1;
        Vector4 row2;
        Vector4 row3;
        // All four rows must parse before anything is built; && stops at the first bad row and the
        // method returns null, so callers get either a full matrix or nothing.
        if (VectorUtil.TryParse(inputRow0.text, out row0) &&
            VectorUtil.TryParse(inputRow1.text, out row1) &&
            VectorUtil.TryParse(inputRow2.text, out row2) &&
            VectorUtil.TryParse(inputRow3.text, out row3))
        {
            MatrixTransformStep step = new MatrixTransformStep();
            // Starts from an all-zero matrix, then each field supplies the row with the same
            // index: inputRow0 becomes row 0, and so on.
            step.Matrix = new Matrix4x4();
            step.Matrix.SetRow(0, row0);
            step.Matrix.SetRow(1, row1);
            step.Matrix.SetRow(2, row2);
            step.Matrix.SetRow(3, row3);
            return step;
        }

        return null;
    }

    /// <summary>
    /// Throws InvalidCastException if given a step that is not a MatrixTransformStep. Values are
    /// shown to three decimals, so 0.12345 becomes 0.123 when GetStep reads the field back.
    /// </summary>
    public override void SetStep(CRSTransformStep step)
    {
        inputRow0.text = VectorToString(((MatrixTransformStep)step).Matrix.GetRow(0));
        inputRow1.text = VectorToString(((MatrixTransformStep)step).Matrix.GetRow(1));
        inputRow2.text = VectorToString(((MatrixTransformStep)step).Matrix.GetRow(2));
        inputRow3.text = VectorToString(((MatrixTransformStep)step).Matrix.GetRow(3));
    }

    protected override void UpdateEditable()
    {
        inputRow0.enabled = IsEditable;
        inputRow1.enabled = IsEditable;
        inputRow2.enabled = IsEditable;
        inputRow3.enabled = IsEditable;
    }
}
