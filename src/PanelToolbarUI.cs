/*
 * Docks a panel at the left or right screen edge and opens or closes it. With AutoMode on, the
 * mouse within 30 pixels of that edge opens the panel, and the panel closes once the mouse leaves
 * the edge and is over no UI element. With AutoMode off, the edge reveals a button that toggles
 * the panel. IsOpen keeps OpenPanel and CLosePanel alternating.
 */
using Assets.SurveyViewer.Model;
using PubSub;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class PanelToolbarUI : MonoBehaviour, IPointerDownHandler
{
    public Button ButtonOpenClose;
    public Text ButtonText;
    public bool LeftPosition;
    public GameObject Panel;
    public RectTransform PanelRect;

    bool IsOpen;
    bool IsButtonVisible;

    bool autoMode;
    public bool AutoMode
    {
        get { return autoMode; }
        set { autoMode = value; AutoModeSet(); }
    }

    public Button[] ButtonsModelEdit;

    void AutoModeSet()
    {
        ButtonOpenClose.gameObject.SetActive(!AutoMode);
    }

    void Start()
    {
        AutoMode = Persistence.Instance.Settings.AutohideToolbars;
        IsButtonVisible = false;
        IsOpen = false;
        if (LeftPosition)
        {
            // The arrow shows the direction the panel moves when opened: rightward for a left
            // panel, leftward for a right one.
            ButtonOpenClose.transform.localPosition = new Vector3(215, ButtonOpenClose.transform.localPosition.y, ButtonOpenClose.transform.localPosition.z);
            ButtonText.text = ">";
        }
        else
        {
            ButtonOpenClose.transform.localPosition = new Vector3(-15, ButtonOpenClose.transform.localPosition.y, ButtonOpenClose.transform.localPosition.z);
            ButtonText.text = "<";
        }
        ButtonOpenClose.gameObject.SetActive(!AutoMode);

        Hub.Default.Subscribe<ModelHasBeenLoadedOrUnloaded>(this, msg => EnableButtons(msg.HasLoaded));
        // The model-edit buttons start disabled until a hub message reports that a model has
        // loaded.
        EnableButtons(false);
    }

    void EnableButtons(bool hasLoaded)
    {
        foreach (Button b in ButtonsModelEdit)
        {
            b.enabled = hasLoaded;
        }
    }

    #region Button Events
    //Handles clicking the Open/Close Button
    public void OnButtonOpenClose()
    {
        if (IsOpen)
            CLosePanel();
        else
            OpenPanel();
    }
    #endregion

    bool IsMouseInTheZone()
    {
        // For example, on a 1920-pixel-wide screen the right zone is x greater than 1890.
        if (LeftPosition && Input.mousePosition.x < 30)
            return true;

        if (!LeftPosition && Input.mousePosition.x > Screen.width - 30)
            return true;

        return false;
    }

    void Update()
    {
        if (AutoMode)
        {
            if (IsMouseInTheZone() && !IsOpen)
            {
                OpenPanel();
                return;
            }
            // Checking IsPointerOverGameObject keeps the panel open while the mouse is over it,
            // even outside the edge zone.
            if (!EventSystem.current.IsPointerOverGameObject() && IsOpen && !IsMouseInTheZone())
            {
                CLosePanel();
                return;
            }
        }
        else
        {
            // IsButtonVisible stops SetActive from running every frame. While the panel is open
            // the button is left alone, so it stays available to close the panel.
            if (IsMouseInTheZone() && !IsOpen && !IsButtonVisible)
            {
                IsButtonVisible = true;
                ButtonOpenClose.gameObject.SetActive(true);
                return;
            }
            if (!IsMouseInTheZone() && !IsOpen && IsButtonVisible)
            {
                ButtonOpenClose.gameObject.SetActive(false);
                IsButtonVisible = false;
                return;
            }
        }

    }

    void OpenPanel()
    {
        // A right panel opens by moving its pivot x from 0 to 1, which shifts it left by its
        // width, while a left panel moves 200 units right. CLosePanel undoes exactly this, so the
        // two must alternate.
        if (!LeftPosition)
            PanelRect.pivot = new Vector2(1.0f, 0.0f);
        else
            Panel.transform.localPosition = new Vector3(Panel.transform.localPosition.x + 200, Panel.transform.localPosition.y, Panel.transform.localPosition.z);

        ButtonText.text = LeftPosition ? "<" : ">"; 
        Panel.transform.SetAsLastSibling();
        IsOpen = true;
    }

    void CLosePanel()
    { 
        if (!LeftPosition)
            PanelRect.pivot = new Vector2(0.0f, 0.0f);
        else
            Panel.transform.localPosition = new Vector3(Panel.transform.localPosition.x - 200, Panel.transform.localPosition.y, Panel.transform.localPosition.z);

         ButtonText.text = LeftPosition ? ">" : "<";
        IsOpen = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (Panel != null)
            Panel.transform.SetAsLastSibling();
    }
}
