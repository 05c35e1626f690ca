/*
 * Lights this object's renderer materials with a hover color while the mouse ray hits it, and
 * keeps them lit from a left-click on it until the button is released. Start records each
 * material's color in index order, SetHovered paints every material, and SetOriginal restores
 * colors by matching index, so the material count must stay the same after Start. Update casts one
 * ray per frame against only the three gizmo layers.
 */
using System.Collections.Generic;
using UnityEngine;

public class GizmoHover : MonoBehaviour
{

    public Color hovercolor;
    private List<Color> originalColors;
    private Renderer rend;
    private bool selected;

    // Start is called before the first frame update
    void Start()
    {
        rend = transform.GetComponent<Renderer>();
        originalColors = new List<Color>();
        foreach (Material m in rend.materials)
        {
            originalColors.Add(m.color);
        }
    }

    private void SetHovered()
    {
        foreach (Material m in rend.materials)
        {
            m.color = hovercolor;
        }
    }

    private void SetOriginal()
    {
        for (int i = 0; i < rend.materials.Length; ++i)
        {
            rend.materials[i].color = originalColors[i];
        }
    }

    // Update is called once per frame
    void Update()
    {
        Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
        RaycastHit hit;
        int gizmoMask = LayerMask.GetMask("GizmoPlane", "GizmoNormal", "GizmoSingleAxis");
        if (Physics.Raycast(ray, out hit, float.MaxValue, gizmoMask))
        {
            if (hit.collider.gameObject == this.gameObject)
            {
                SetHovered();
                if (Input.GetMouseButtonDown(0))
                {
                    selected = true;
                }
            }
            else if (!selected)
            {
                SetOriginal();
            }
        }
        else if (!selected)
        {
            SetOriginal();
        }
        // The release check runs even when the pointer has left the object, so a drag ends
        // wherever the button comes up.
        if (selected)
        {
            if (Input.GetMouseButtonUp(0))
            {
                SetOriginal();
                selected = false;
            }
        }
    }
}
