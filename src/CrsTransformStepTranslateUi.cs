/*
 * Edits a translation step through one text field holding three components, converting it to and
 * from a TranslateTransformStep.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CrsTransformStepTranslateUi : CrsTransformStepUi
{
    public InputField inputTranslate;

    public CrsTransformStepTranslateUi()
    {
        Type = TransformStepType.Translate;
    }

    public override CRSTransformStep GetStep()
    {
        CRSTransformStep step;

        Vector3 translation;
        // Text that VectorUtil cannot read gives null; unlike scale, every parsed vector is
        // accepted, including all zeros.
        if (VectorUtil.TryParse(inputTranslate.text, out translation))
        {
            step = new TranslateTransformStep()
            {
                Translation = translation,
            };

            return step;
        }

        return null;
    }

    public override void SetStep(CRSTransformStep step)
    {
        // Shows the translation rounded to three decimals, so finer offsets are lost if the field
        // is read back.
        inputTranslate.text = VectorToString(((TranslateTransformStep)step).Translation);
    }

    protected override void UpdateEditable()
    {
        inputTranslate.enabled = IsEditable;
    }
}
