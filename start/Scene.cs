/*
 * Wires up the whole Bridge object tree by hand. The root stays inactive while components are
 * added and their private serialized fields are filled by reflection, then it is activated so
 * every Awake and OnEnable sees complete references. Run drives the tree from text commands by
 * finding active buttons and input fields by object name, and Show prints the active tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using FMSolution.FMETP;
using Quarevo.Bridge.Config;
using Quarevo.Bridge.UI;
using Quarevo.SDK.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Quarevo.Bridge.Start
{
    /// <summary>
    /// Builds in code the scene that the scripts expect, as the engine would load it, and runs the
    /// commands of the start.
    /// </summary>
    public static class Scene
    {
        public const string Version = "1.0.0";

        private static readonly Color[] __presetColors = { new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.7f, 0.3f), new Color(0.2f, 0.4f, 0.9f) };

        public static GameObject Build(int port, string dataPath)
        {
            // These statics are set before the root is activated, so any behaviour reading them on
            // waking gets this run's values.
            Application.persistentDataPath = dataPath;
            Application.version = Version;
            Application.quitRequested = false;

            var root = new GameObject("Bridge");
            // With the root inactive, adding components below it wakes nothing, and no Awake or
            // OnEnable runs until every field is set.
            root.SetActive(false);
            var favoritesHandler = Add<FavoritesHandler>(root.transform, "FavoritesHandler");
            var server = Add<Stream.Server.Server>(root.transform, "Server");
            Set(server, "_port", port);
            Set(favoritesHandler, "_server", server, "_defaultColor", new Color(1, 1, 1));

            var canvas = Add<ViewManager>(root.transform, "Canvas");
            var thumbnailsView = Add<ThumbnailsView>(canvas, "ThumbnailsView");
            var fullScreenView = Add<FullScreenView>(canvas, "FullScreenView");
            var favoritesView = Add<FavoritesView>(canvas, "FavoritesView");
            Set(canvas, "_server", server, "_thumbnailsView", thumbnailsView, "_fullScreenView", fullScreenView, "favoritesView", favoritesView,
                "_favoritesBtn", Add<Button>(canvas, "FavoritesButton"), "_quitBtn", Add<Button>(canvas, "QuitButton"),
                "_versionText", Add<TMP_Text>(canvas, "Version"));

            // An inactive parent keeps the templates asleep and out of Find and Show.
            // Instantiate's clone has no parent, so the clone wakes on its own.
            var prefabs = New(root.transform, "Prefabs");
            prefabs.gameObject.SetActive(false);
            var thumbnail = Add<ClientThumbnail>(prefabs, "Thumbnail");
            Set(thumbnail, "_nameText", Add<TMP_Text>(thumbnail, "Name"), "_edge", Add<Image>(thumbnail, "Edge"),
                "_button", thumbnail.gameObject.AddComponent<Button>(), "_favoriteButton", Add<Button>(thumbnail, "FavoriteButton"));
            var row = New(prefabs, "Row").gameObject;
            // Text and Image sit on one object because FavoritesView reads both from the clone's
            // root.
            var favoriteItem = Add<TMP_Text>(prefabs, "Favorite");
            favoriteItem.gameObject.AddComponent<Image>();

            var content = New(thumbnailsView, "Content");
            var noContent = Add<TMP_Text>(thumbnailsView, "NoContent");
            noContent.text = "No simulator is streaming";
            var popup = Add<ThumbnailsFavoritePopup>(thumbnailsView, "FavoritePopup");
            Set(thumbnailsView, "_server", server, "_viewManager", canvas, "_thumbnailsFavoritePopup", popup,
                "_thumbnailPrefab", thumbnail.gameObject, "_horizontalLayoutPrefab", row, "_contentTransform", content,
                "_verticalLayout", New(content, "VerticalLayout"), "_refreshBtn", Add<Button>(thumbnailsView, "RefreshButton"),
                "_noContentTransform", noContent.transform);

            var addPanel = New(popup, "AddPanel");
            var colorsPreset = Add<ColorsPreset>(addPanel, "Colors");
            // Each preset button is named "Color" and carries its own Image, which ColorsPreset
            // reads. "click Color 2" therefore picks the second colour in tree order.
            Set(colorsPreset, "_colorButtons", __presetColors.Select(c => AddColorButton(colorsPreset, c)).ToArray());
            var removePanel = New(popup, "RemovePanel");
            Set(popup, "_popupAddFavorite", addPanel.gameObject, "_inputField", Add<TMP_InputField>(addPanel, "NameInput"),
                "_nameSelected", Add<TMP_Text>(addPanel, "Name"), "_colorPreset", colorsPreset, "_colorSelectedImage", Add<Image>(addPanel, "ChosenColor"),
                "_addToFavoriteButton", Add<Button>(addPanel, "AddButton"), "_cancelAddToFavoriteButton", Add<Button>(addPanel, "CancelButton"),
                "_popupRemoveFavorite", removePanel.gameObject, "_removeFromFavoriteButton", Add<Button>(removePanel, "RemoveButton"),
                "_cancelRemoveFromFavoriteButton", Add<Button>(removePanel, "CancelButton"));

            var rawImage = Add<RawImage>(fullScreenView, "Stream");
            var decoder = Add<GameViewDecoder>(fullScreenView, "Decoder");
            decoder.rawImage = rawImage;
            Set(fullScreenView, "_server", server, "_viewManager", canvas, "_nameText", Add<TMP_Text>(fullScreenView, "Name"),
                "_simulatorDataText", Add<TMP_Text>(fullScreenView, "Simulator"), "_backButton", Add<Button>(fullScreenView, "BackButton"),
                "_gameViewDecoder", decoder, "_rawImage", rawImage, "_rawImageAspectRatioFitter", rawImage.gameObject.AddComponent<AspectRatioFitter>(),
                "_edge", Add<Image>(fullScreenView, "Edge"));

            Set(favoritesView, "_viewManager", canvas, "_itemPrefab", favoriteItem.gameObject, "_content", New(favoritesView, "List"),
                "_backButton", Add<Button>(favoritesView, "BackButton"));

            // Activation wakes behaviours depth first in the order the objects were added:
            // FavoritesHandler, then Server, then ViewManager before the views under the canvas.
            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Runs one command of the start: "click NAME [N]", "type NAME TEXT" or "show". Returns what it
        /// prints.
        /// </summary>
        public static string Run(GameObject root, string command)
        {
            // Splitting into at most three words keeps the spaces inside the TEXT of a type
            // command.
            var words = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var verb = words.FirstOrDefault();
            if (verb == "show")
            {
                var tree = new StringBuilder();
                Show(root, 0, tree);
                return tree.ToString();
            }
            // An empty line gives no words and a null verb, so it ends here. A type command needs
            // a third word, while a click command needs only a name.
            if (words.Length < 2 || verb != "click" && (verb != "type" || words.Length < 3))
            {
                return "commands: click NAME [N], type NAME TEXT, show\n";
            }
            // "click Color 2" gives 2, while "click Color x" and every type command give 1. A
            // count of 0 or less acts as 1, since a negative Skip skips nothing.
            var n = verb == "click" && words.Length == 3 && int.TryParse(words[2], out var i) ? i : 1;
            // Buttons qualify for both verbs and input fields only for type; other components on a
            // same-named object are ignored.
            var target = Find<Component>(root, words[1]).Where(c => c is Button || verb == "type" && c is TMP_InputField).Skip(n - 1).FirstOrDefault();
            if (target == null)
            {
                return $"no active {words[1]}\n";
            }
            if (target is Button button)
            {
                // A button that is not interactable ignores the click, and the command still
                // prints nothing.
                button.Click();
            }
            else
            {
                ((TMP_InputField)target).text = words[2];
            }
            return string.Empty;
        }

        /// <summary>
        /// The components of that type on active objects of that name, in tree order.
        /// </summary>
        public static IEnumerable<T> Find<T>(GameObject root, string name)
        {
            return Active(root).Where(go => go.name == name).SelectMany(go => go.GetComponents<T>());
        }

        private static IEnumerable<GameObject> Active(GameObject go)
        {
            // An inactive object yields nothing, not even its children. Every other object comes
            // before its children, depth first.
            return go.activeInHierarchy ? go.transform.Cast<Transform>().SelectMany(t => Active(t.gameObject)).Prepend(go) : Enumerable.Empty<GameObject>();
        }

        private static void Show(GameObject go, int depth, StringBuilder tree)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            // Two spaces per level: an object at depth 2 is indented four spaces.
            tree.Append(' ', depth * 2).Append(go.name);
            foreach (var component in go.GetComponents<Component>())
            {
                // A RawImage without a texture and an interactable Button add nothing.
                tree.Append(component switch
                {
                    TMP_Text text => $" \"{text.text}\"",
                    TMP_InputField input => $" [{input.text}]",
                    Image image => $" {image.color}",
                    RawImage rawImage when rawImage.texture != null => $" {rawImage.texture.width}x{rawImage.texture.height}",
                    Button button when !button.interactable => " (not interactable)",
                    _ => string.Empty,
                });
            }
            tree.AppendLine();
            foreach (Transform child in go.transform)
            {
                Show(child.gameObject, depth + 1, tree);
            }
        }

        private static Button AddColorButton(Component parent, Color color)
        {
            var button = Add<Button>(parent, "Color");
            button.gameObject.AddComponent<Image>().color = color;
            return button;
        }

        private static Transform New(Component parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go.transform;
        }

        private static T Add<T>(Component parent, string name) where T : Component, new()
        {
            // The object is parented before the component is added, so under an inactive root the
            // component does not wake.
            return New(parent, name).gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Sets serialized fields by name, as the scene file would: Set(target, "_field", value, ...).
        /// </summary>
        private static void Set(Component target, params object[] fields)
        {
            // Arguments come as name/value pairs: an even index holds a field name and the next
            // index holds its value.
            for (var i = 0; i < fields.Length; i += 2)
            {
                var type = target.GetType();
                FieldInfo field;
                // GetField on a derived type does not return a base class's private fields, so the
                // loop climbs BaseType. A name no class declares ends in a NullReferenceException
                // once BaseType runs out.
                while ((field = type.GetField((string)fields[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) == null)
                {
                    type = type.BaseType;
                }
                field.SetValue(target, fields[i + 1]);
            }
        }
    }
}
