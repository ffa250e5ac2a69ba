/*
 * Lays out one thumbnail per connected client in rows of two. Clicking a thumbnail opens the
 * full-screen view, and its favourite control opens the favourite popup. Server add and remove
 * events drive the list: an added client gets a thumbnail unless its label already has one, and a
 * removal destroys every thumbnail whose label the server no longer lists; both then rebuild the
 * rows. Subscriptions are made in Awake and dropped in OnDestroy, so the grid keeps tracking
 * clients while hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quarevo.Stream.Server;
using UnityEngine;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{
    public class ThumbnailsView : MonoBehaviour
    {
        [SerializeField]
        private Stream.Server.Server _server = default;

        [SerializeField]
        private ViewManager _viewManager = default;

        [SerializeField]
        private ThumbnailsFavoritePopup _thumbnailsFavoritePopup = default;

        [SerializeField]
        private GameObject _thumbnailPrefab = default;

        [SerializeField]
        private GameObject _horizontalLayoutPrefab = default;

        [SerializeField]
        private Transform _verticalLayout = default;

        [SerializeField]
        private Transform _contentTransform = default;

        [SerializeField]
        private Transform _noContentTransform = default;

        [SerializeField]
        private Button _refreshBtn = default;

        private List<ClientThumbnail> _thumbnails = new List<ClientThumbnail>();
        private List<Transform> _horizontalLayouts = new List<Transform>();

        private bool _canClickRefresh;
        private float _currentRefreshWaitTime;
        /// <summary>
        /// Cooldown in seconds between refresh requests, counted in Update.
        /// </summary>
        private float _refreshWaitTime = 2;

        private void Awake()
        {
            _server.OnClientAddedEvent += OnClientAdded;
            _server.OnClientRemovedEvent += OnClientRemoved;
            _refreshBtn.onClick.AddListener(OnRefreshBtnClicked);

            _thumbnailsFavoritePopup.OnCancelEvent.AddListener(OnFavoritePopupCancel);
            _thumbnailsFavoritePopup.OnUpdateEvent.AddListener(OnFavoritePopupUpdate);

            ShowContent(false);
            _canClickRefresh = true;
            _thumbnailsFavoritePopup.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!_canClickRefresh)
            {
                _currentRefreshWaitTime += Time.deltaTime;
                // Accumulates frame time only while locked, e.g. at 60 frames per second it
                // unlocks after about 120 frames.
                if (_currentRefreshWaitTime >= _refreshWaitTime)
                {
                    _currentRefreshWaitTime = 0;
                    _canClickRefresh = true;
                }
            }
        }

        private void OnDisable()
        {
            _thumbnailsFavoritePopup.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            _server.OnClientAddedEvent -= OnClientAdded;
            _server.OnClientRemovedEvent -= OnClientRemoved;
            _refreshBtn.onClick.RemoveListener(OnRefreshBtnClicked);

            _thumbnailsFavoritePopup.OnCancelEvent.RemoveListener(OnFavoritePopupCancel);
            _thumbnailsFavoritePopup.OnUpdateEvent.RemoveListener(OnFavoritePopupUpdate);
        }

        private void OnThumbnailClicked(int label)
        {
            var clientData = _server.clientDataList.FirstOrDefault(t => t.Label == label);
            if (clientData == null)
            {
                return;
            }
            _viewManager.ShowFullScreenView(clientData);
        }
        
        private void OnFavoriteThumbnailClicked(string fingerPrint)
        {
            _thumbnailsFavoritePopup.gameObject.SetActive(true);
            _thumbnailsFavoritePopup.Init(fingerPrint);
        }

        private void OnClientAdded()
        {
            // Assumes the new client was appended to the end of the server list.
            var newClient = _server.clientDataList.Last();
            
            if (newClient == null)
            {
                return;
            }

            // check if we already have a thumbnail for this client. 
            var thumb = _thumbnails.FirstOrDefault(t => t.Label == newClient.Label);
            if (thumb != null)
            {
                return;
            }

            CreateThumbnail(ref newClient);
            HandleLayout();
        }

        private void OnClientRemoved()
        {
            // Walks backwards so that removing an entry does not shift the ones still to be
            // visited.
            for (var i = _thumbnails.Count - 1; i >= 0; i--)
            {
                var thumbnail = _thumbnails[i];
                var client = _server.clientDataList.FirstOrDefault(c => c.Label == thumbnail.Label);
                if (client == null)
                {
                    _thumbnails.Remove(thumbnail);
                    thumbnail.OnFavoriteClickEvent.RemoveListener(OnFavoriteThumbnailClicked);
                    thumbnail.OnClickEvent.RemoveListener(OnThumbnailClicked);
                    Destroy(thumbnail.gameObject);
                }
            }

            HandleLayout();
        }

        private ClientThumbnail CreateThumbnail(ref ClientData clientData)
        {
            var go = Instantiate(_thumbnailPrefab);
            var clientThumbnail = go.GetComponent<ClientThumbnail>();
            if (clientThumbnail == null)
            {
                // A prefab without ClientThumbnail is discarded and nothing is tracked, so
                // OnClientAdded then lays out the unchanged list.
                Destroy(go);
                return null;
            }

            // Parented to the vertical layout only for now; HandleLayout moves it into its row.
            go.transform.SetParent(_verticalLayout);
            clientThumbnail.Init(clientData);
            _thumbnails.Add(clientThumbnail);

            clientThumbnail.OnFavoriteClickEvent.AddListener(OnFavoriteThumbnailClicked);
            clientThumbnail.OnClickEvent.AddListener(OnThumbnailClicked);

            return clientThumbnail;
        }


        private void HandleLayout()
        {
            ShowContent(_thumbnails.Count > 0);

            // reorganize
            for (int i = 0; i < _thumbnails.Count; i++)
            {
                var t = _thumbnails[i];
                // Thumbnail i goes into row i / 2 rounded down, e.g. thumbnails 0 and 1 go in row
                // 0, 2 and 3 in row 1, and 4 in row 2. The loop must run in ascending order
                // because GetHorizontalLayout creates at most one row per call.
                t.transform.SetParent(GetHorizontalLayout(i));
                // SetParent keeps world scale by default, which can change the local scale; this
                // sets it back to one.
                t.transform.localScale = Vector3.one;
            }

            // clean horizontal layouts
            var idx = (_thumbnails.Count - 1) / 2.0f; // euclidian division manangement....
            // floor(idx) is the last row still needed. E.g. 3 thumbnails and 2 rows give idx 1.0
            // and return early, while 5 thumbnails and 4 rows give idx 2.0 and remove row 3. With
            // no thumbnails idx is -0.5, so every row is removed unless there are none.
            if (idx >= _horizontalLayouts.Count - 1)
            {
                return;
            }
            for (var i = _horizontalLayouts.Count - 1; i > Mathf.Floor(idx); i--)
            {
                var item = _horizontalLayouts[i];
                _horizontalLayouts.Remove(item);
                Destroy(item.gameObject);
            }
        }

        private Transform GetHorizontalLayout(int thumbnailIndex)
        {
            var fIndex = (thumbnailIndex / 2.0f);
            // Row floor(i / 2) exists when i / 2 is below the row count. Otherwise a new row is
            // appended, which is the right row only because thumbnails arrive in order, e.g. i = 2
            // with one row creates row 1.
            if (fIndex < _horizontalLayouts.Count)
            {
                return _horizontalLayouts[(int)Mathf.Floor(fIndex)];
            }

            var go = Instantiate(_horizontalLayoutPrefab);
            go.transform.SetParent(_verticalLayout);
            go.transform.localScale = Vector3.one;
            _horizontalLayouts.Add(go.transform);
            return go.transform;
        }

        private void ShowContent(bool show)
        {
            _contentTransform.gameObject.SetActive(show);
            _noContentTransform.gameObject.SetActive(!show);
        }

        private void OnRefreshBtnClicked()
        {
            if (!_canClickRefresh)
            {
                return;
            }

            // Starts the cooldown. Thumbnails are not touched here; they change only through the
            // server's add and remove events.
            _server.RefreshClients();
            _canClickRefresh = false;
        }

        private void OnFavoritePopupUpdate()
        {
            _thumbnailsFavoritePopup.gameObject.SetActive(false);
        }

        private void OnFavoritePopupCancel()
        {
            _thumbnailsFavoritePopup.gameObject.SetActive(false);
        }
    }
}
