/*
 * Reusable text-entry dialog: ShowPanel fills the title and field, stores the callback and puts
 * the enabler into Dialog state. OK passes the field text to that callback, and both OK and Cancel
 * hide the panel and restore the Ready state.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnterTextUI : MonoBehaviour
{
    public Enabler enabler;

    public Button OK;
    public Button Cancel;
    public InputField Text;
    public Text Title;
    public StringEvent OnOK;
    public GameObject Panel;

    public void OnOkClicked()
    {
        Panel.SetActive(false);
        OnOK.Invoke(Text.text);
        enabler.EnableAction(Enabler.Thing.Ready);
    }

    public void OnCancelClicked()
    {
        Panel.SetActive(false);
        enabler.EnableAction(Enabler.Thing.Ready);
    }

    public void ShowPanel(string title, string text, StringEvent onOK)
    {
        OnOK = onOK;
        Panel.SetActive(true);
        Text.text = text;
        Title.text = title;
        enabler.EnableAction(Enabler.Thing.Dialog);
    }
}
