/*
 * Keeps named colour preset lists: Get returns one shared ColorPresetList per id, creating an
 * empty one on first request, so every caller using the same id sees the same colours and
 * OnColorsUpdated event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Assets.HSVPicker
{
    public static class ColorPresetManager
    {
        private static Dictionary<string, ColorPresetList> _presets = new Dictionary<string, ColorPresetList>();

        public static ColorPresetList Get(string listId = "default")
        {
            ColorPresetList list;
            if(!_presets.TryGetValue(listId, out list))
            {
                list = new ColorPresetList(listId);
                _presets.Add(listId, list);
            }
            return list;
        }
    }

    public class ColorPresetList
    {
        public string ListId { get; private set; }
        public List<UnityEngine.Color> Colors { get; private set; }
        public event UnityAction<List<UnityEngine.Color>> OnColorsUpdated;

        /// <summary>
        /// A passed list is kept as Colors itself rather than copied; null gives a new empty list.
        /// </summary>
        public ColorPresetList(string listId, List<UnityEngine.Color> colors = null)
        {
            if(colors == null)
                colors = new List<UnityEngine.Color>();
            
            Colors = colors;
            ListId = listId;
        }

        public void AddColor(UnityEngine.Color color)
        {
            Colors.Add(color);
            if (OnColorsUpdated != null)
                OnColorsUpdated(Colors);
        }

        /// <summary>
        /// Replaces the contents in place so the Colors reference stays the same, then notifies
        /// listeners with it.
        /// </summary>
        public void UpdateList(IEnumerable<UnityEngine.Color> colors)
        {
            // Read before clearing, as the colours may come from Colors itself.
            var newColors = new List<UnityEngine.Color>(colors);
            Colors.Clear();
            Colors.AddRange(newColors);
            if (OnColorsUpdated != null)
                OnColorsUpdated(Colors);
        }
    }
}
