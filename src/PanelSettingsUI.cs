/*
 * Settings panel that edits display units, clipboard format and toolbar auto-hide, writing each
 * straight into Persistence.Instance.Settings. Unit changes are announced with
 * DisplayUnitsHaveChanged, which this panel also listens to so its dropdown follows changes made
 * elsewhere. SettingsChanged reloads the auto-hide toggle. Dropdown options carry their enum value
 * in ObjectOptionData, and indices set from code must match the order in which options are added.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Assets.SurveyViewer.Model;
using PubSub;

public class PanelSettingsUi : MonoBehaviour
{
    public Dropdown dropdownUnits;
    public Dropdown DropdownClipFormat;
    public Toggle ToggleAutoMode;

    void Start ()
    {
        Hub.Default.Subscribe<SettingsChanged>(msg =>
        {
            LoadSettings();
        });

        // The lists are built before the units subscription, so SelectUnit finds the options
        // already filled.
        LoadUnits();
        LoadClipboardFormats();
        Hub.Default.Subscribe<DisplayUnitsHaveChanged>(this, msg =>
        {
            SelectUnit(msg.Unit);
        });

        LoadSettings();
    }

    void LoadSettings()
    {
        ToggleAutoMode.isOn = Persistence.Instance.Settings.AutohideToolbars;
    }

    void Update ()
    {

    }

    public void OnUnitSelected(int item)
    {
        ObjectOptionData selected = dropdownUnits.options[item] as ObjectOptionData;

        if (selected != null)
        {
            // Only the setting and the message change here; listeners such as the display panel
            // update their text from the message.
            Persistence.Instance.Settings.DisplayUnits = (LengthUnit)selected.Obj;

            Hub.Default.Publish(new DisplayUnitsHaveChanged() { Unit = (LengthUnit)selected.Obj });
        }
    }

    public void OnAutohideToolbarChanged(Toggle change)
    {
        Persistence.Instance.Settings.AutohideToolbars = change.isOn;

        // Besides the saved setting, every PanelToolbarUI found in the scene gets the new mode
        // immediately.
        foreach (PanelToolbarUI toolbar in FindObjectsOfType<PanelToolbarUI>())
        {
            toolbar.AutoMode = change.isOn;
        }
    }

    void LoadClipboardFormats()
    {
        DropdownClipFormat.ClearOptions();

        DropdownClipFormat.options.Add(new ObjectOptionData(ViewerSettings.ClipboardFormatEnum.TabSeparated.ToString(), ViewerSettings.ClipboardFormatEnum.TabSeparated));
        DropdownClipFormat.options.Add(new ObjectOptionData(ViewerSettings.ClipboardFormatEnum.CommaSeparated.ToString(), ViewerSettings.ClipboardFormatEnum.CommaSeparated));
        DropdownClipFormat.options.Add(new ObjectOptionData(ViewerSettings.ClipboardFormatEnum.JSON.ToString(), ViewerSettings.ClipboardFormatEnum.JSON));

        // The enum's integer value is used as the option index, so options must be added in the
        // enum's numeric order.
        DropdownClipFormat.value = (int)Persistence.Instance.Settings.ClipboardFormat;
        DropdownClipFormat.RefreshShownValue();
    }

    public void OnClipFormatSelected(int item)
    {
        ObjectOptionData selected = DropdownClipFormat.options[item] as ObjectOptionData;

        if (selected != null)
        {
            // Only stored here; MeasureDistanceUI reads it at copy time.
            Persistence.Instance.Settings.ClipboardFormat = (ViewerSettings.ClipboardFormatEnum)selected.Obj;
        }
    }

    void LoadUnits()
    {
        dropdownUnits.ClearOptions();

        LengthUnit currentUnit = Persistence.Instance.Settings.DisplayUnits;

        ObjectOptionData option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.metre), LengthUnit.metre);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.millimetre), LengthUnit.millimetre);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.foot), LengthUnit.foot);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.inches), LengthUnit.inches);
        dropdownUnits.options.Add(option);

        option = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.footInches), LengthUnit.footInches);
        dropdownUnits.options.Add(option);

        SelectUnit(currentUnit);
    }

    /// <summary>
    /// Uses the same index mapping as the order in LoadUnits. Units outside those five leave the
    /// selection unchanged.
    /// </summary>
    void SelectUnit(LengthUnit unit)
    {

        if (dropdownUnits.options.Count > 0)
        {
            if (unit == LengthUnit.metre) { dropdownUnits.value = 0; }
            if (unit == LengthUnit.millimetre) { dropdownUnits.value = 1; }
            if (unit == LengthUnit.foot) { dropdownUnits.value = 2; }
            if (unit == LengthUnit.inches) { dropdownUnits.value = 3; }
            if (unit == LengthUnit.footInches) { dropdownUnits.value = 4; }
            dropdownUnits.RefreshShownValue();
        }
    }

    /// <summary>
    /// Option that carries its enum value so the selection handlers can cast it back.
    /// </summary>
    private class ObjectOptionData : Dropdown.OptionData
    {
        public ObjectOptionData(string title, object obj) : base(title)
        {
            Obj = obj;
        }

        public object Obj { get; set; }
    }
}
