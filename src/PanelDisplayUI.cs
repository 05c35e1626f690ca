/*
 * Keeps the display panel's camera controls in step with the viewer through Hub messages in both
 * directions. Incoming messages set the orthographic toggle, the normal-mix slider, the height
 * field and the unit label. User edits go out as SetOrthographicCamera, SetNormalMixMsg and
 * SetOrthoHeight. The height field shows the camera's full vertical height in display units, which
 * is twice the orthographicSize kept in CRS units.
 */
using Assets.SurveyViewer.Model;
using PubSub;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class PanelDisplayUI : MonoBehaviour
{
    public Toggle ToggleOrthographicCamera;
    public Slider SliderNormalMix;
    public Button ButtonSetOrthoHeight;
    public InputField InputOrthoHeight;
    public Text TextUnits;

    void Start()
    {
        Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(msg =>
        {
            try
            {
                // On load, the toggle is restored from the saved view state of the loaded model.
                // On unload it keeps its value, but every control is disabled.
                if (msg.HasLoaded)
                {
                    ToggleOrthographicCamera.isOn = Persistence.Instance.Settings.GetViewState(ViewerModel.Instance.CurrentMeta).IsCameraOrthographic;
                }
                ToggleOrthographicCamera.interactable = msg.HasLoaded;
                SliderNormalMix.interactable = msg.HasLoaded;
                ButtonSetOrthoHeight.interactable = msg.HasLoaded;
                InputOrthoHeight.interactable = msg.HasLoaded;
                // The height controls are usable only when a model is loaded and the camera is
                // orthographic.
                ButtonSetOrthoHeight.interactable = msg.HasLoaded && ToggleOrthographicCamera.isOn;
                InputOrthoHeight.interactable = msg.HasLoaded && ToggleOrthographicCamera.isOn;

                TextUnits.text = CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits);
            }
            catch { }
        });

        Hub.Default.Subscribe<DisplayUnitsHaveChanged>(this, msg =>
        {
            TextUnits.text = CrsConverter.LengthUnitToString(Persistence.Instance.Settings.DisplayUnits);
            if (ViewerModel.Instance.CurrentCrs != null)
            {
                // orthographicSize is half the view height, hence the doubling; the number is
                // rewritten in the newly chosen unit.
                InputOrthoHeight.text = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, Camera.main.orthographicSize * 2).ToString();
            }
        });

        Hub.Default.Subscribe<SetOrthographicCamera>(this, msg =>
        {
            ToggleOrthographicCamera.isOn = msg.IsOrtho;
            ButtonSetOrthoHeight.interactable = msg.IsOrtho;
            InputOrthoHeight.interactable = msg.IsOrtho;
        });

        Hub.Default.Subscribe<SetNormalMixMsg>(this, msg =>
        {
            SliderNormalMix.value = msg.Mix;
        });

        Hub.Default.Subscribe<SetOrthoHeight>(this, msg =>
        {
            InputOrthoHeight.text = CrsConverter.ConvertUnit(ViewerModel.Instance.CurrentCrs.Unit, Persistence.Instance.Settings.DisplayUnits, msg.Size * 2).ToString();
        });
    }

    /// <summary>
    /// Reverses the display conversion: the text is parsed with the current culture, halved, and
    /// converted from display units to CRS units, so 10 becomes a size of 5 before conversion.
    /// Values of 0.01 or less and unparsable text are ignored.
    /// </summary>
    public void OnSetButtonClicked()
    {
        if (float.TryParse(InputOrthoHeight.text, out float result))
        {
            if (result > 0.01)
            {
                Hub.Default.Publish(new SetOrthoHeight() { Size = CrsConverter.ConvertUnit(Persistence.Instance.Settings.DisplayUnits, ViewerModel.Instance.CurrentCrs.Unit, result / 2) });
            }
        }
    }

    public void OnNormalSliderChanged(float value)
    {
        Hub.Default.Publish(new SetNormalMixMsg() { Mix = value });
    }

    public void OnOrthoCameraChanged(Toggle change)
    {
        Hub.Default.Publish(new SetOrthographicCamera() { IsOrtho = change.isOn });
    }

    void Update()
    {
        
    }

}
