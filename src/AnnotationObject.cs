/*
 * Places a screen-space marker over an annotation's 3D point every frame and drives its hover
 * label, web notes panel and outline shapes. SetAnnotation must be called first, because Update
 * does nothing while Annotation is null. OnClick flips Annotation.ShapesVisible and draws or
 * destroys the shapes through plot3dPoly. It also opens the notes panel and puts enabler into
 * Dialog, which CloseNotes returns to Ready. A ClippingPlaneChanged subscription rebuilds any
 * visible shapes.
 */
using UnityEngine;

using UnityEngine.UI;
using ZenFulcrum.EmbeddedBrowser;
using Assets.SurveyViewer.Model;

public class AnnotationObject : MonoBehaviour
{
    public Annotation Annotation { get; set; }
    public bool IsDisplaying { get; set; }

    public GameObject panelHover;
    public GameObject panelNotes;
    public GameObject panelButton;
    public RectTransform wholePanel;
    public UnityEngine.UI.Text textHover;
    public UnityEngine.UI.Text textButton;
    public UnityEngine.UI.Text textTitle;
    public Enabler enabler;
    public Image button;
    public ViewerController viewerController;
    public Browser browser;
    public Plot3dPoly plot3dPoly;
    /// <summary>
    /// When false, OnClick only closes open notes and OnHoverEnter shows no label, but OnClickEvent
    /// still fires.
    /// </summary>
    private bool isEnabled = true;
    /// <summary>
    /// Raised on every click before the isEnabled check, so listeners hear clicks even while
    /// disabled.
    /// </summary>
    public AnnotationEvent OnClickEvent = new AnnotationEvent();

    public void SetEnabled(bool enabled)
    {
        isEnabled = enabled;
    }

    // Use this for initialization
    void Start()
    {
        IsDisplaying = false;
        PubSub.Hub.Default.Subscribe<ClippingPlaneChanged>(this, (msg) =>
        {
            // ShapesVisible lives on the shared Annotation, so this handler follows the same state
            // that OnClick toggles.
            if (Annotation.ShapesVisible)
            {
                // Destroying before drawing keeps the old polygons from staying alongside the
                // rebuilt ones.
                HideShapes();
                DrawShapes();
            }
        });



    }

    void OnDrawGizmosDisabled()
    {
        // Debug gizmos: red at the annotation, a ray from the camera towards it, blue where that
        // ray first hits the Models layer, and green at the ray origin.
        Vector3 pos = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(Annotation);

        //To look thought  the models we need to use the current cameras position
        Vector3 camPos = Camera.main.transform.position;

        //if the camera is in an orthographic view we need to move the camera back far away to get the ray to seclet 
        //something special
        if (Camera.main.orthographic)
        {
            var ray = new Ray(Camera.main.transform.position, -Camera.main.transform.forward);
            // The origin is moved 10000 units behind the camera, opposite its forward direction.
            camPos = ray.GetPoint(10000);
        }

        Gizmos.color = Color.red;
        Gizmos.DrawSphere(pos, 0.1f);

        Vector3 Dir = pos - camPos;
        Gizmos.DrawRay(camPos, Dir);

        Gizmos.color = Color.blue;

        Ray r = new Ray(camPos, Dir);
        int mask = LayerMask.GetMask("Models");
        RaycastHit hit;
        if (Physics.Raycast(r, out hit, float.MaxValue, mask))
        {
            Gizmos.DrawSphere(hit.point, 0.1f);
        }

        Gizmos.color = Color.green;
        Gizmos.DrawSphere(camPos, 0.15f);
    }


    // Update is called once per frame
    void Update()
    {
        if (Annotation != null)
        {
            Vector3 pos = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(Annotation);
            // WorldToScreenPoint returns pixel x and y plus the depth from the camera in z.
            Vector3 result = Camera.main.WorldToScreenPoint(pos);
            // Only the pixel position is applied, so the depth is dropped.
            result.z = 0;
            transform.position = result;

            // The button stays hidden whenever ModelMaths.UnityShowPoint rejects the point.
            panelButton.SetActive(ModelMaths.UnityShowPoint(pos, viewerController));

            if (UnityEngine.Input.GetMouseButtonDown(0) && panelNotes.activeSelf)
            {
                Vector3[] corners = new Vector3[4];
                wholePanel.GetWorldCorners(corners);
                // Corner 0 is bottom-left and corner 2 is top-right. For example, corners (100,50)
                // and (400,300) give a 300 by 250 rect, and a click at (450,100) falls outside it
                // and closes the notes.
                Rect rect = new Rect(corners[0], corners[2] - corners[0]);
                if (!rect.Contains(UnityEngine.Input.mousePosition))
                    this.CloseNotes();
            }

            Vector3[] buttonCorners = new Vector3[4];
            (panelButton.GetComponent<RectTransform>()).GetWorldCorners(buttonCorners);
            Rect buttonRect = new Rect(buttonCorners[0], buttonCorners[2] - buttonCorners[0]);
            // Checked every frame, so the hover label hides as soon as the mouse leaves the
            // button's rect.
            if (!buttonRect.Contains(UnityEngine.Input.mousePosition))
            {
                panelHover.SetActive(false);
                IsDisplaying = false;
            }

        }
    }

