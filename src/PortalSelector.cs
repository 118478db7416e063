/*
 * Turns the game's text-entry dialog into a portal destination picker. Open builds a sorted list
 * of other portals and calls RequestText with a PortalSelectionReceiver. A Harmony prefix on
 * RequestText then swaps the dialog's panel, title and input fields for a cloned panel, in which a
 * button replaces the text field and opens a scrollable list grouped by region. Pressing OK
 * reaches Confirm through the receiver, which saves the choice. OnPortalRemoved and
 * OnPortalUpdated keep the open list in step with the portal directory. Close puts the game's own
 * fields back.
 */
using HarmonyLib;
using GUIFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Minofen.PortalSelector
{
    [HarmonyPatch]
    internal static class PortalDialog
    {
        /// <summary>
        /// The TextInput whose fields are currently redirected. IsOpen treats null as closed.
        /// </summary>
        private static TextInput _owner;
        /// <summary>
        /// The game's own panel, title and input field, captured in Reset so that Close and
        /// ordinary text requests can put them back.
        /// </summary>
        private static GameObject _originalPanel;
        private static TMP_Text _originalTopic;
        private static GuiInputField _originalInput;

        /// <summary>
        /// The cloned dialog and its parts. The menu, blocker and picker all live under _panel, so
        /// destroying _panel removes them too.
        /// </summary>
        private static GameObject _panel;
        private static TMP_Text _topic;
        private static GuiInputField _input;
        private static Button _choiceButton;
        private static GameObject _menu;
        private static GameObject _menuBlocker;
        /// <summary>
        /// The portal being configured, kept both as a ZDOID for saving and as a Guid for matching
        /// records.
        /// </summary>
        private static ZDOID _origin;
        private static Guid _originGuid;
        /// <summary>
        /// The highlighted destination. Guid.Empty means nothing is chosen.
        /// </summary>
        private static Guid _selected;
        /// <summary>
        /// Destinations in display order, never including the origin portal. PopulateMenu relies on
        /// this order to emit each region heading once.
        /// </summary>
        private static List<PortalRecord> _options;

        /// <summary>
        /// Split evenly: the picker extends 8 units above and 8 units below the hidden input field.
        /// </summary>
        private const float PickerHeightIncrease = 16f;
        private const float ExtraDialogHeight = 32f;
        private const float TitleSpacing = 2;
        private const float ActionSpacing = 12;
        /// <summary>
        /// With 36-unit rows, about seven rows fit before the list scrolls.
        /// </summary>
        private const float MenuHeight = 260;
        private const float RowHeight = 36;
        /// <summary>
        /// Reserved on the menu's right edge and taken off both the viewport and the row width.
        /// </summary>
        private const float ScrollbarWidth = 18;
        /// <summary>
        /// True only while the game's dialog is pointed at the clone and that clone is actually
        /// active.
        /// </summary>
        internal static bool IsOpen => _owner != null && _panel != null &&
                                       _owner.m_panel == _panel && _panel.activeInHierarchy;

        /// <summary>
        /// Does nothing unless the dialog exists, the origin is in the directory and the supplied
        /// records include the origin itself. The distance key is x² + z², with height ignored and
        /// no square root. For example, (30, _, 40) gives 2500 and sorts before (0, _, 60), which
        /// gives 3600.
        /// </summary>
        internal static void Open(ZDOID origin, List<PortalRecord> records)
        {
            var source = PortalDirectory.Find(origin);
            if (TextInput.instance == null || source is null ||
                !records.Any(r => r.Guid == source.Guid && Available(r)))
            {
                return;
            }

            _origin = origin;
            _originGuid = source.Guid;
            // Region is the outer grouping; distance from the world centre comes next.
            _options = records.Where(r => r.Guid != source.Guid && Available(r))
                .OrderBy(r => BiomeOrder(r.Biome))
                .ThenBy(r => r.Position.x * r.Position.x + r.Position.z * r.Position.z)
                .ThenBy(r => PortalDisplay.Name(r.Guid), StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Preloads the saved destination. If it is not among the options, the button shows
            // "Select a portal".
            _selected = PlayerDestinations.Get(origin);
            if (_options.Count == 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No known destinations yet.");
                return;
            }
            // The prefix runs inside this call and builds the picker, so RefreshChoice must come
            // after it to find _choiceButton.
            TextInput.instance.RequestText(new PortalSelectionReceiver(), "Choose destination", 0);
            RefreshChoice();
        }

        // Regions are listed in a fixed order; unknown ones go last.
        private static int BiomeOrder(Heightmap.Biome biome) => biome.ToString() switch
        {
            "Meadows" => 0,
            "BlackForest" => 1,
            "Swamp" => 2,
            "Mountain" => 3,
            "Plains" => 4,
            "Mistlands" => 5,
            "AshLands" => 6,
            "DeepNorth" => 7,
            "Ocean" => 8,
            _ => 9
        };

        /// <summary>
        /// Reached when OK is pressed. It saves only a selection that is still listed and still in
        /// the directory; otherwise it stays silent.
        /// </summary>
        internal static void Confirm()
        {
            if (_selected != Guid.Empty && _options is not null &&
                _options.Exists(record => record.Guid == _selected && Available(record)))
            {
                if (PlayerDestinations.Set(_origin, _selected))
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Portal destination selected.");
                }
                else
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Could not save the portal destination.");
                }
            }
        }
        /// <summary>
        /// Closes the whole dialog if its own origin portal vanishes. Otherwise it drops the
        /// removed destination, clears the selection if it pointed there, and rebuilds or closes an
        /// open menu.
        /// </summary>
        internal static void OnPortalRemoved(Guid guid)
        {
            if (_originGuid == guid && IsOpen)
            {
                HideMenu();
                _owner.Hide();
                return;
            }
            if (_options is null || _options.RemoveAll(record => record.Guid == guid) == 0) return;
            if (_selected == guid) _selected = Guid.Empty;
            RefreshChoice();
            if (IsOpen && _menu != null && _menu.activeSelf)
            {
                if (_options.Count == 0) HideMenu();
                else PopulateMenu();
            }
        }

        /// <summary>
        /// Ignored while the dialog is closed and for the origin itself. The old entry is replaced,
        /// and a record with a blank name is dropped rather than re-added. The list is then
        /// re-sorted with Open's keys, so a change of region or position moves the entry.
        /// </summary>
        internal static void OnPortalUpdated(PortalRecord record)
        {
            if (!IsOpen || _options is null || record.Guid == _originGuid) return;
            _options.RemoveAll(option => option.Guid == record.Guid);
            if (!string.IsNullOrWhiteSpace(record.LastKnownName)) _options.Add(record);
            _options = _options.OrderBy(option => BiomeOrder(option.Biome))
                .ThenBy(option => option.Position.x * option.Position.x + option.Position.z * option.Position.z)
                .ThenBy(option => PortalDisplay.Name(option.Guid), StringComparer.CurrentCultureIgnoreCase).ToList();
            RefreshChoice();
            if (_menu != null && _menu.activeSelf)
            {
                if (_options.Count == 0) HideMenu();
                else PopulateMenu();
            }
        }

        /// <summary>
        /// Rechecked at every step, because the directory can change between Open and later clicks.
        /// </summary>
        private static bool Available(PortalRecord option) => PortalDirectory.Find(option.Guid) is not null;

        /// <summary>
        /// Restores the game's fields only when Reset captured them. Clearing _owner makes IsOpen
        /// false.
        /// </summary>
        internal static void Close()
        {
            if (_owner != null && _originalPanel != null)
            {
                _owner.m_panel = _originalPanel;
                _owner.m_topic = _originalTopic;
                _owner.m_inputField = _originalInput;
            }
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = _menu = _menuBlocker = null;
            _owner = null;
        }

        /// <summary>
        /// HarmonyAfter makes this prefix run after the named patch's prefix on the same method.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), nameof(TextInput.RequestText))]
        [HarmonyPrefix]
        [HarmonyAfter("Minofen.NearbyStorage")]
        private static void BeforeRequest(TextInput __instance, TextReceiver sign)
        {
            bool custom = sign is PortalSelectionReceiver;
            // Leaves ordinary requests alone unless this TextInput is still pointed at the clone.
            // In that case it is switched back to the game's panel below, so a later sign or text
            // prompt looks normal.
            if (!custom && (_owner != __instance || __instance.m_panel != _panel)) return;
            // A portal request on a new TextInput first tears down the old clone, then captures
            // the new originals.
            if (custom && _owner != __instance) Reset(__instance);
            if (custom && _panel == null) Create();
            // If cloning failed, the request goes ahead on the game's own dialog.
            if (_panel == null) return;

            // A second request needs an immediately clean dialog.
            if (__instance.m_panel.activeSelf) __instance.Hide();
            __instance.m_panel = custom ? _panel : _originalPanel;
            __instance.m_topic = custom ? _topic : _originalTopic;
            __instance.m_inputField = custom ? _input : _originalInput;
            // Keeps a menu left open by an earlier request from reappearing.
            if (custom) HideMenu();
        }

        /// <summary>
        /// Close has to run before the capture: it restores the previous owner's fields, and the
        /// new originals are then read cleanly.
        /// </summary>
        private static void Reset(TextInput owner)
        {
            Close();
            _owner = owner;
            _originalPanel = owner.m_panel;
            _originalTopic = owner.m_topic;
            _originalInput = owner.m_inputField;
        }

        /// <summary>
        /// The clone starts inactive under the same parent as the original. If its title or input
        /// cannot be located, the clone is discarded and _panel stays null.
        /// </summary>
        private static void Create()
        {
            if (_originalPanel == null || _originalTopic == null || _originalInput == null) return;
            _panel = UnityEngine.Object.Instantiate(_originalPanel, _originalPanel.transform.parent);
            _panel.name = "PortalSelectorDialog";
            _panel.SetActive(false);
            _topic = CopyControl(_originalTopic.transform)?.GetComponent<TMP_Text>();
            _input = CopyControl(_originalInput.transform)?.GetComponent<GuiInputField>();
            if (_topic == null || _input == null)
            {
                UnityEngine.Object.Destroy(_panel);
                _panel = null;
                return;
            }
            SpaceDialogVertically();
            CreatePicker();
        }

        /// <summary>
        /// Offsets are given in panel units and converted with TransformVector, so they scale with
        /// the canvas. The title moves up 2, and every button, including inactive ones, moves down
        /// 12.
        /// </summary>
        private static void SpaceDialogVertically()
        {
            if (_panel.transform is not RectTransform panel) return;
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, panel.rect.height + ExtraDialogHeight);
            _topic.transform.position += panel.TransformVector(new Vector3(0, TitleSpacing, 0));
            foreach (var button in panel.GetComponentsInChildren<Button>(true))
            {
                button.transform.position += panel.TransformVector(new Vector3(0, -ActionSpacing, 0));
            }
        }

        /// <summary>
        /// Builds the path relative to the original panel root, for example "Frame/Input", then
        /// looks up the same path in the clone. The source must sit under _originalPanel.
        /// </summary>
        private static Transform CopyControl(Transform source)
        {
            string path = source.name;
            for (var parent = source.parent; parent != _originalPanel.transform; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return _panel.transform.Find(path);
        }

        /// <summary>
        /// The first button in the clone becomes the picker. It takes the input field's anchors and
        /// offsets, stretched vertically: input offsets of -20..20 become -28..28.
        /// </summary>
        private static void CreatePicker()
        {
            if (_input.transform is not RectTransform input) return;
            var original = _panel.GetComponentInChildren<Button>(true);
            if (original == null) return;

            var control = UnityEngine.Object.Instantiate(original.gameObject, input.parent, false);
            control.name = "DestinationPicker";
            var transform = control.transform as RectTransform;
            transform.anchorMin = input.anchorMin;
            transform.anchorMax = input.anchorMax;
            transform.offsetMin = input.offsetMin - new Vector2(0, PickerHeightIncrease / 2);
            transform.offsetMax = input.offsetMax + new Vector2(0, PickerHeightIncrease / 2);
            _choiceButton = control.GetComponent<Button>();
            // A fresh event discards the listeners copied over with the cloned button, so clicking
            // the picker only toggles the menu.
            _choiceButton.onClick = new Button.ButtonClickedEvent();
            _choiceButton.onClick.AddListener(ToggleMenu);
            control.SetActive(true);
            // The text field is hidden because the receiver ignores typed text.
            _input.gameObject.SetActive(false);
            CreateMenu(transform);
        }

        /// <summary>
        /// Shows the chosen portal and its region, or a prompt if the selection is gone.
        /// Auto-sizing between 16 and 20 shrinks long names instead of letting them overflow.
        /// </summary>
        private static void RefreshChoice()
        {
            if (_choiceButton == null) return;
            var selected = _options?.Find(item => item.Guid == _selected && Available(item));
            string label = selected is null ? "Select a portal" : ChoiceLabel(selected);
            foreach (var text in _choiceButton.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
                text.enableAutoSizing = true;
                text.fontSize = 20;
                text.fontSizeMin = 16;
                text.fontSizeMax = 20;
            }
        }

        /// <summary>
        /// Before opening, it prunes unavailable entries. If none are left, the menu stays shut and
        /// the blocker is not shown.
        /// </summary>
        private static void ToggleMenu()
        {
            if (_menu == null) return;
            var show = !_menu.activeSelf;
            if (show)
            {
                _options.RemoveAll(record => !Available(record));
                if (_options.Count == 0)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "No known destinations available.");
                    return;
                }
                PopulateMenu();
                // Moved last among the panel's children so it draws above the blocker and the rest
                // of the dialog.
                _menu.transform.SetAsLastSibling();
            }
            _menuBlocker.SetActive(show);
            _menu.SetActive(show);
        }

        private static void HideMenu()
        {
            if (_menu != null) _menu.SetActive(false);
            if (_menuBlocker != null) _menuBlocker.SetActive(false);
        }

        // A normal Valheim dialog has no modal blocker. This transparent layer is
        // part of the dialog, sits below the popup and consumes outside clicks.
        private static void CreateBlocker(RectTransform panel)
        {
            // The blocker is added after the panel's existing children, so it covers them, the
            // picker included. Any click outside the menu therefore lands here and closes the
            // menu.
            var blocker = Rect("Destination click blocker", panel, new Vector2(10000, 10000));
            blocker.anchorMax = blocker.anchorMin = new Vector2(0.5f, 0.5f);
            blocker.anchoredPosition = Vector2.zero;
            // The clear Image gives the Button a raycast target without drawing anything.
            blocker.gameObject.AddComponent<Image>().color = Color.clear;
            var button = blocker.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(HideMenu);
            _menuBlocker = blocker.gameObject;
            _menuBlocker.SetActive(false);
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so entries 0
        /// and 3 give the picker's bottom edge in panel space. With its pivot at the top-left, the
        /// menu hangs down from that edge at the picker's width.
        /// </summary>
        private static void CreateMenu(RectTransform button)
        {
            var panel = _panel.transform as RectTransform;
            CreateBlocker(panel);
            var world = new Vector3[4];
            button.GetWorldCorners(world);
            var bottomLeft = panel.InverseTransformPoint(world[0]);
            var bottomRight = panel.InverseTransformPoint(world[3]);
            var root = Rect("Portal destinations", panel, new Vector2(bottomRight.x - bottomLeft.x, MenuHeight));
            root.anchorMax = root.anchorMin = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0, 1);
            root.anchoredPosition = new Vector2(bottomLeft.x, bottomLeft.y);
            root.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.98f);

            // The viewport fills the menu except the scrollbar strip, and RectMask2D clips rows
            // that scroll out of view.
            var viewport = Rect("Viewport", root, Vector2.zero);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = new Vector2(-ScrollbarWidth, 0);
            viewport.gameObject.AddComponent<RectMask2D>();

            // Anchored and pivoted at the top-left, so rows placed at negative y grow downward
            // from the top.
            var content = Rect("Content", viewport, Vector2.zero);
            content.anchorMax = content.anchorMin = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);

            var scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 800;
            CreateScrollbar(root, scroll);
            _menu = root.gameObject;
            _menu.SetActive(false);
        }

        /// <summary>
        /// The handle stretches over the whole bar, and the Scrollbar resizes it to the visible
        /// fraction. BottomToTop matches the ScrollRect's vertical value, where 1 means the top.
        /// </summary>
        private static void CreateScrollbar(RectTransform root, ScrollRect scroll)
        {
            var bar = Rect("Scrollbar", root, Vector2.zero);
            bar.anchorMin = new Vector2(1, 0);
            bar.anchorMax = Vector2.one;
            bar.offsetMin = new Vector2(-ScrollbarWidth, 0);
            bar.offsetMax = Vector2.zero;
            var handle = Rect("Handle", bar, Vector2.zero);
            handle.anchorMin = Vector2.zero;
            handle.anchorMax = Vector2.one;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            var image = handle.gameObject.AddComponent<Image>();
            image.color = new Color(1f, 0.68f, 0.30f, 0.85f);
            var control = bar.gameObject.AddComponent<Scrollbar>();
            control.handleRect = handle;
            control.targetGraphic = image;
            control.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = control;
        }

        /// <summary>
        /// Rebuilds every row from _options. For example, Meadows A, Meadows B and Swamp C produce
        /// a Meadows heading, A, B, a Swamp heading and C: five rows, 180 units tall, so nothing
        /// scrolls.
        /// </summary>
        private static void PopulateMenu()
        {
            var content = _menu.transform.Find("Viewport/Content") as RectTransform;
            float width = (_menu.transform as RectTransform).rect.width - ScrollbarWidth;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            }
            int row = 0;
            Heightmap.Biome? previous = null;
            foreach (var record in _options)
            {
                if (!Available(record)) continue;
                if (previous != record.Biome)
                {
                    AddBiomeRow(content, row++, record.Biome, width);
                    previous = record.Biome;
                }
                AddRow(content, row++, record, width);
            }
            // The container has no layout group. Its size determines the scroll extent.
            content.sizeDelta = new Vector2(width, row * RowHeight);
            // Scrolls back to the top after each rebuild.
            content.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// A non-interactive heading with no Button, and its text does not catch clicks. It is
        /// padded 8 units from the left.
        /// </summary>
        private static void AddBiomeRow(RectTransform content, int index, Heightmap.Biome biome, float width)
        {
            var row = Rect("Biome " + biome, content, new Vector2(width, RowHeight));
            row.anchorMax = row.anchorMin = new Vector2(0, 1);
            row.pivot = new Vector2(0, 1);
            row.anchoredPosition = new Vector2(0f, -index * RowHeight);
            var label = Rect("Label", row, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(8, 0);
            label.rectTransform.offsetMax = new Vector2(-8, 0);
            label.font = _topic.font;
            label.fontSize = 18;
            label.fontStyle = FontStyles.Bold;
            label.color = new Color(1f, 0.68f, 0.30f);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.text = BiomeLabel(biome);
            label.raycastTarget = false;
        }

        /// <summary>
        /// Selectable picks up the white Image as its target graphic, so the color tints show
        /// directly. The row is invisible at rest and orange on hover or press. A clear selected
        /// color stops it staying lit after a click.
        /// </summary>
        private static void AddRow(RectTransform content, int index, PortalRecord record, float width)
        {
            var row = Rect("Portal " + index, content, new Vector2(width, RowHeight));
            row.anchorMax = row.anchorMin = new Vector2(0, 1);
            row.pivot = new Vector2(0, 1);
            row.anchoredPosition = new Vector2(0f, -index * RowHeight);
            row.gameObject.AddComponent<Image>().color = Color.white;
            var button = row.gameObject.AddComponent<Button>();
            var colors = button.colors;
            colors.normalColor = Color.clear;
            colors.highlightedColor = new Color(1f, 0.62f, 0.25f, 0.32f);
            colors.pressedColor = new Color(1f, 0.62f, 0.25f, 0.48f);
            colors.selectedColor = Color.clear;
            button.colors = colors;
            // The closure captures this row's record, so each row selects its own Guid.
            button.onClick.AddListener(() => Select(record.Guid));

            var label = Rect("Label", row, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // Indented 24 units, against 8 for headings, so portals read as nested under their
            // region.
            label.rectTransform.offsetMin = new Vector2(24, 0);
            label.rectTransform.offsetMax = new Vector2(-8, 0);
            label.font = _topic.font;
            label.fontSize = 18;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.text = PortalDisplay.Name(record.Guid);
            label.raycastTarget = false;
        }

        /// <summary>
        /// Changes only the in-memory choice. Nothing is saved until Confirm.
        /// </summary>
        private static void Select(Guid guid)
        {
            if (_options is null || !_options.Exists(record => record.Guid == guid && Available(record))) return;
            _selected = guid;
            HideMenu();
            RefreshChoice();
        }

        /// <summary>
        /// Builds the localization key from the lowercased enum name, for example BlackForest
        /// becomes "$biome_blackforest".
        /// </summary>
        private static string BiomeLabel(Heightmap.Biome biome) => Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
        private static string ChoiceLabel(PortalRecord record) => PortalDisplay.Name(record.Guid) + " - " + BiomeLabel(record.Biome);

        /// <summary>
        /// Passing false keeps the new object's local layout from being adjusted to hold its world
        /// position.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 size)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            var transform = gameObject.GetComponent<RectTransform>();
            transform.SetParent(parent, false);
            transform.sizeDelta = size;
            return transform;
        }
    }

    /// <summary>
    /// Hands the game's text dialog to PortalDialog: OK confirms the chosen destination.
    /// </summary>
    internal sealed class PortalSelectionReceiver : TextReceiver
    {
        /// <summary>
        /// The input field is hidden, so the dialog starts with empty text.
        /// </summary>
        public string GetText() => "";
        /// <summary>
        /// The typed text is ignored; the choice comes from PortalDialog's own state.
        /// </summary>
        public void SetText(string text) => PortalDialog.Confirm();
    }

    internal static class PortalDisplay
    {
        /// <summary>
        /// Rich-text tags are stripped before display and before sorting. A blank name shows, and
        /// sorts, as "(unnamed)".
        /// </summary>
        internal static string Name(Guid guid)
        {
            var name = PlayerPortalNames.Get(guid).RemoveRichTextTags();
            return string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name;
        }
    }
}
