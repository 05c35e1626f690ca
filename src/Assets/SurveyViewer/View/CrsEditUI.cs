/*
 * Edits a copy of a CRS's title, notes and length unit in a modal panel, then hands the result to
 * a callback. ShowPanel copies the given CRS, puts the enabler in dialog mode, brings the panel to
 * the front and fills the controls. OnOK reads the controls back and only when they pass its
 * checks restores the ready state, hides the panel and passes the edited copy on, while OnCancel
 * passes null. ShowPanel must run before either button, because both call the callback it stores.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.SurveyViewer.View
{
    public class CrsEditUI : MonoBehaviour
    {
        public InputField inputCrsTitle;
        public InputField inputCrsNotes;
        public Dropdown dropdownUnits;
        public GameObject panelEditCrsUi;
        public Enabler enabler;

        /// <summary>
        /// Replaced by each ShowPanel call; receives the edited copy on OK and null on Cancel.
        /// </summary>
        private CrsDelegateVoid onOK;
        /// <summary>
        /// Working copy, so the caller's CRS is untouched until its callback applies the result.
        /// </summary>
        private Crs currentCrs;

        public void ShowPanel(Crs crsToEdit, CrsDelegateVoid onOK)
        {
            this.onOK = onOK;
            // CopyTo takes its target by ref, so it is given a fresh instance to fill.
            currentCrs = new Crs();
            crsToEdit.CopyTo(ref currentCrs);

            enabler.EnableAction(Enabler.Thing.Dialog);
            panelEditCrsUi.SetActive(true);
            // Last sibling is drawn on top of the other panels under the same parent.
            panelEditCrsUi.transform.SetAsLastSibling();
            PopulateDialog();
        }

        private void PopulateDialog()
        {
            inputCrsTitle.text = currentCrs.Title;
            inputCrsNotes.text = currentCrs.Notes;
            LoadUnits();

        }

        private void LoadUnits()
        {
            dropdownUnits.ClearOptions();

            // Each option carries its LengthUnit, which GetCrsFromControls reads back; the order
            // of these five adds fixes the indices 0 to 4 chosen below.
            ObjectOptionData optionData = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.metre), LengthUnit.metre);
            dropdownUnits.options.Add(optionData);
            optionData = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.millimetre), LengthUnit.millimetre);
            dropdownUnits.options.Add(optionData);
            optionData = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.foot), LengthUnit.foot);
            dropdownUnits.options.Add(optionData);
            optionData = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.inches), LengthUnit.inches);
            dropdownUnits.options.Add(optionData);
            optionData = new ObjectOptionData(CrsConverter.LengthUnitToString(LengthUnit.undefined), LengthUnit.undefined);
            dropdownUnits.options.Add(optionData);


            if (currentCrs.Unit == LengthUnit.metre)
            {
                dropdownUnits.value = 0;
            }
            else if (currentCrs.Unit == LengthUnit.millimetre)
            {
                dropdownUnits.value = 1;
            }
            else if (currentCrs.Unit == LengthUnit.foot)
            {
                dropdownUnits.value = 2;
            }
            else if (currentCrs.Unit == LengthUnit.inches)
            {
                dropdownUnits.value = 3;
            }
            else
            {
                dropdownUnits.value = 4;
            }

            // Needed after setting value on a rebuilt list so the caption shows the chosen unit.
            dropdownUnits.RefreshShownValue();
        }

        private bool GetCrsFromControls()
        {
            // If the option is not an ObjectOptionData the unit stays as it was and OK is refused
            // with a message.
            ObjectOptionData optionData = dropdownUnits.options[dropdownUnits.value] as ObjectOptionData;
            if (optionData != null) currentCrs.Unit = (LengthUnit)optionData.Obj;
            else
            {
                InfoPanel.ShowMessage("Please select a Unit", 5, false);
                return false;
            }

            currentCrs.Title = inputCrsTitle.text;
            // An empty title keeps the dialog open; notes are only read once both checks pass.
            if (currentCrs.Title == "")
            {
                InfoPanel.ShowMessage("Please enter a title", 5, false);
                return false;
            }

            currentCrs.Notes = inputCrsNotes.text;

            return true;
        }

        private class ObjectOptionData : Dropdown.OptionData
        {
            public object Obj { get; set; }

            public ObjectOptionData(string title, object obj) : base(title)
            {
                this.Obj = obj;
            }
        }

        public void OnOK()
        {
            if (GetCrsFromControls())
            {
                enabler.EnableAction(Enabler.Thing.Ready);
                panelEditCrsUi.SetActive(false);
                // The panel is hidden before the callback runs.
                onOK(currentCrs);
            }
        }

        public void OnCancel()
        {
            enabler.EnableAction(Enabler.Thing.Ready);
            panelEditCrsUi.SetActive(false);
            // Null tells the callback nothing was confirmed; the handlers in CrsManageUI test for
            // it.
            onOK(null);
        }
    }
}
