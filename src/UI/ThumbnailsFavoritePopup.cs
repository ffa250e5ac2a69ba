/*
 * Popup for a single client fingerprint. It either adds the fingerprint to favourites with a typed
 * name and a preset colour, or removes it, depending on whether it is already a favourite.
 * ThumbnailsView activates the popup and then calls Init. Add and remove both save through
 * FavoritesHandler and raise OnUpdateEvent, and cancel raises OnCancelEvent; the owner hides the
 * popup in each case. Hiding clears the fingerprint and the typed name, so each opening starts
 * empty.
 */
using Quarevo.Bridge.Config;
using Quarevo.SDK.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{
    public class ThumbnailsFavoritePopup : MonoBehaviour
    {
        [SerializeField]
        private GameObject _popupAddFavorite = default;
        [SerializeField]
        private Button _addToFavoriteButton = default;
        [SerializeField]
        private Button _cancelAddToFavoriteButton = default;
        [SerializeField]
        private TMP_InputField _inputField = default;
        [SerializeField]
        private TMP_Text _nameSelected = default;
        [SerializeField]
        private ColorsPreset _colorPreset = default;
        [SerializeField]
        private Image _colorSelectedImage = default;

        [SerializeField]
        private GameObject _popupRemoveFavorite = default;
        [SerializeField]
        private Button _removeFromFavoriteButton = default;
        [SerializeField]
        private Button _cancelRemoveFromFavoriteButton = default;

        internal UnityEvent OnCancelEvent = new UnityEvent();
        internal UnityEvent OnUpdateEvent = new UnityEvent();

        private string _currentFingerPrint;

        public void Init(string fingerPrint)
        {
            _currentFingerPrint = fingerPrint;
            var isInFavorites = FavoritesHandler.Instance.GetIsClientInFavorites(fingerPrint);
            // Exactly one of the two panels is shown: the add panel for a new fingerprint and the
            // remove panel for an existing favourite.
            _popupAddFavorite.gameObject.SetActive(!isInFavorites);
            _popupRemoveFavorite.gameObject.SetActive(isInFavorites);

            // Resets to the first preset colour and copies it to the preview image, whose colour
            // is what AddToFavorite stores.
            _colorPreset.SetFirstColor();
            OnColorChoosed();

            // Syncs the label with the field, which OnDisable emptied, because onValueChanged only
            // reports later edits.
            OnTextChange(_inputField.text);
        }

        private void OnEnable()
        {
            _addToFavoriteButton.onClick.AddListener(AddToFavorite);
            _cancelAddToFavoriteButton.onClick.AddListener(Cancel);

            _removeFromFavoriteButton.onClick.AddListener(RemoveFromFavorite);
            _cancelRemoveFromFavoriteButton.onClick.AddListener(Cancel);

            _colorPreset.OnColorChoosed.AddListener(OnColorChoosed);
            _inputField.onValueChanged.AddListener(OnTextChange);
        }

        private void Update()
        {
            // Matches AddOrUpdateFavorite, which silently ignores a blank name, so the button
            // cannot be pressed for a save that would do nothing.
            _addToFavoriteButton.interactable = !string.IsNullOrWhiteSpace(_nameSelected.text);
        }

        private void OnDisable()
        {
            _addToFavoriteButton.onClick.RemoveListener(AddToFavorite);
            _cancelAddToFavoriteButton.onClick.RemoveListener(Cancel);

            _removeFromFavoriteButton.onClick.RemoveListener(RemoveFromFavorite);
            _cancelRemoveFromFavoriteButton.onClick.RemoveListener(Cancel);

            _colorPreset.OnColorChoosed.RemoveListener(OnColorChoosed);
            _inputField.onValueChanged.RemoveListener(OnTextChange);
            _currentFingerPrint = null;
            _inputField.text = string.Empty;
        }

        private void OnColorChoosed()
        {
            _colorSelectedImage.color = _colorPreset.Color;
        }

        private void OnTextChange(string text)
        {
            _nameSelected.text = text;
        }

        private void AddToFavorite()
        {
            FavoritesHandler.Instance.AddOrUpdateFavorite(_currentFingerPrint, _nameSelected.text, _colorSelectedImage.color);
            OnUpdateEvent.Invoke();
        }

        private void RemoveFromFavorite()
        {
            FavoritesHandler.Instance.DeleteFavorite(_currentFingerPrint);
            OnUpdateEvent.Invoke();
        }

        private void Cancel()
        {
            OnCancelEvent.Invoke();
        }
    }
}
