/*
 * Edits a three-component scale step through one text field, converting it to and from a
 * ScaleTransformStep.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CrsTransformStepScaleUi : CrsTransformStepUi
{
    public InputField inputScale;

    public CrsTransformStepScaleUi()
    {
        Type = TransformStepType.Scale;
    }

    public override CRSTransformStep GetStep()
    {
        CRSTransformStep step;

        Vector3 scale;
        if (VectorUtil.TryParse(inputScale.text, out scale))
        {
            // A zero on any axis is rejected and null is returned, so a parsed scale of (1, 0, 2)
            // produces no step, just like text that does not parse.
            if (scale.x == 0 || scale.y == 0 || scale.z == 0)
            {
                return null;
            }

            step = new ScaleTransformStep()
            {
                Scale = scale,
            };

            return step;
        }

        return null;
    }

    public override void SetStep(CRSTransformStep step)
    {
        // Throws InvalidCastException for any step that is not a ScaleTransformStep.
        inputScale.text = VectorToString(((ScaleTransformStep)step).Scale);
    }

    protected override void UpdateEditable()
    {
        inputScale.enabled = IsEditable;
    }
}
