/*
 * Turns each configured button into a colour choice. A click stores that button's Image colour in
 * Color and raises OnColorChoosed, while SetFirstColor takes the first colour silently.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Quarevo.SDK.Utilities
{
    /// <summary>
    /// A row of colour buttons; each one's Image colour is its preset.
    /// </summary>
    public class ColorsPreset : MonoBehaviour
    {
        [SerializeField]
        private Button[] _colorButtons = default;

        internal UnityEvent OnColorChoosed = new UnityEvent();

        public Color Color { get; private set; }

        public void SetFirstColor()
        {
            // An empty _colorButtons array makes this throw IndexOutOfRangeException.
            Color = _colorButtons[0].GetComponent<Image>().color;
        }

        private void Awake()
        {
            foreach (var button in _colorButtons)
            {
                // The colour is read once here and captured per button, so a later change to the
                // Image does not change what its click picks.
                var color = button.GetComponent<Image>().color;
                button.onClick.AddListener(() => OnColorClicked(color));
            }
        }

        private void OnColorClicked(Color color)
        {
            Color = color;
            OnColorChoosed.Invoke();
        }
    }
}
