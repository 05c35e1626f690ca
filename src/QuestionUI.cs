/*
 * Yes/no dialog. ShowPanel stores the callback, fills the texts and puts the enabler into Dialog
 * state. Either button hides the panel, calls the callback with true for OK or false for Cancel,
 * then returns the enabler to Ready.
 */
using UnityEngine;
using UnityEngine.UI;

public class QuestionUI : MonoBehaviour
{

    public Enabler enabler;
    public Button OK;
    public Button Cancel;
    public Text Title;
    public Text textMessage;
    public Text okText;
    public Text cancelText;

    public BoolDelegateVoid OnOK;

    public GameObject Panel;

    #region ButtonClick
    public void OnOkClicked()
    {
        Panel.SetActive(false);
        OnOK(true);

        enabler.EnableAction(Enabler.Thing.Ready);
    }

    public void OnCancelClicked()
    {
        Panel.SetActive(false);
        OnOK(false);
        enabler.EnableAction(Enabler.Thing.Ready);
    }
    #endregion

    public void ShowPanel(string title, string message, string okText, string cancelText, BoolDelegateVoid onOK)
    {
        OnOK = onOK;
        Panel.SetActive(true);

        Title.text = title;
        textMessage.text = message;
        this.okText.text = okText;
        this.cancelText.text = cancelText;
        enabler.EnableAction(Enabler.Thing.Dialog);
        // Moved last among its siblings so it draws above them.
        Panel.transform.SetAsLastSibling();
    }

}
