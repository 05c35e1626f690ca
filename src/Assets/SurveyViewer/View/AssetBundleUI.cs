using UnityEngine;

namespace Assets.SurveyViewer.View
{
    /// <summary>
    /// The survey server's asset bundle dialog (its behaviour comes later).
    /// </summary>
    public class AssetBundleUI : MonoBehaviour
    {
    }
}
