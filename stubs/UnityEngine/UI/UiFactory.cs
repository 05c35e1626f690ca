// Stand-in for the scene data that holds a component's own UI controls (no scene files exist
// here): creates a panel with the component and a control for each of its unset public control
// fields, laid out in columns, so the start only wires the references between components.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.UI.Extensions;

namespace UnityEngine.UI
{
    public static class UiFactory
    {
        const float Width = 400f, Height = 600f, Row = 30f, Gap = 4f;

        static readonly Type[] ControlTypes =
        {
            typeof(Text), typeof(InputField), typeof(Button), typeof(Toggle), typeof(Slider), typeof(Scrollbar),
            typeof(Dropdown), typeof(Image), typeof(ReorderableList), typeof(UILineRenderer)
        };

        // A root overlay canvas covering the screen, with an EventSystem beside it.
        public static Canvas NewCanvas(string name = "Canvas")
        {
            if (EventSystem.current == null)
                new GameObject("EventSystem").AddComponent<EventSystem>();
            return new GameObject(name, typeof(RectTransform)).AddComponent<Canvas>();
        }

        // A GameObject `name` under parent (400x600, centred, with a background Image) holding a T
        // whose null control fields get controls named after them. Awake runs once they are set.
        public static T Panel<T>(Transform parent, string name) where T : Component
        {
            var go = NewObject(parent, name, new Vector2(Width, Height));
            go.SetActive(false);
            if (!typeof(Graphic).IsAssignableFrom(typeof(T)))
                go.AddComponent<Image>();
            var panel = go.AddComponent<T>();
            var fields = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => ControlTypes.Contains(f.FieldType) && (Object)f.GetValue(panel) == null);
            float x = 10f, y = 10f;
            foreach (var f in fields)
            {
                float h = f.FieldType == typeof(ReorderableList) ? Row * 5 : Row;
                if (y + h > Height - 10f && y > 10f)
                {
                    x += Width;
                    y = 10f;
                }
                var control = Control(go.transform, f.Name, f.FieldType);
                var rt = (RectTransform)control.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(Width - 20f, h);
                rt.anchoredPosition = new Vector2(x, -y);
                y += h + Gap;
                f.SetValue(panel, control);
            }
            ((RectTransform)go.transform).sizeDelta = new Vector2(x + Width - 10f, Height);
            go.SetActive(true);
            return panel;
        }

        public static T Control<T>(Transform parent, string name) where T : Component => (T)Control(parent, name, typeof(T));

        // One control with the children it works with; each takes raycasts through a Graphic.
        static Component Control(Transform parent, string name, Type type)
        {
            var go = NewObject(parent, name, new Vector2(160f, Row));
            if (!typeof(Graphic).IsAssignableFrom(type))
                go.AddComponent<Image>();
            var c = go.AddComponent(type);
            switch (c)
            {
                case Button _:
                case Toggle _:
                    Label(go, "Text").text = name;
                    break;
                case InputField input:
                    input.placeholder = Label(go, "Placeholder");
                    ((Text)input.placeholder).text = "Enter text...";
                    input.textComponent = Label(go, "Text");
                    break;
                case Dropdown dropdown:
                    dropdown.captionText = Label(go, "Label");
                    break;
                case ReorderableList list:
                    list.Content = Stretched(NewObject(go.transform, "Content", Vector2.zero));
                    break;
            }
            return c;
        }

        static Text Label(GameObject parent, string name)
        {
            var text = NewObject(parent.transform, name, Vector2.zero).AddComponent<Text>();
            text.raycastTarget = false;
            Stretched(text.gameObject);
            return text;
        }

        static RectTransform Stretched(GameObject go)
        {
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        static GameObject NewObject(Transform parent, string name, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = size;
            return go;
        }
    }
}
