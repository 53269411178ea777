/*
 * Builds and drives an on-screen overlay with two parts: a reroll button, and a die badge on the
 * relic bar showing how many rerolls are left. Ensure lazily creates one persistent host, and
 * Awake gives it an overlay canvas holding the hidden button. Each frame, Update first shows,
 * relabels and resizes the button while a relic or shop reroll session is active and the game is
 * not paused, and fires a debounced reroll on click or hotkey. It then finds an active relic bar,
 * rebuilds the badge under that bar's parent, and sizes it over the first active relic icon. The
 * badge's count font is calibrated by measuring rendered text, and its style is copied from the
 * bar's countdown numbers.
 */
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PeglinRelicRerolls.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeglinRelicRerolls
{
    /// <summary>
    /// A global HUD, created on demand, for everything on screen: the reroll
    /// button, and the badge drawn onto the relic bar that shows how many
    /// rerolls are left.
    /// </summary>
    internal class RerollHud : MonoBehaviour
    {
        /// <summary>
        /// Fixed button height, in canvas units of the 1920x1080 reference resolution; also the
        /// height the label width is measured against.
        /// </summary>
        private const float ButtonHeight = 72f;
        private const float ButtonPadding = 48f; // horizontal padding inside the button
        /// <summary>
        /// Width clamp for the button: short labels still get 380 units, long ones stop growing at
        /// 1200 and the auto-sized text shrinks instead.
        /// </summary>
        private const float MinButtonWidth = 380f;
        private const float MaxButtonWidth = 1200f;
        private const float IconSize = 48f;      // die width on the reroll button
        private const float IconGap = 14f;       // die to text
        private const float CountHeightRatio = 0.44f; // count height over badge height

        /// <summary>
        /// The single host, shared by the static entry points Ensure and RunCoroutine.
        /// </summary>
        private static RerollHud _instance;

        private GameObject _panel;
        private RectTransform _panelRect;
        private Image _panelImage;
        private Button _button;
        private TextMeshProUGUI _label;
        private Image _icon;

        private GameObject _badge;
        private RectTransform _badgeRect;
        private TextMeshProUGUI _badgeCount;
        private TextMeshProUGUI _badgeCountShadow;
        /// <summary>
        /// Count font size as a fraction of the badge size; 0.5 until a calibration measures a real
        /// value.
        /// </summary>
        private float _countFontScale = 0.5f;
        /// <summary>
        /// Badge size of the last calibration; -1 means never measured, so the first real size
        /// always differs by more than 0.5 and triggers one.
        /// </summary>
        private float _countMeasuredAt = -1f;
        private TMP_FontAsset _countMeasuredFont;
        /// <summary>
        /// Set once a measurement succeeds or three empty measurements have been made in a row.
        /// </summary>
        private bool _countCalibrated;
        private bool _badgeStyled;
        /// <summary>
        /// Unscaled time before which the style copy is not retried; attempts run at most every
        /// half second.
        /// </summary>
        private float _nextStyleAttempt;
        private RelicUI _relicUI;
        /// <summary>
        /// Reused buffer for GetWorldCorners, avoiding a new array each frame.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private float _nextRelicUISearch;

        /// <summary>
        /// Sentinel kept in _lastBadgeState next to the hidden reasons, so the shown state is
        /// logged once per parent.
        /// </summary>
        private const string ShownState = "shown";
        private string _lastBadgeState;
        private Transform _lastBadgeParent;
        private int _countCalibrationTries;
        /// <summary>
        /// Joystick list is rescanned at most once a second; the cached result is
        /// _controllerConnected.
        /// </summary>
        private float _nextControllerCheck;
        private bool _controllerConnected;

        /// <summary>
        /// Creates the host on first call only; a host that Unity has destroyed compares equal to
        /// null, so it is recreated.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            var host = new GameObject("PeglinRelicRerollsHud");
            // Keeps the host, its canvas and any coroutines it runs alive across scene loads.
            Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<RerollHud>();
        }

        /// <summary>
        /// Lets static code start coroutines on the persistent host, creating it first if needed.
        /// </summary>
        public static void RunCoroutine(IEnumerator routine)
        {
            Ensure();
            _instance.StartCoroutine(routine);
        }

        private void Awake()
        {
            // The canvas is a child of the host, so it persists with it; the raycaster lets the
            // button receive clicks.
            var canvasObject = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // High sorting order so this overlay draws above overlay canvases with lower order.
            canvas.sortingOrder = 500;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Weights width and height equally when scaling away from the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            BuildButton(canvasObject.transform);
        }

        private void BuildButton(Transform parent)
        {
            _panel = new GameObject("RerollButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Outline));
            _panel.transform.SetParent(parent, false);
            _panelRect = _panel.GetComponent<RectTransform>();
            // Pivot and anchors at bottom centre, so the button sits 36 units above the bottom
            // edge and grows equally both ways when resized.
            _panelRect.pivot = _panelRect.anchorMin = _panelRect.anchorMax = new Vector2(0.5f, 0f);
            _panelRect.anchoredPosition = new Vector2(0f, 36f);
            _panelRect.sizeDelta = new Vector2(MinButtonWidth, ButtonHeight);

            _panelImage = _panel.GetComponent<Image>();
            _panelImage.color = new Color32(92, 58, 36, 240);
            var outline = _panel.GetComponent<Outline>();
            outline.effectColor = new Color32(240, 196, 92, 255);
            outline.effectDistance = new Vector2(4f, -4f);

            _button = _panel.GetComponent<Button>();
            var colors = _button.colors;
            colors.normalColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            colors.highlightedColor = Color.white;
            colors.pressedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
            // Selected uses the normal tint so the button does not stay highlighted after a click.
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.75f);
            _button.colors = colors;
            // No navigation: keyboard or controller input never moves selection onto the button;
            // the hotkey checks in UpdateButton trigger it instead.
            _button.navigation = new Navigation { mode = Navigation.Mode.None };
            _button.onClick.AddListener(Reroll);

            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            _icon = iconObject.GetComponent<Image>();
            _icon.transform.SetParent(_panel.transform, false);
            _icon.sprite = DieSprite.Get();
            _icon.preserveAspect = true;
            // The icon and label ignore raycasts so clicks fall through to the panel image, which
            // carries the button.
            _icon.raycastTarget = false;
            _icon.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);

            _label = CreateText("Label", _panel.transform, 34, TextAlignmentOptions.Center);
            _label.rectTransform.anchorMax = _label.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            // Auto-size between 18 and 34 lets text shrink once the panel reaches MaxButtonWidth.
            _label.enableAutoSizing = true;
            _label.fontSizeMin = 18;
            _label.fontSizeMax = 34;
            _label.color = new Color32(255, 236, 184, 255);

            // Starts hidden; UpdateButton turns it on when a session is active.
            _panel.SetActive(false);
        }

        private void BuildBadge(Transform parent)
        {
            // Rebuild under the relic bar's current parent so the badge shares
            // its coordinate space, even if the bar is rebuilt between scenes.
            if (_badge != null)
            {
                // Deactivating first hides the old badge immediately, since Destroy only takes
                // effect at the end of the frame.
                _badge.SetActive(false);
                Object.Destroy(_badge);
            }

            _badge = new GameObject("PeglinRelicRerollsBadge",
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            _badge.transform.SetParent(parent, false);
            _badge.transform.SetAsLastSibling();
            // Parent layout groups leave the badge alone, so its position is the one PositionBadge
            // sets.
            _badge.GetComponent<LayoutElement>().ignoreLayout = true;

            _badgeRect = _badge.GetComponent<RectTransform>();
            _badgeRect.anchorMin = _badgeRect.anchorMax = new Vector2(0.5f, 0.5f);
            // Bottom-left pivot means the localPosition set in PositionBadge is the badge's
            // lower-left corner.
            _badgeRect.pivot = Vector2.zero;

            var image = _badge.GetComponent<Image>();
            image.sprite = DieSprite.Get();
            image.preserveAspect = true;
            image.raycastTarget = false;

            // The shadow is created before the count, so as the earlier sibling it draws
            // underneath.
            _badgeCountShadow = CreateBadgeText("CountShadow");
            _badgeCountShadow.color = new Color32(20, 12, 18, 255);
            _badgeCount = CreateBadgeText("Count");
            _badgeCount.color = Color.white;

            // New text objects have no copied style yet, so the next UpdateBadge retries the copy.
            _badgeStyled = false;
        }

        private TextMeshProUGUI CreateBadgeText(string name)
        {
            var text = CreateText(name, _badge.transform, 36f, TextAlignmentOptions.BottomRight);
            // Pivot and anchors at bottom right pin the count to the badge's lower-right corner.
            text.rectTransform.pivot = text.rectTransform.anchorMax = text.rectTransform.anchorMin = new Vector2(1f, 0f);
            return text;
        }

        private static TextMeshProUGUI CreateText(string name, Transform parent, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = alignment;
            text.raycastTarget = false;
            // Word wrapping is off so width measurements reflect a single line.
            text.enableWordWrapping = false;
            return text;
        }

        private void Update()
        {
            // The button is updated before the badge each frame; both hide while paused through
            // their own checks.
            UpdateButton(PauseMenu.Paused);
            UpdateBadge();
        }

        private void UpdateButton(bool paused)
        {
            bool relicAvailable = RelicRerollSession.IsActive;
            // A relic session takes precedence; the shop session is used only when no relic
            // session is active.
            bool shopAvailable = !relicAvailable && ShopRerollSession.IsActive;
            bool show = (relicAvailable || shopAvailable) && !paused;
            if (_panel.activeSelf != show) _panel.SetActive(show);
            // Hotkeys below are only checked while the button is visible, so they do nothing when
            // it is hidden or paused.
            if (!show) return;

            UseGameFont(_label);

            bool ready = relicAvailable ? RelicRerollSession.CanRerollNow : ShopRerollSession.CanRerollNow;
            _button.interactable = ready;
            // With raycasts off, the panel stops catching pointer events while no reroll is
            // possible.
            _panelImage.raycastTarget = ready;
            _icon.color = ready ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.75f);

            string reason = relicAvailable ? RelicRerollSession.DisabledReason : ShopRerollSession.DisabledReason;
            string text;
            if (reason != null)
            {
                // A disabled reason replaces the hotkey hint, so the label explains why the button
                // is greyed out.
                text = $"Rerolls - {RerollState.Count} ({reason})";
            }
            else if (relicAvailable)
            {
                text = $"Reroll ({RerollState.Count})  [{KeyHint()}]";
            }
            else
            {
                int left = ShopRerollSession.RemainingInShop;
                // int.MaxValue marks a shop with no per-shop limit, so the remaining-count clause
                // is left out.
                string limit = left == int.MaxValue ? "" : $", {left} left in this shop";
                text = $"Reroll shop relics ({RerollState.Count}{limit})  [{KeyHint()}]";
            }
            SetButtonText(text);

            // Keyboard hotkey and controller button both go through Reroll, so they share its
            // debounce with clicks.
            if (Plugin.RerollHotkey.Value.IsDown() || IsButtonDown(Plugin.ControllerRerollButton.Value)) Reroll();
        }

        private static bool IsButtonDown(KeyboardShortcut shortcut)
        {
            // Passes Unity's key-down and key-held queries to the shared rule, so the main key
            // must go down this frame while the modifiers are held.
            return ShortcutRules.IsDown(shortcut.MainKey, shortcut.Modifiers, Input.GetKeyDown, Input.GetKey);
        }

        private string KeyHint()
        {
            if (Time.unscaledTime >= _nextControllerCheck)
            {
                _nextControllerCheck = Time.unscaledTime + 1f;
                // Any non-empty name counts as a connected controller; empty entries are skipped.
                _controllerConnected = Input.GetJoystickNames().Any(name => !string.IsNullOrEmpty(name));
            }

            string keyboard = Plugin.RerollHotkey.Value.ToString();
            KeyCode button = Plugin.ControllerRerollButton.Value.MainKey;
            // The controller hint is shown only with a controller connected and a controller
            // button configured.
            if (!_controllerConnected || button == KeyCode.None) return keyboard;
            return $"{keyboard} / {ControllerButtonName(button)}";
        }

        /// <summary>
        /// Labels for the first ten joystick buttons; any other key code falls back to its enum
        /// name.
        /// </summary>
        private static string ControllerButtonName(KeyCode button) => button switch
        {
            KeyCode.JoystickButton0 => "A",
            KeyCode.JoystickButton1 => "B",
            KeyCode.JoystickButton2 => "X",
            KeyCode.JoystickButton3 => "Y",
            KeyCode.JoystickButton4 => "LB",
            KeyCode.JoystickButton5 => "RB",
            KeyCode.JoystickButton6 => "View",
            KeyCode.JoystickButton7 => "Menu",
            KeyCode.JoystickButton8 => "L3",
            KeyCode.JoystickButton9 => "R3",
            _ => button.ToString()
        };

        /// <summary>
        /// Static because Reroll is static and serves every input path; starts at negative infinity
        /// so no earlier reroll time exists.
        /// </summary>
        private static double _lastRerollTime = double.NegativeInfinity;

        private static void Reroll()
        {
            // A mouse click and a held hotkey or D-pad button both map to it.
            if (!RerollRules.DebouncePassed(Time.unscaledTimeAsDouble, _lastRerollTime)) return;
            // The timestamp is updated only when the debounce passes, so rejected presses do not
            // extend the wait.
            _lastRerollTime = Time.unscaledTimeAsDouble;

            // Chooses the same session UpdateButton displays: relic first, then shop.
            if (RelicRerollSession.IsActive) RelicRerollSession.TryReroll();
            else if (ShopRerollSession.IsActive) ShopRerollSession.TryReroll();
        }

        private void SetButtonText(string text)
        {
            // Skipping unchanged text avoids re-measuring and relaying out the button every frame.
            if (_label.text == text) return;

            _label.text = text;
            // Unbounded width gives the single-line text width at the label's font size.
            float preferred = _label.GetPreferredValues(text, float.PositiveInfinity, ButtonHeight).x;
            // Example: preferred 300 gives 300+48+14+48 = 410, inside the clamp; preferred 100
            // gives 210, raised to 380.
            float panel = Mathf.Clamp(preferred + IconSize + IconGap + ButtonPadding, MinButtonWidth, MaxButtonWidth);
            _panelRect.sizeDelta = new Vector2(panel, ButtonHeight);

            // The die and the text are laid out as one unit, centred;
            // 'preferred' is the text width auto-size is working from, and
            // once the panel hits its maximum the text shrinks below it.
            float textWidth = Mathf.Min(preferred, panel - IconSize - IconGap - ButtonPadding);
            // Left edge of the icon-plus-text group, centred on zero: for textWidth 300 it is
            // -(48+14+300)/2 = -181, putting the icon centre at -157.
            float left = -(IconSize + IconGap + textWidth) / 2f;
            _icon.rectTransform.anchoredPosition = new Vector2(left + IconSize / 2f, 0f);
            _label.rectTransform.sizeDelta = new Vector2(textWidth, ButtonHeight);
            // The label centre works out to (IconSize+IconGap)/2 = 31 for any text width, since
            // the group is centred.
            _label.rectTransform.anchoredPosition = new Vector2(left + IconSize + IconGap + textWidth / 2f, 0f);
        }

        private void UpdateBadge()
        {
            // With the badge turned off in config the relic bar is not searched for at all.
            string hidden = Plugin.ShowRerollBadge.Value ? RelicBarHiddenReason() : "turned off in config";
            // When hidden is null, RelicBarHiddenReason has confirmed _relicUI is set and active,
            // so this access is valid.
            if (hidden == null && _relicUI.transform.parent == null)
                hidden = "relic bar has no parent to attach to";

            if (hidden != null)
            {
                // Log the state change once, not every frame.
                if (_lastBadgeState != hidden)
                {
                    _lastBadgeState = hidden;
                    ModLog.Info($"Reroll badge: hidden ({hidden})");
                }
                // Only deactivates; the badge object is kept for reuse when it reappears.
                if (_badge != null && _badge.activeSelf) _badge.SetActive(false);
                return;
            }

            var parent = _relicUI.transform.parent;
            // Rebuilds when the bar's parent changes, so the badge always shares the bar's
            // coordinate space.
            if (_badge == null || _badge.transform.parent != parent) BuildBadge(parent);

            if (!_badge.activeSelf) _badge.SetActive(true);
            // Keep the badge the last sibling so it draws on top.
            if (_badge.transform.GetSiblingIndex() != parent.childCount - 1)
                _badge.transform.SetAsLastSibling();

            // Logs on a switch from hidden to shown or to a new parent, not every frame.
            if (_lastBadgeState != ShownState || _lastBadgeParent != parent)
            {
                _lastBadgeState = ShownState;
                _lastBadgeParent = parent;
                ModLog.Info($"Reroll badge: shown, attached to {PathOf(parent)}");
            }

            // Positioning runs before the count text is set, so the very first calibration sees
            // empty text and is retried next frame.
            PositionBadge();

            if (!_badgeStyled && Time.unscaledTime >= _nextStyleAttempt)
            {
                // Fonts are borrowed first, so a failed style copy still leaves a game font in
                // place.
                UseGameFont(_badgeCount);
                UseGameFont(_badgeCountShadow);
                _badgeStyled = CopyRelicCountdownStyle();
                // Schedules the next attempt regardless; once _badgeStyled is true no more
                // attempts happen.
                _nextStyleAttempt = Time.unscaledTime + 0.5f;
            }

            string count = RerollState.Count.ToString();
            _badgeCount.text = count;
            // Count and shadow always carry the same text, so the shadow mirrors the number
            // exactly.
            _badgeCountShadow.text = count;
        }

        private string RelicBarHiddenReason()
        {
            // The cached bar is kept while it stays active; otherwise a new search may replace it.
            if (_relicUI == null || !_relicUI.isActiveAndEnabled)
            {
                // Between searches, the current reason is returned without scanning the scene.
                if (Time.unscaledTime < _nextRelicUISearch)
                    return _relicUI == null ? "no relic bar in this scene" : "relic bar inactive";

                _nextRelicUISearch = Time.unscaledTime + 0.5f;
                // FindObjectsOfType returns only active objects, and the first one also active and
                // enabled wins.
                var candidate = Object.FindObjectsOfType<RelicUI>().FirstOrDefault(relicUI => relicUI.isActiveAndEnabled);
                if (candidate != null && candidate != _relicUI)
                {
                    _relicUI = candidate;
                    ModLog.Info($"Reroll badge: using relic bar {PathOf(candidate.transform)}");
                }

                // Never attach to a missing or stale bar: the hierarchy walk
                // below would throw, and the HUD must not take down the update.
                if (_relicUI == null) return "no relic bar in this scene";
                // The cached bar may be inactive even when no better candidate was found.
                if (!_relicUI.isActiveAndEnabled) return "relic bar inactive";
            }

            // A disabled canvas or a CanvasGroup faded to nothing hides the bar
            // without deactivating it; the badge hides along with it.
            var canvas = _relicUI.GetComponentInParent<Canvas>();
            // GetComponentInParent also checks the bar's own object, so the nearest enclosing
            // Canvas is tested.
            if (canvas != null && !canvas.enabled) return "relic bar canvas disabled";

            float alpha = EffectiveAlpha(_relicUI.transform);
            // Negated comparison also treats a NaN alpha as faded out; 0.05 is the visibility
            // cutoff.
            if (!(alpha > 0.05f)) return $"relic bar faded out, alpha {alpha:0.00}";

            return null;
        }

        /// <summary>
        /// Produces a hierarchy path such as Root/Child/Leaf followed by the scene name, for log
        /// messages.
        /// </summary>
        private static string PathOf(Transform transform)
        {
            string path = transform.name;
            for (var parent = transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            return path + " (scene " + transform.gameObject.scene.name + ")";
        }

        /// <summary>
        /// Multiplies the alphas of enabled CanvasGroups from the object upward: 0.5 then 0.2 gives
        /// 0.1, still visible; 0.5 then 0.05 gives 0.025, hidden.
        /// </summary>
        private static float EffectiveAlpha(Transform transform)
        {
            float alpha = 1f;
            for (var current = transform; current != null; current = current.parent)
            {
                var group = current.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                alpha *= group.alpha;
                // A group ignoring parent groups is the last one that affects rendering, so the
                // walk stops there.
                if (group.ignoreParentGroups) break;
            }
            return alpha;
        }

        private void PositionBadge()
        {
            var badgeParent = _badge.transform.parent as RectTransform;
            // The badge is positioned in its parent's local space, so it needs a RectTransform
            // parent.
            if (_relicUI == null || badgeParent == null) return;

            // Size the badge from the first active relic icon, falling back to the bar itself.
            var anchor = _relicUI.transform as RectTransform;
            for (int i = 0; i < _relicUI.transform.childCount; i++)
            {
                var child = _relicUI.transform.GetChild(i);
                // Only a child carrying a RelicIcon and active in the hierarchy can size the
                // badge.
                if (child.gameObject.activeInHierarchy && child.GetComponent<RelicIcon>() != null)
                {
                    anchor = (RectTransform)child;
                    break;
                }
            }
            // The bar's transform may not be a RectTransform, leaving nothing to measure.
            if (anchor == null) return;

            anchor.GetWorldCorners(_corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Each corner is
            // taken in the badge parent's local space.
            var iconTopLeft = (Vector2)badgeParent.InverseTransformPoint(_corners[1]);
            var iconTopRight = (Vector2)badgeParent.InverseTransformPoint(_corners[2]);
            var iconBottomLeft = (Vector2)badgeParent.InverseTransformPoint(_corners[0]);

            // The smaller of width and height makes the badge square and no larger than the icon
            // in either direction.
            float size = Mathf.Min(iconTopRight.x - iconTopLeft.x, iconTopLeft.y - iconBottomLeft.y);
            // A zero or negative size, as with a collapsed or flipped icon, leaves the badge where
            // it was.
            if (size <= 0f) return;

            float gap = size * 0.12f;
            _badgeRect.localScale = Vector3.one;
            _badgeRect.sizeDelta = new Vector2(size, size);
            // With the pivot at bottom left, the badge sits just above the icon's top-left corner;
            // an 80-unit icon gives a 9.6-unit gap.
            _badgeRect.localPosition = new Vector3(iconTopLeft.x, iconTopLeft.y + gap, 0f);

            float countSize = CountFontSize(size);
            // Sets the final size after calibration, which temporarily changes the count's
            // fontSize.
            _badgeCount.fontSize = countSize;
            _badgeCountShadow.fontSize = countSize;

            // The text box covers 95% of the badge width and 70% of its height, measured from the
            // bottom-right corner.
            var countSizeDelta = new Vector2(size * 0.95f, size * 0.7f);
            var shadowOffset = new Vector2(-size * 0.02f, size * 0.02f);
            _badgeCount.rectTransform.sizeDelta = countSizeDelta;
            _badgeCountShadow.rectTransform.sizeDelta = countSizeDelta;
            _badgeCount.rectTransform.anchoredPosition = shadowOffset;
            // For size 100 the count sits at (-2, 2) and the shadow at (1, -1), three units down
            // and right of it.
            _badgeCountShadow.rectTransform.anchoredPosition = shadowOffset + new Vector2(size * 0.03f, -size * 0.03f);
        }

        /// <summary>
        /// Font size that puts the count at <see cref="CountHeightRatio"/> of the
        /// badge. The glyph height is not a fixed fraction of the font size for
        /// every font, so this measures the rendered text rather than approximating.
        /// </summary>
        private float CountFontSize(float size)
        {
            // A size change over half a unit, or a different font asset, invalidates the
            // measurement and resets the retry count.
            bool sizeChanged = Mathf.Abs(size - _countMeasuredAt) > 0.5f || _countMeasuredFont != _badgeCount.font;
            if (sizeChanged) _countCalibrationTries = 0;
            if (sizeChanged || !_countCalibrated) CalibrateCountFont(size);

            // The floor of 1 keeps the font size positive for very small badges.
            return Mathf.Max(1f, size * _countFontScale);
        }

        private void CalibrateCountFont(float size)
        {
            _countMeasuredAt = size;
            _countMeasuredFont = _badgeCount.font;
            _countCalibrated = false;
            // If measurement fails below, the old estimate of 0.5 is used.
            _countFontScale = 0.5f; // until a measurement lands
            // With no text yet there is nothing to measure; _countCalibrated stays false so the
            // next frame tries again, without using up a retry.
            if (string.IsNullOrEmpty(_badgeCount.text)) return;

            _badgeCount.fontSize = size;
            // Forces TMP to build the mesh now, so textBounds reflects the current text at font
            // size equal to the badge size.
            _badgeCount.ForceMeshUpdate();
            float glyphHeight = _badgeCount.textBounds.size.y;
            if (glyphHeight <= 0.01f)
            {
                // After three empty measurements in a row, calibration stops and keeps 0.5 until
                // the size or font changes.
                if (++_countCalibrationTries >= 3) _countCalibrated = true;
                return; // mesh not generated yet, keep the estimate and retry
            }
            _countCalibrationTries = 0;

            // Example: badge 80 with glyphs 56 tall gives 0.44*80/56 = 0.63, so the count renders
            // about 35 units tall at font size 50.
            _countFontScale = Mathf.Clamp(CountHeightRatio * size / glyphHeight, 0.1f, 1.5f);
            _countCalibrated = true;
            ModLog.Info($"Reroll badge: count {glyphHeight:0.#} tall at font size {size:0.#}, scale {_countFontScale:0.00} ({_badgeCount.font?.name})");
        }

        /// <summary>
        /// Copies the look of the relic bar's own countdown numbers: same font,
        /// same material, same colours. Returns whether the source was found.
        /// </summary>
        private bool CopyRelicCountdownStyle()
        {
            // The first icon that has countdown text supplies the style; none found means another
            // attempt half a second later.
            foreach (var icon in Object.FindObjectsOfType<RelicIcon>())
            {
                if (icon.countdownText == null) continue;

                // Copy the asset and its material individually: the material
                // inside carries the numbers' outline and shadow parameters.
                _badgeCount.font = icon.countdownText.font != null ? icon.countdownText.font : TMP_Settings.defaultFontAsset;
                var color = icon.countdownText.color;
                color.a = 1f; // the bar fades its numbers in and out by alpha
                _badgeCount.color = color;
                // The shared material is assigned, not copied, so the badge uses the same material
                // object as the bar's numbers.
                var material = icon.countdownText.fontSharedMaterial;
                if (material != null) _badgeCount.fontSharedMaterial = material;

                // The shadow gets the count's font but keeps its default material.
                _badgeCountShadow.font = _badgeCount.font;
                if (icon.countdownTextDropShadow != null)
                {
                    var shadow = icon.countdownTextDropShadow.color;
                    shadow.a = 1f;
                    _badgeCountShadow.color = shadow;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// TMP falls back to Liberation Sans, which looks nothing like the
        /// game's own labels. Borrow a live game font instead.
        /// </summary>
        private static void UseGameFont(TMP_Text target)
        {
            // Only a missing or default TMP font is replaced; a font set earlier, such as one
            // copied from the relic bar, is kept.
            if (target.font != null && target.font != TMP_Settings.defaultFontAsset)
                return;

            // The first other TextMeshProUGUI in the scene with a non-default font supplies it;
            // with none, the target is left unchanged and a later call searches again.
            foreach (var text in Object.FindObjectsOfType<TextMeshProUGUI>())
            {
                if (text == target) continue;
                if (text.font != null && text.font != TMP_Settings.defaultFontAsset)
                {
                    target.font = text.font;
                    return;
                }
            }
        }
    }
}
