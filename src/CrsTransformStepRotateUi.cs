/*
 * Edits a single rotation angle; one component serves rotations about X, Y or Z because the axis
 * comes from its Type field, which this class never sets itself.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CrsTransformStepRotateUi : CrsTransformStepUi
{
    public InputField inputRotate;

    public override CRSTransformStep GetStep()
    {
        CRSTransformStep step;

        float angle;
        // float.TryParse follows the current culture; text that does not parse gives null instead
        // of a step.
        if (float.TryParse(inputRotate.text, out angle))
        {
            step = new RotateAboutAxisTransformStep(Type)
            {
                Angle = angle,
            };

            return step;
        }

        return null;
    }

    public override void SetStep(CRSTransformStep step)
    {
        inputRotate.text = ((RotateAboutAxisTransformStep)step).Angle.ToString();
    }

    protected override void UpdateEditable()
    {
        inputRotate.enabled = IsEditable;
    }
}