    public float DistanceToCamera()
    {
        // Distance is measured in Unity units, from the same converted position that Update uses.
        return Vector3.Distance(Camera.main.transform.position, ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(Annotation));
    }

    public void SetAnnotation(Annotation annotation)
    {
        this.Annotation = annotation;
        // Both checks compare with the empty string, so when Url and Html are both set, both load
        // and HTML is loaded last.
        if (annotation.Url != "")
        {
            browser.LoadURL(annotation.Url);
        }

        if (annotation.Html != "")
        {
            browser.LoadHTML(annotation.Html);
        }

        textHover.text = annotation.HoverLabel;
        textTitle.text = annotation.HoverLabel;
        textButton.text = annotation.ButtonText;

        UnityEngine.Color col;
        // The colour strings are stored without '#'. If parsing fails, the existing colour is
        // kept.
        if (UnityEngine.ColorUtility.TryParseHtmlString("#" + annotation.BackgroundColour, out col))
            panelButton.GetComponent<Image>().color = col;

        if (UnityEngine.ColorUtility.TryParseHtmlString("#" + annotation.ForegroundColour, out col))
            textButton.color = col;

        if (annotation.ShapesVisible)
            DrawShapes();
    }

    public void DrawShapes()
    {
        foreach (AnnotationShape shape in Annotation.Shapes)
            plot3dPoly.DrawPolygon(shape, Annotation);
    }

    public void OnClick()
    {
        OnClickEvent.Invoke(this.Annotation);
        if (isEnabled)
        {
            Annotation.ShapesVisible = !Annotation.ShapesVisible;
            if (Annotation.ShapesVisible)
                DrawShapes();
            else
                HideShapes();
            // The viewer is only marked dirty when the toggle actually changed drawn shapes.
            if (Annotation.Shapes.Count > 0)
                viewerController.SetDirty(true);

            // Moving the marker last among its siblings makes it draw above the other markers.
            transform.SetAsLastSibling();

            // The notes panel opens only when there is a URL or HTML to show.
            if (Annotation.Url != "" || Annotation.Html != "")
            {
                panelNotes.SetActive(true);
                enabler.EnableAction(Enabler.Thing.Dialog);
            }
            panelHover.SetActive(false);
            IsDisplaying = true;
        }
        else
        {
            // While disabled, a click can still close notes that are already open.
            if (panelNotes.activeInHierarchy)
                this.CloseNotes();
        }
    }

    public void CloseNotes()
    {
        panelNotes.SetActive(false);
        enabler.EnableAction(Enabler.Thing.Ready);
        IsDisplaying = false;
    }

 

    public void HideShapes()
    {
        foreach (AnnotationShape shape in Annotation.Shapes)
            plot3dPoly.DestroyPolygon(shape);
    }

    public void OnHoverEnter()
    {
        transform.SetAsLastSibling();
        panelButton.transform.SetAsLastSibling();
        IsDisplaying = true;

        if (isEnabled && !string.IsNullOrEmpty(Annotation.HoverLabel))
            panelHover.SetActive(true);
    }


    /// <summary>
    /// Finds the submesh that holds the hit triangle and returns the renderer material at that
    /// index. It returns null when there is no renderer, the collider is not a MeshCollider, or no
    /// submesh matches.
    /// </summary>
    public static Material GetMaterialUnderHit(RaycastHit hit)
    {
        Renderer renderer = hit.collider.GetComponent<Renderer>();
        MeshCollider meshCollider = hit.collider as MeshCollider;

        int materialIndex = -1;
        Material material = null;

        if (renderer != null && meshCollider != null)
        {
            Mesh mesh = meshCollider.sharedMesh;
            int hitTriangle = hit.triangleIndex;
            // Triangle n uses entries 3n to 3n+2, so hit triangle 5 reads entries 15, 16 and 17.
            int p1 = mesh.triangles[hitTriangle * 3];
            int p2 = mesh.triangles[hitTriangle * 3 + 1];
            int p3 = mesh.triangles[hitTriangle * 3 + 2];

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int[] triIndices = mesh.GetTriangles(sub);
                for (int i = 0; i < triIndices.Length; i += 3)
                {
                    // Vertex indices must match in the same order; a rotated copy of the triangle
                    // does not count.
                    if (triIndices[i] == p1 && triIndices[i + 1] == p2 && triIndices[i + 2] == p3)
                    {
                        materialIndex = sub;
                        break;
                    }
                }
                if (materialIndex != -1)
                {
                    break;
                }
            }

            if (materialIndex != -1)
                material = renderer.sharedMaterials[materialIndex];
        }
        return material;

    }
}
