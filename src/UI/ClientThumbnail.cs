/*
 * Shows one client's name and favourite colour and redraws when its username changes or the
 * favourites list is updated. The main button reports the Label and the favourite button reports
 * the client's FingerPrint.
 */
using Quarevo.Bridge.Config;
using Quarevo.Stream.Server;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{
    /// <summary>
    /// One client in the thumbnails grid: its name and favourite colour, kept current.
    /// </summary>
    public class ClientThumbnail : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _nameText = default;
        [SerializeField]
        private Image _edge = default;
        [SerializeField]
        private Button _button = default;
        [SerializeField]
        private Button _favoriteButton = default;

        internal UnityEvent<int> OnClickEvent = new UnityEvent<int>();
        internal UnityEvent<string> OnFavoriteClickEvent = new UnityEvent<string>();

        private ClientData _clientData;

        public ushort Label { get; private set; }

        /// <summary>
        /// Needs FavoritesHandler.Instance to exist. Label is copied once, so a later label change
        /// on the client is not shown or reported.
        /// </summary>
        internal void Init(ClientData clientData)
        {
            _clientData = clientData;
            Label = clientData.Label;
            UpdateView();
            _clientData.OnUsernameChange += UpdateView;
            FavoritesHandler.Instance.OnFavoriteListUpdatedEvent.AddListener(UpdateView);
        }

        private void Awake()
        {
            _button.onClick.AddListener(OnButtonClicked);
            _favoriteButton.onClick.AddListener(OnFavoriteButtonClicked);
        }

        /// <summary>
        /// _clientData is null if Init never ran, and the Instance check covers a handler that is
        /// already gone.
        /// </summary>
        private void OnDestroy()
        {
            if (_clientData != null)
            {
                _clientData.OnUsernameChange -= UpdateView;
            }
            if (FavoritesHandler.Instance != null)
            {
                FavoritesHandler.Instance.OnFavoriteListUpdatedEvent.RemoveListener(UpdateView);
            }
        }

        private void OnButtonClicked()
        {
            OnClickEvent.Invoke(Label);
        }

        private void OnFavoriteButtonClicked()
        {
            OnFavoriteClickEvent.Invoke(_clientData.FingerPrint);
        }

        private void UpdateView()
        {
            // Same as the full-screen name: "custom name / username", or just the username.
            var n = _clientData.Username;
            if (FavoritesHandler.Instance.GetCustomName(_clientData.FingerPrint, out var customName))
            {
                // A custom name "Alpha" with username "jo" gives "Alpha / jo".
                n = $"{customName} / {n}";
            }
            _nameText.text = n;
            // The lookup's result is not checked; the edge takes whatever colour the call puts
            // out.
            FavoritesHandler.Instance.GetCustomColor(_clientData.FingerPrint, out var color);
            _edge.color = color;
        }
    }
}
