/*
 * Base component for the transform-step editors: subclasses turn their input fields into a step
 * and back, and react when editing is switched on or off.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CrsTransformStepUi : MonoBehaviour
{
    public TransformStepType Type;

    private bool isEditable;
    public bool IsEditable
    {
        get
        {
            return isEditable;
        }

        set
        {
            // The value is stored before UpdateEditable runs, so an override reads the new state
            // through IsEditable.
            isEditable = value;
            UpdateEditable();
        }
    }

    public virtual CRSTransformStep GetStep()
    {
        return null;
    }

    public virtual void SetStep(CRSTransformStep step)
    {
    }

    protected string VectorToString(Vector3 v)
    {
        // Three decimals using the current culture's separator, with " , " between parts: (1, 2.5,
        // 3.14159) becomes "1.000 , 2.500 , 3.142".
        return string.Format("{0:0.000} , {1:0.000} , {2:0.000}", v.x, v.y, v.z);
    }

    protected string VectorToString(Vector4 v)
    {
        return string.Format("{0:0.000} , {1:0.000} , {2:0.000} , {3:0.000}",
                             v.x,
                             v.y,
                             v.z,
                             v.w);
    }

    protected virtual void UpdateEditable()
    {
    }
}
