/*
 * Message types for the PubSub Hub; subscribers select by type, so the empty classes are pure
 * signals. CrsUI reloads on ModelHasBeenLoadedOrUnloaded and CrsChange and publishes
 * ApplyCrsToView after choosing a CRS.
 */
using UnityEngine;

namespace Assets.SurveyViewer.Model
{
    public class CrsHasBeenAppliedToView { }

    public class ModelHasBeenLoadedOrUnloaded  
    {
        public bool HasLoaded;
    }

    public class DisplayUnitsHaveChanged 
    {
        public LengthUnit Unit;
    }

    public class SetOrthographicCamera 
    {
        public bool IsOrtho;
    }

    public class SetNormalMixMsg 
    {
        public float Mix;
    }

    public class PlaneSelected 
    {
        public bool IsSelected;
        public GameObject SelectedPlane;
    }

    public class SetOrthoHeight 
    {
        public float Size;
        public string Prefix;
    }

    public class SettingsChanged 
    {
    }

    public class CacheSurvey 
    {
        public Survey Survey { get; set; } 
    }

    public class OnLogout { }

    public class LoadOrUnloadModel { 
        public bool IsLoading;
    }

    public class ApplyCrsToView
    {
        public Crs crs;
    }

    public class AnnotationChange { }

    public class CrsChange { }

    public class ClippingPlaneChanged { }

    public class SurveyChange { }

    public class AssetBundleChange { }

    public class DatabaseChangeMessage
    {
        public DatabaseChange DatabaseChange;
        public string RowDataJson;
    }

    /// <summary>
    /// Same fields as DatabaseChangeMessage; WebsocketMessageHandler queues this type and
    /// republishes its content as DatabaseChangeMessage during Update.
    /// </summary>
    public class DatabaseChangeMessageHandler
    {
        public DatabaseChange DatabaseChange;
        public string RowDataJson;
    }
}
