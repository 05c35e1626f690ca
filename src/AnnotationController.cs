using Newtonsoft.Json;
using PubSub;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Holds the current survey's annotations that can be placed in the loaded model (those whose CRS
/// the model's AnnotationCrsConversion supports) and shows one AnnotationObject marker for each.
/// The list is rebuilt when a model is loaded or unloaded and when the survey's annotations change.
/// </summary>
public class AnnotationController : MonoBehaviour
{
    public GameObject annotationPrefab;
    public Transform annotationParent;
    public Enabler enabler;
    public ViewerController viewerController;
    public Plot3dPoly plot3dPoly;

    public List<Annotation> annotations = new List<Annotation>();

    public string ModelId { get; set; } = "";

    readonly List<AnnotationObject> annotationObjects = new List<AnnotationObject>();
    bool annotationsEnabled = true;
    bool showAnnotations = true;
    bool showShapes = true;

    void Start()
    {
        Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(this, msg => OnModelLoadedOrUnloaded());
        Hub.Default.Subscribe<AnnotationChange>(this, msg => LoadSurveyAnnotations());
    }

    void OnModelLoadedOrUnloaded()
    {
        AssetBundleMeta meta = ViewerModel.Instance.CurrentMeta;
        ModelId = meta != null ? Path.GetFileNameWithoutExtension(meta.FileName) : "";
        LoadSurveyAnnotations();
    }

    void LoadSurveyAnnotations()
    {
        Survey survey = ViewerModel.Instance.CurrentSurvey;
        var conversion = ViewerModel.Instance.CurrentMeta?.AnnotationCrsConversion;
        annotations = survey?.Annotations == null || conversion == null
            ? new List<Annotation>()
            : survey.Annotations.Where(conversion.IsAnnotationViewable).ToList();
        ReloadAnnotationObjects();
    }

    /// <summary>
    /// Makes the list the survey's annotations and shows them.
    /// </summary>
    public void LoadAnnotations(List<Annotation> annotationList)
    {
        if (ViewerModel.Instance.CurrentSurvey != null)
        {
            ViewerModel.Instance.CurrentSurvey.Annotations = annotationList;
        }
        LoadSurveyAnnotations();
    }

    /// <summary>
    /// Loads a JSON list of annotations; false if the file holds none.
    /// </summary>
    public bool LoadAnnotationsFile(string filePath)
    {
        var annotationList = JsonConvert.DeserializeObject<List<Annotation>>(File.ReadAllText(filePath));
        if (annotationList == null)
        {
            return false;
        }
        LoadAnnotations(annotationList);
        return true;
    }

    public void AddAnnotationGameObject(Annotation annotation)
    {
        GameObject go = Instantiate(annotationPrefab) as GameObject;
        go.transform.SetParent(annotationParent, false);
        go.SetActive(showAnnotations);

        AnnotationObject annotationObject = go.GetComponent<AnnotationObject>();
        annotationObject.enabler = enabler;
        annotationObject.viewerController = viewerController;
        annotationObject.plot3dPoly = plot3dPoly;
        annotationObject.SetEnabled(annotationsEnabled);
        annotationObject.SetAnnotation(annotation);
        if (!showShapes)
        {
            annotationObject.HideShapes();
        }

        annotation.gameObject = go;
        annotationObjects.Add(annotationObject);
    }

    /// <summary>
    /// Replaces every marker (and its drawn shapes) with new ones for the annotations list.
    /// </summary>
    public void ReloadAnnotationObjects()
    {
        foreach (AnnotationObject annotationObject in annotationObjects)
        {
            annotationObject.HideShapes();
            // Its ClippingPlaneChanged handler stays subscribed: leave it an empty annotation
            annotationObject.Annotation = new Annotation();
            if (annotationObject != null)
            {
                // Inactive at once: Destroy waits for the frame's end
                annotationObject.gameObject.SetActive(false);
                Destroy(annotationObject.gameObject);
            }
        }
        annotationObjects.Clear();

        foreach (Annotation annotation in annotations)
        {
            AddAnnotationGameObject(annotation);
        }
    }

    public void ShowAnnotations(bool show)
    {
        showAnnotations = show;
        foreach (AnnotationObject annotationObject in annotationObjects)
        {
            if (annotationObject != null)
            {
                annotationObject.gameObject.SetActive(show);
            }
        }
    }

    /// <summary>
    /// Draws the shapes of the annotations whose shapes are set visible, or hides all shapes.
    /// </summary>
    public void ShowAnnotationShapes(bool show)
    {
        showShapes = show;
        foreach (AnnotationObject annotationObject in annotationObjects)
        {
            if (annotationObject != null && annotationObject.Annotation != null)
            {
                if (show && annotationObject.Annotation.ShapesVisible)
                {
                    annotationObject.DrawShapes();
                }
                else
                {
                    annotationObject.HideShapes();
                }
            }
        }
    }

    public void EnableAnnotations(bool enable)
    {
        annotationsEnabled = enable;
        foreach (AnnotationObject annotationObject in annotationObjects)
        {
            if (annotationObject != null)
            {
                annotationObject.SetEnabled(enable);
            }
        }
    }
}
