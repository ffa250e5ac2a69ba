/*
 * Keeps a list of favourite clients, each keyed by fingerprint with a custom name and colour, and
 * stores it as a JSON file under the application's persistent data path. The list is loaded once
 * when the singleton wakes. Every add, update or delete then rewrites the whole file and raises
 * OnFavoriteListUpdatedEvent, which views use to refresh names and colours. All lookups go through
 * GetFavorite, so a blank fingerprint is never found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quarevo.SDK.Utilities;
using UnityEngine;
using UnityEngine.Events;

namespace Quarevo.Bridge.Config
{
    public class FavoritesHandler : ASingleton<FavoritesHandler>
    {
        [Serializable]
        public class FavoriteData
        {
            public string FingerPrint;
            public string CustomName;
            /// <summary>
            /// Color.clear here counts as no custom colour; see GetCustomColor.
            /// </summary>
            public Color CustomColor;
        }

        private const string __FILENAME = "favoritesList.json";

        [SerializeField]
        private Stream.Server.Server _server = default;
        [SerializeField]
        private Color _defaultColor = default;

        /// <summary>
        /// Raised at the end of Save, after the file is written, so listeners already read the
        /// updated list.
        /// </summary>
        internal UnityEvent OnFavoriteListUpdatedEvent = new UnityEvent();
        
        [SerializeField]
        private List<FavoriteData> _favorites = new List<FavoriteData>();

        /// <summary>
        /// Returns the live list, not a copy. Load replaces the field, so a reference taken before
        /// Load keeps pointing at the old list.
        /// </summary>
        public List<FavoriteData> Favorites => _favorites;

        public bool GetCustomName(string fingerPrint, out string name)
        {
            // A false result leaves name empty, both when the fingerprint is unknown and when the
            // stored name is blank.
            name = string.Empty;
            var f = GetFavorite(fingerPrint);

            if (f == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(f.CustomName))
            {
                return false;
            }

            name = f.CustomName;
            return true;
        }
        
        public bool GetCustomColor(string fingerPrint, out Color color)
        {
            // The out value falls back to the inspector default colour, so a caller can use it
            // even when false is returned, as FullScreenView.SetColor does.
            color = _defaultColor;
            var f = GetFavorite(fingerPrint);

            if (f == null)
            {
                return false;
            }
            
            // A fully transparent colour (all four channels zero) is treated as unset and yields
            // the default.
            if (f.CustomColor == Color.clear)
            {
                return false;
            }

            color = f.CustomColor;
            return true;
        }

        public FavoriteData GetFavorite(string fingerPrint)
        {
            if (string.IsNullOrWhiteSpace(fingerPrint))
            {
                return null;
            }
            // Returns the first match only. AddOrUpdateFavorite updates that match in place rather
            // than adding a second entry for the same fingerprint.
            return _favorites.FirstOrDefault(c => c.FingerPrint == fingerPrint);
        }

        public void AddOrUpdateFavorite(string fingerPrint, string customName, Color customColor)
        {
            // A favourite always has a non-blank name and fingerprint; blank ones are ignored rather
            // than saved.
            if (string.IsNullOrWhiteSpace(customName) || string.IsNullOrWhiteSpace(fingerPrint))
            {
                return;
            }

            var f = GetFavorite(fingerPrint);
            if (f == null)
            {
                f = new FavoriteData();
                // All three fields are overwritten below, so updating an existing favourite
                // replaces its colour as well as its name.
                _favorites.Add(f);
            }

            f.FingerPrint = fingerPrint;
            f.CustomName = customName;
            f.CustomColor = customColor;
            Save();
        }

        public void DeleteFavorite(string fingerPrint)
        {
            var f = GetFavorite(fingerPrint);
            if (f == null)
            {
                return;
            }
            _favorites.Remove(f);

            Save();
        }

        [ContextMenu("Save")]
        public void Save()
        {
            var json = SDK.JsonHelper.ToJson(_favorites.ToArray(), true);
            // File.CreateText creates or truncates the file, so the written array fully replaces
            // the previous contents.
            var writer = File.CreateText(GetPath());
            writer.WriteLine(json);
            writer.Close();

            OnFavoriteListUpdatedEvent.Invoke();
        }

        public bool GetIsClientInFavorites(string fingerPrint)
        {
            return GetFavorite(fingerPrint) != null;
        }

        protected override void AwakeSpecific()
        {
            base.AwakeSpecific();
            Load();
        }

        protected override void OnDestroySpecific()
        {
            base.OnDestroySpecific();
        }


        private void Load()
        {
            var path = GetPath();
            if (!File.Exists(path))
            {
                return;
            }

            var dataArray = SDK.JsonHelper.FromJson<FavoriteData>(File.ReadAllText(path));
            // A missing file or an empty array keeps whatever list was serialised in the inspector
            // instead of clearing it.
            if (dataArray == null || dataArray.Length == 0)
            {
                return;
            }

            _favorites = dataArray.ToList();
        }

        private string GetPath()
        {
            return Application.persistentDataPath + "/" + __FILENAME;
        }
    }
}
