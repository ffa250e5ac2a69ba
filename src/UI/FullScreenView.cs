/*
 * Shows one client's stream at full size, with its favourite name, simulator and exercise text,
 * and a coloured edge. ViewManager activates the view, which runs OnEnable, and then calls Init.
 * Init binds to the client's change and frame events and to favourite-list updates, and tells the
 * server that full screen has started. Incoming frames go through the decoder, whose texture
 * drives the aspect ratio fitter. Disabling undoes the bindings, tells the server full screen has
 * stopped and drops the texture.
 */
using System.Linq;
using FMSolution.FMETP;
using Quarevo.Bridge.Config;
using Quarevo.SDK.Utilities;
using Quarevo.Stream.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{
    public class FullScreenView : MonoBehaviour
    {
        [SerializeField]
        private Stream.Server.Server _server = default;

        [SerializeField]
        private ViewManager _viewManager = default;

        [SerializeField]
        private TMP_Text _nameText = default;
        [SerializeField]
        private TMP_Text _simulatorDataText = default;

        [SerializeField]
        private Button _backButton = default;

        [SerializeField]
        private GameViewDecoder _gameViewDecoder = default;
        
        [SerializeField]
        private RawImage _rawImage = default;
        
        [SerializeField]
        private AspectRatioFitter _rawImageAspectRatioFitter = default;
        
        [SerializeField]
        private Image _edge = default;

        private ushort _label;
        private ClientData _clientData;

        internal void Init(ClientData data)
        {
            _clientData = data;
            _label = _clientData.Label;
            _gameViewDecoder.label = _label;
            ShowName();
            ShowSimulatorData();
            SetColor();
            _clientData.OnUsernameChange += ShowName;
            _clientData.OnSimulatorNameChange += ShowSimulatorData;
            _clientData.OnExerciseNameChange += ShowSimulatorData;
            _clientData.OnReceivedByteDataEvent.AddListener(Action_ProcessImageData);
            if (FavoritesHandler.Instance != null)
            {
                FavoritesHandler.Instance.OnFavoriteListUpdatedEvent.AddListener(UpdateView);
            }

            _server.OnStartFullScreen(data);
        }

        private void OnEnable()
        {
            _backButton.onClick.AddListener(OnBackButtonClick);
            _server.OnClientRemovedEvent += OnClientRemoved;
        }

        private void OnDisable()
        {
            _backButton.onClick.RemoveListener(OnBackButtonClick);
            _server.OnClientRemovedEvent -= OnClientRemoved;
            if (_clientData != null)
            {
                _clientData.OnUsernameChange -= ShowName;
                _clientData.OnSimulatorNameChange -= ShowSimulatorData;
                _clientData.OnExerciseNameChange -= ShowSimulatorData;
                _clientData.OnReceivedByteDataEvent.RemoveListener(Action_ProcessImageData);
                // Cleared after unsubscribing so the next Init starts a fresh binding; ViewManager
                // keeps its own reference for reopening this view.
                _clientData = null;
            }

            if (FavoritesHandler.Instance != null)
            {
                FavoritesHandler.Instance.OnFavoriteListUpdatedEvent.RemoveListener(UpdateView);
            }
            _server.OnStopFullScreen();
            _rawImage.texture = null;
        }

        private void Action_ProcessImageData(byte[] byteData)
        {
            // Skips decoding whenever this view or any of its parents is inactive.
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            
            _gameViewDecoder.Action_ProcessImageData(byteData);
            
            if (_rawImage.texture != null)
            {
                // Width over height of the decoded texture, e.g. 1920 by 1080 gives about 1.78, so
                // the fitter keeps the stream's proportions.
                var aspect = (float)_rawImage.texture.width / _rawImage.texture.height;
                _rawImageAspectRatioFitter.aspectRatio = aspect;
            }
        }
        
        private void OnClientRemoved()
        {
            // Fires for any removed client. The view stays unless its own label is gone from the
            // server's list, and it returns to thumbnails when no client is bound.
            if (_clientData != null && _server.clientDataList.FirstOrDefault(c => c.Label == _clientData.Label) != null)
            {
                return;
            }
            OnBackButtonClick();
        }

        private void OnBackButtonClick()
        {
            _viewManager.ShowThumbnailsView();
        }

        private void ShowName()
        {
            string n = string.Empty;
            if (FavoritesHandler.Instance != null)
            {
                // Favourite name first, then the username, e.g. custom name Alpha and user bob
                // give "Alpha / bob"; a client that is not a favourite shows just "bob".
                if (FavoritesHandler.Instance.GetCustomName(_clientData?.FingerPrint, out var customName))
                {
                    n += $"{customName} / ";
                }
            }
            n += _clientData?.Username;
            _nameText.text = n;
        }

        private void ShowSimulatorData()
        {
            string n = _clientData?.SimulatorName;
            // The separator is added only when both simulator and exercise are non-blank, e.g. Sim
            // and Ex give "Sim / Ex", while a null simulator with Ex gives "Ex".
            if (!string.IsNullOrWhiteSpace(_clientData?.SimulatorName))
            {
                if (!string.IsNullOrWhiteSpace(_clientData?.ExerciseName))
                {
                    n += " / ";
                }
            }
            n += _clientData?.ExerciseName;
            _simulatorDataText.text = n;
        }

        private void SetColor()
        {
            // The return value is ignored because GetCustomColor already sets the default colour
            // for clients that are not favourites.
            FavoritesHandler.Instance.GetCustomColor(_clientData.FingerPrint, out var c);
            _edge.color = c;
        }

        private void UpdateView()
        {
            // Runs after every favourite-list save, so a rename or recolour shows at once; the
            // simulator text does not depend on favourites.
            ShowName();
            SetColor();
        }
    }
}
