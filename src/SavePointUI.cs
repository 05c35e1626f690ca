/*
 * Dialog for saving a tab-separated point with notes. ShowPanel fills it and sets the enabler to
 * Dialog. Enter saves by appending a line to a file, Ctrl+Enter copies to the clipboard and
 * closes, and Escape cancels. Each close returns the enabler to Ready.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class SavePointUI : MonoBehaviour
{
    public GameObject Panel;
    public InputField Notes;
    public Text PointText;
    public InputField FileName;
    public Enabler enabler;

    string point;



    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (Input.GetKey(KeyCode.KeypadEnter) || Input.GetKey(KeyCode.Return))
        {
            if (Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl))
            {
                CopyToClipboard();
                OnCancel();
            }
            else
                OnOK();
        }

        if (Input.GetKey(KeyCode.Escape))
        {
            OnCancel();
        }
    }
    public void CopyToClipboard()
    {
        GUIUtility.systemCopyBuffer = point + "\t"+Notes.text;
        InfoPanel.ShowMessage("Copied point");
    }
    public void OnOK()
    {
        // The name is stored before writing, so ShowPanel offers it again even if the append
        // fails.
        Persistence.Instance.Settings.PointSaveFile = FileName.text;
        try
        {
            // For point 1 tab 2 and notes x, the appended line is 1, tab, 2, tab, x, newline.
            string line = point + "\t" + Notes.text + "\n";
            File.AppendAllText(Persistence.Instance.Settings.PointSaveFile, line);
            InfoPanel.ShowMessage("Saved point");
          
        }
        catch (System.Exception ex)
        {
            // Errors go to a popup, and the panel still closes.
            PopupMessageUI.ShowMessage("Error", "Failed to save point: " + ex.Message);
        }

        enabler.EnableAction(Enabler.Thing.Ready);
        Panel.SetActive(false);
        
    }

    public void OnCancel()
    {
        enabler.EnableAction(Enabler.Thing.Ready);
        Panel.SetActive(false);
    }

    public void ShowPanel(string point)
    {    
        this.point = point;  
        enabler.EnableAction(Enabler.Thing.Dialog);
        // Tabs become commas only for display, while point keeps them for saving and copying.
        PointText.text = point.Replace('\t', ',');
        FileName.text = Persistence.Instance.Settings.PointSaveFile;
        if (string.IsNullOrEmpty(Persistence.Instance.Settings.PointSaveFile))
            FileName.text=Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), "points.txt");
        Panel.SetActive(true);
        Panel.transform.SetAsLastSibling();
        Notes.ActivateInputField();
    }
}
