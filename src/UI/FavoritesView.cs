/*
 * Rebuilds the favourites list each time the view is enabled and removes it on disable. The back
 * button is wired only while the view is shown.
 */
using System.Collections.Generic;
using Quarevo.Bridge.Config;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Quarevo.Bridge.UI
{
    /// <summary>
    /// Lists the favourites, each time the view is shown, as items holding a TMP_Text and an Image.
    /// </summary>
    public class FavoritesView : MonoBehaviour
    {
        [SerializeField]
        private ViewManager _viewManager = default;
        [SerializeField]
        private GameObject _itemPrefab = default;
        [SerializeField]
        private Transform _content = default;
        [SerializeField]
        private Button _backButton = default;

        private readonly List<GameObject> _items = new List<GameObject>();

        private void OnEnable()
        {
            // The method group makes equal delegates each time, so the RemoveListener in OnDisable
            // finds this one, and only one listener exists while the view is shown.
            _backButton.onClick.AddListener(_viewManager.QuitFavoritesView);
            foreach (var favorite in FavoritesHandler.Instance.Favorites)
            {
                // Items are built only on enable, so favourites changed while the view is open
                // appear only after it is reopened.
                var go = Instantiate(_itemPrefab);
                go.transform.SetParent(_content);
                go.GetComponent<TMP_Text>().text = favorite.CustomName;
                go.GetComponent<Image>().color = favorite.CustomColor;
                _items.Add(go);
            }
        }

        private void OnDisable()
        {
            _backButton.onClick.RemoveListener(_viewManager.QuitFavoritesView);
            foreach (var item in _items)
            {
                Destroy(item);
            }
            _items.Clear();
        }
    }
}
