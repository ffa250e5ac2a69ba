/*
 * Switches between the thumbnails, full-screen and favourites views so that one is active at a
 * time, and handles the favourites and quit buttons. ShowView remembers the previous view, hides
 * all three and activates the requested one. The favourites button toggles into the favourites
 * view and back to wherever it came from, and the client shown full screen is remembered here so
 * that leaving favourites can reopen it.
 */
using Quarevo.Bridge.Config;
using Quarevo.SDK.Utilities;
using Quarevo.Stream.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{

    public class ViewManager : MonoBehaviour
    {
        [SerializeField]
        private Stream.Server.Server _server = default;
        
        [SerializeField]
        private ThumbnailsView _thumbnailsView = default;
        [SerializeField]
        private FullScreenView _fullScreenView = default;
        [SerializeField]
        private FavoritesView favoritesView = default;

        [SerializeField]
        private Button _favoritesBtn = default;
        [SerializeField]
        private Button _quitBtn = default;

        [SerializeField]
        private TMP_Text _versionText = default;

        private GameObject _previousView;
        private GameObject _currentView;
        private ClientData _clientData;

        internal void ShowFullScreenView(ClientData clientData)
        {
            ShowView(_fullScreenView.gameObject);
            // Activated before Init so FullScreenView's OnEnable subscriptions are in place when
            // it binds the client. The client is kept here because that view clears its own copy
            // when disabled.
            _clientData = clientData;
            _fullScreenView.Init(clientData);
        }

        internal void ShowThumbnailsView()
        {
            ShowView(_thumbnailsView.gameObject);
            _clientData = null;
        }

        internal void QuitFavoritesView()
        {
            OnFavoritesButtonClicked();
        }

        private void Awake()
        {
            ShowThumbnailsView();

            _favoritesBtn.onClick.AddListener(OnFavoritesButtonClicked);
            _quitBtn.onClick.AddListener(QuitApp);
            _versionText.text = "v." + Application.version;
        }

        private void Update()
        {
            bool isFavorites = false;

            if (FavoritesHandler.Instance != null)
            {
                // Checked every frame, so the button disables as soon as the last favourite is
                // deleted.
                isFavorites = FavoritesHandler.Instance.Favorites.Count > 0;
            }
            
            _favoritesBtn.interactable = isFavorites;
        }


        private void OnDestroy()
        {
            _favoritesBtn.onClick.RemoveListener(OnFavoritesButtonClicked);
            _quitBtn.onClick.RemoveListener(QuitApp);
        }

        private void OnFavoritesButtonClicked()
        {
            if (_currentView != favoritesView.gameObject)
            {
                ShowFavoritesView();
            }
            else
            {
                // Returns to full screen only when that was the view before favourites.
                // ShowThumbnailsView clears _clientData, so after a visit to thumbnails this falls
                // back to thumbnails.
                if (_previousView == _fullScreenView.gameObject && _clientData != null)
                {
                    ShowFullScreenView(_clientData);
                }
                else
                {
                    ShowThumbnailsView();
                }
            }
        }

        private void ShowFavoritesView()
        {
            ShowView(favoritesView.gameObject);
            favoritesView.gameObject.SetActive(true);
        }

        private void ShowView(GameObject view)
        {
            // Ignores a missing or destroyed view and a repeat of the current one, so
            // _previousView never becomes the view being shown.
            if (!view || view == _currentView)
            {
                return;
            }
            _previousView = _currentView;
            HideViews();
            _currentView = view;
            _currentView.SetActive(true);
        }

        private void HideViews()
        {
            _fullScreenView.gameObject.SetActive(false);
            _thumbnailsView.gameObject.SetActive(false);
            favoritesView.gameObject.SetActive(false);
        }

        private void QuitApp()
        {
            Application.Quit();
        }
    }
}
