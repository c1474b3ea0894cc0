/*
 * Builds a voice settings page inside the game's settings screen, wiring each control straight to
 * a VoiceConfig entry so changes apply live while the page is open. Initialize snapshots the
 * current config before building the widgets, OnBack writes that snapshot back, and OK only ends
 * any key capture before signalling completion. Each frame, Update drives an input-level meter
 * from Plugin.MicDb and Plugin.GateOpen, and polls for a new talk key while capture is active.
 * Capture blocks settings navigation until a key is taken or Escape is pressed, and CancelCapture
 * is the single place that lifts the block. All widgets are assembled in code from bare
 * GameObjects, layout groups and the game's own font.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ProximityVoice
{
    public sealed class VoiceSettingsTab : MonoBehaviour, Valheim.SettingsGui.ISettingsTab
    {
        /// <summary>
        /// Fixed height in pixels of every label row built by Row.
        /// </summary>
        private const float RowHeight = 30f;
        /// <summary>
        /// Fixed label column width, so sliders, buttons and toggles start at the same x in every
        /// row.
        /// </summary>
        private const float LabelWidth = 190f;
        private const float ValueWidth = 96f;

        private static readonly Color Gold = new Color(0.96f, 0.85f, 0.5f);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.75f);
        private static readonly Color Track = new Color(1f, 1f, 1f, 0.14f);
        private static readonly Color Accent = new Color(0.4f, 0.7f, 1f, 0.95f);
        /// <summary>
        /// Meter fill colour while the gate is open; also reused as the toggle checkmark colour.
        /// </summary>
        private static readonly Color GateOpenCol = new Color(0.30f, 0.95f, 0.40f, 0.95f);
        private static readonly Color GateShutCol = new Color(0.60f, 0.60f, 0.60f, 0.85f);
        private static readonly Color Danger = new Color(1f, 0.32f, 0.32f, 1f);

        /// <summary>
        /// True while this component is enabled; OnEnable and OnDisable keep it in step.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private TMP_FontAsset _font;
        private Slider _gain;
        private Slider _gate;
        private Slider _volume;
        private TMP_Text _gainValue;
        private TMP_Text _gateValue;
        private TMP_Text _volumeValue;
        private TMP_Text _keyLabel;
        private TMP_Text _modeLabel;
        private Toggle _selfTest;
        private Toggle _headIcon;
        private Image _meterFill;
        private Image _meterMarker;
        private RectTransform _meterTrack;

        /// <summary>
        /// Set by BeginCapture and cleared only by CancelCapture; while set, Update runs
        /// TickCapture every frame.
        /// </summary>
        private bool _capturingKey;
        /// <summary>
        /// Values captured by Snapshot and restored by OnBack when the user leaves without
        /// confirming.
        /// </summary>
        private float _oldGain, _oldGate, _oldVolume;
        private KeyCode _oldKey;
        private MicMode _oldMode;
        private bool _oldSelfTest;
        private bool _oldHeadIcon;
        /// <summary>
        /// Shared white sprite created lazily by WhiteSprite and reused by every instance.
        /// </summary>
        private static Sprite _white;

        public event Action<string, int> SharedSettingChanged;
        /// <summary>
        /// Snapshot runs before Build so the revert values are the config as it stood before the
        /// page existed. A build failure is logged rather than rethrown, which can leave a partly
        /// built page; Update null-checks the meter parts for that reason.
        /// </summary>
        public void Initialize()
        {
            Snapshot();
            try
            {
                Build();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Voice settings tab failed to build: " + ex);
            }
        }

        public void OnTabOpen(Button backButton, Button okButton)
        {
        }

        /// <summary>
        /// Control values were already written to VoiceConfig as they changed, so confirming only
        /// needs to end a pending key capture.
        /// </summary>
        public void OnOkAsync(Valheim.SettingsGui.OkActionCompletedHandler okActionCompletedCallback)
        {
            // Never let a stray exception dead-end the host UI.
            try { CancelCapture(); }
            finally { okActionCompletedCallback?.Invoke(); }
        }

        /// <summary>
        /// Capture is cancelled first so settings navigation is unblocked before the old values are
        /// written back.
        /// </summary>
        public void OnBack()
        {
            CancelCapture();
            // Revert live bindings; do not persist.
            VoiceConfig.MicGain.Value = _oldGain;
            VoiceConfig.NoiseGate.Value = _oldGate;
            VoiceConfig.Volume.Value = _oldVolume;
            VoiceConfig.PushToTalkKey.Value = _oldKey;
            VoiceConfig.Mode.Value = _oldMode;
            VoiceConfig.SelfTest.Value = _oldSelfTest;
            VoiceConfig.HeadIcon.Value = _oldHeadIcon;
        }

        public void Terminate() { CancelCapture(); }
        public void OnSharedSettingChanged(string setting, int value) { }

        private void OnEnable() { IsOpen = true; }
        /// <summary>
        /// Cancelling here means hiding the page can never leave settings navigation blocked
        /// mid-capture.
        /// </summary>
        private void OnDisable() { IsOpen = false; CancelCapture(); }

        private void Snapshot()
        {
            _oldGain = VoiceConfig.MicGain.Value;
            _oldGate = VoiceConfig.NoiseGate.Value;
            _oldVolume = VoiceConfig.Volume.Value;
            _oldKey = VoiceConfig.PushToTalkKey.Value;
            _oldMode = VoiceConfig.Mode.Value;
            _oldSelfTest = VoiceConfig.SelfTest.Value;
            _oldHeadIcon = VoiceConfig.HeadIcon.Value;
        }

        private void Update()
        {
            if (_capturingKey)
                TickCapture();
            if (_meterFill != null)
            {

                float db = Plugin.MicDb;
                // Maps level linearly between the meter floor and 0 dB: with a floor of -60, a
                // level of -30 dB fills half the bar; anything at or below the floor shows empty
                // and anything above 0 dB shows full.
                _meterFill.fillAmount = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MeterFloorDb, 0f, db));

                _meterFill.color = Plugin.GateOpen ? GateOpenCol : GateShutCol;
                if (_meterMarker != null && _meterTrack != null)
                {
                    // Same mapping as the fill, applied to the gate threshold, so the marker sits
                    // where the bar's edge would be at exactly the threshold level.
                    float frac = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MeterFloorDb, 0f, VoiceConfig.NoiseGateDbfs));
                    // The marker is anchored to the track's left edge, so x is simply track width
                    // times the fraction: a 300-wide track and a fraction of 0.75 put it at 225.
                    _meterMarker.rectTransform.anchoredPosition = new Vector2(_meterTrack.rect.width * frac, 0f);
                }
            }
        }

        private void TickCapture()
        {
            // Escape is checked before any key is taken, so it aborts capture instead of becoming
            // the talk key.
            if (ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                CancelCapture();
                return;
            }
            KeyCode key;
            if (VoiceKeys.TryCaptureKey(KeyCode.None, out key))
            {
                // The captured key is written to config at once; CancelCapture then refreshes the
                // label to show it.
                VoiceConfig.PushToTalkKey.Value = key;
                CancelCapture();
            }
        }

        private void BeginCapture()
        {
            // Guarding against re-entry keeps navigation blocked once, matching the single unblock
            // in CancelCapture.
            if (_capturingKey) return;
            _capturingKey = true;
            if (_keyLabel != null)
                _keyLabel.text = "press a key...";
            if (Settings.instance != null)
                Settings.instance.BlockNavigation(true);
        }

        private void CancelCapture()
        {
            // The early return lets OK, Back, Terminate and OnDisable all call this
            // unconditionally without unblocking navigation twice or rewriting the label.
            if (!_capturingKey) return;
            _capturingKey = false;
            if (Settings.instance != null)
                Settings.instance.BlockNavigation(false);
            RefreshKeyLabel();
        }

        private void RefreshKeyLabel()
        {
            if (_keyLabel != null)
                _keyLabel.text = VoiceConfig.PushToTalkKey.Value.ToString();
        }

        // ----- build

        private void Build()
        {
            // The font must be resolved before any text is created, because NewText reads _font.
            _font = FindGameFont();

            // Content is pinned to the top edge and stretched across the width with 24-pixel side
            // insets; its height comes from the size fitter.
            var content = NewRect("Content", transform);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = new Vector2(24f, 0f);
            content.offsetMax = new Vector2(-24f, 0f);

            var vlg = content.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 6f;
            vlg.padding = new RectOffset(0, 0, 18, 18);
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;

            // Sizes the content's height to the summed preferred heights of the rows plus spacing
            // and padding.
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Header(content, "Microphone");

            // The click handler reads _modeLabel, which has been assigned by the time any click
            // can happen.
            _modeLabel = ButtonRow(content, "Mode", VoiceConfig.Mode.Value.ToString(), () =>
            {
                VoiceConfig.Mode.Value = VoiceConfig.Mode.Value == MicMode.PushToTalk
                    ? MicMode.Toggle : MicMode.PushToTalk;
                _modeLabel.text = VoiceConfig.Mode.Value.ToString();
            });

            _keyLabel = ButtonRow(content, "Talk key", VoiceConfig.PushToTalkKey.Value.ToString(), BeginCapture);

            // NewSlider sets the starting value before the listener is attached, so building fires
            // no callback and the readout below has to be filled in explicitly.
            _gain = SliderRow(content, "Mic gain", VoiceConfig.MicGainMin, VoiceConfig.MicGainMax, VoiceConfig.MicGain.Value, out _gainValue, v =>
            {
                VoiceConfig.MicGain.Value = v;
                // One decimal place plus "x", e.g. 1.5 shows as "1.5x".
                _gainValue.text = v.ToString("0.0") + "x";
            });
            _gainValue.text = VoiceConfig.MicGain.Value.ToString("0.0") + "x";

            _gate = SliderRow(content, "Noise gate", VoiceConfig.NoiseGateMin, VoiceConfig.NoiseGateMax, VoiceConfig.NoiseGate.Value, out _gateValue, v =>
            {
                VoiceConfig.NoiseGate.Value = v;
                _gateValue.text = GateText(v);
            });
            _gateValue.text = GateText(VoiceConfig.NoiseGate.Value);

            MeterRow(content, "Input level");
            Note(content, "Speak normally: the bar turns green when the gate opens and your voice is sent. Put the red marker just above where your idle room noise sits, but below your speaking level.");

            Header(content, "Playback");

            // Range is fixed at 0 to 2 here and shown as a percentage, e.g. 0.85 shows as "85%".
            _volume = SliderRow(content, "Incoming volume", 0f, 2f, VoiceConfig.Volume.Value, out _volumeValue, v =>
            {
                VoiceConfig.Volume.Value = v;
                _volumeValue.text = Mathf.RoundToInt(v * 100f).ToString() + "%";
            });
            _volumeValue.text = Mathf.RoundToInt(VoiceConfig.Volume.Value * 100f).ToString() + "%";

            // ToggleRow sets isOn before adding its listener, so building writes nothing back to
            // config.
            _headIcon = ToggleRow(content, "Icon over speaker's head", VoiceConfig.HeadIcon.Value, v =>
            {
                VoiceConfig.HeadIcon.Value = v;
            });

            _selfTest = ToggleRow(content, "Hear my own voice (test)", VoiceConfig.SelfTest.Value, v =>
            {
                VoiceConfig.SelfTest.Value = v;
            });
        }

        /// <summary>
        /// Whole decibels, e.g. -42.4 shows as "-42 dB".
        /// </summary>
        private static string GateText(float v) { return v.ToString("0") + " dB"; }

        // ----- widgets

        private void Header(Transform parent, string text)
        {
            var t = NewText(parent, text, 20f, Gold, TextAlignmentOptions.Left);
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 34f; le.preferredHeight = 34f;
        }

        /// <summary>
        /// Notes switch wrapping back on, overriding NewText's no-wrap default, and get a fixed
        /// 38-pixel height.
        /// </summary>
        private void Note(Transform parent, string text)
        {
            var t = NewText(parent, text, 13f, Dim, TextAlignmentOptions.TopLeft);
            t.textWrappingMode = TextWrappingModes.Normal;
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.minHeight = 38f; le.preferredHeight = 38f;
        }

        /// <summary>
        /// One horizontal row with a fixed-width label; callers append their control and any value
        /// text after it.
        /// </summary>
        private RectTransform Row(Transform parent, string label, out TMP_Text labelText)
        {
            var row = NewRect("Row", parent);
            var le = row.gameObject.AddComponent<LayoutElement>();
            le.minHeight = RowHeight; le.preferredHeight = RowHeight;
            var hlg = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = 12f;
            hlg.childForceExpandHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childControlHeight = true;
            hlg.childControlWidth = true;
            hlg.childAlignment = TextAnchor.MiddleLeft;

            labelText = NewText(row, label, 16f, Dim, TextAlignmentOptions.Left);
            var ll = labelText.gameObject.AddComponent<LayoutElement>();
            ll.minWidth = LabelWidth; ll.preferredWidth = LabelWidth; ll.flexibleWidth = 0f;
            return row;
        }

        /// <summary>
        /// The slider takes all spare width, while the value readout keeps a fixed width on the
        /// right.
        /// </summary>
        private Slider SliderRow(Transform parent, string label, float min, float max, float value,
            out TMP_Text valueText, Action<float> onChanged)
        {
            var row = Row(parent, label, out _);

            var slider = NewSlider(row, min, max, value);
            var sle = slider.gameObject.AddComponent<LayoutElement>();
            sle.flexibleWidth = 1f; sle.minHeight = 18f;

            valueText = NewText(row, "", 15f, Gold, TextAlignmentOptions.Right);
            var vle = valueText.gameObject.AddComponent<LayoutElement>();
            vle.minWidth = ValueWidth; vle.preferredWidth = ValueWidth; vle.flexibleWidth = 0f;

            slider.onValueChanged.AddListener(v => onChanged(v));
            return slider;
        }

        /// <summary>
        /// Returns the button's own text, not the row label, so click handlers can rewrite it to
        /// show the current state.
        /// </summary>
        private TMP_Text ButtonRow(Transform parent, string label, string buttonText, Action onClick)
        {
            var row = Row(parent, label, out _);

            var go = new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(row, false);
            var img = go.GetComponent<Image>();
            img.color = Track;
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = 220f; le.preferredWidth = 220f; le.flexibleWidth = 0f;

            var tText = NewText(rt, buttonText, 15f, Gold, TextAlignmentOptions.Center);
            var tr = (RectTransform)tText.transform;
            // Stretches the text across the whole button so it stays centred whatever size the
            // layout gives it.
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = tr.offsetMax = Vector2.zero;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => onClick());
            return tText;
        }

        /// <summary>
        /// The checkmark image is inset 18 percent on each side of the box; as the toggle's
        /// graphic, Unity shows or hides it with isOn.
        /// </summary>
        private Toggle ToggleRow(Transform parent, string label, bool value, Action<bool> onChanged)
        {
            var row = Row(parent, label, out _);

            var go = new GameObject("Toggle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Toggle));
            var rt = (RectTransform)go.transform;
            rt.SetParent(row, false);
            var bg = go.GetComponent<Image>();
            bg.color = Track;
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = 26f; le.preferredWidth = 26f; le.flexibleWidth = 0f;

            var check = new GameObject("Check", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var cr = (RectTransform)check.transform;
            cr.SetParent(rt, false);
            cr.anchorMin = new Vector2(0.18f, 0.18f); cr.anchorMax = new Vector2(0.82f, 0.82f);
            cr.offsetMin = cr.offsetMax = Vector2.zero;
            var ci = check.GetComponent<Image>();
            ci.color = GateOpenCol;

            var toggle = go.GetComponent<Toggle>();
            toggle.targetGraphic = bg;
            toggle.graphic = ci;
            toggle.isOn = value;
            toggle.onValueChanged.AddListener(v => onChanged(v));
            return toggle;
        }

        /// <summary>
        /// Stores the track, fill and marker in fields so Update can move them every frame.
        /// </summary>
        private void MeterRow(Transform parent, string label)
        {
            var row = Row(parent, label, out _);

            _meterTrack = NewRect("Track", row);
            var tle = _meterTrack.gameObject.AddComponent<LayoutElement>();
            tle.flexibleWidth = 1f; tle.minHeight = 18f; tle.preferredHeight = 18f;
            var tImg = _meterTrack.gameObject.AddComponent<Image>();
            tImg.color = Track;
            tImg.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var fr = (RectTransform)fillGo.transform;
            fr.SetParent(_meterTrack, false);
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = fr.offsetMax = Vector2.zero;
            _meterFill = fillGo.GetComponent<Image>();
            _meterFill.color = GateShutCol;
            _meterFill.raycastTarget = false;
            // A Filled image only clips by fillAmount when it has a sprite, hence the shared white
            // sprite.
            _meterFill.sprite = WhiteSprite();
            _meterFill.type = Image.Type.Filled;
            _meterFill.fillMethod = Image.FillMethod.Horizontal;
            _meterFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _meterFill.fillAmount = 0f;

            var markGo = new GameObject("Gate", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var mr = (RectTransform)markGo.transform;
            mr.SetParent(_meterTrack, false);
            // Anchored at the left edge's vertical centre, so anchoredPosition.x measures straight
            // from the track's left edge.
            mr.anchorMin = mr.anchorMax = new Vector2(0f, 0.5f);
            mr.pivot = new Vector2(0.5f, 0.5f);
            // Two pixels wide and 26 tall, so it stands out above and below the 18-pixel track.
            mr.sizeDelta = new Vector2(2f, 26f);
            _meterMarker = markGo.GetComponent<Image>();
            _meterMarker.color = Danger;
            _meterMarker.raycastTarget = false;

            var vText = NewText(row, "", 15f, Dim, TextAlignmentOptions.Right);
            var vle = vText.gameObject.AddComponent<LayoutElement>();
            vle.minWidth = ValueWidth; vle.preferredWidth = ValueWidth; vle.flexibleWidth = 0f;
        }

        // ----- primitives

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Parenting with worldPositionStays false keeps local coordinates, so anchors and
            // offsets apply relative to the parent.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        private TMP_Text NewText(Transform parent, string text, float size, Color color, TextAlignmentOptions align)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // With no game font found, TextMeshPro's default font stays in place.
            if (_font != null) t.font = _font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            // Text never takes raycasts, so labels laid over buttons do not swallow clicks.
            t.raycastTarget = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        /// <summary>
        /// Builds the standard Unity slider hierarchy by hand: background, fill area with fill, and
        /// handle area with handle.
        /// </summary>
        private static Slider NewSlider(Transform parent, float min, float max, float value)
        {
            var go = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);

            var bg = new GameObject("Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var brt = (RectTransform)bg.transform;
            brt.SetParent(rt, false);
            // Background and fill occupy the middle band, from 28 to 72 percent of the slider's
            // height.
            brt.anchorMin = new Vector2(0f, 0.28f); brt.anchorMax = new Vector2(1f, 0.72f);
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            var bgImg = bg.GetComponent<Image>();
            bgImg.color = Track;

            var fillArea = NewRect("FillArea", rt);
            fillArea.anchorMin = new Vector2(0f, 0.28f); fillArea.anchorMax = new Vector2(1f, 0.72f);
            fillArea.offsetMin = fillArea.offsetMax = Vector2.zero;
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var frt = (RectTransform)fill.transform;
            frt.SetParent(fillArea, false);
            frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one;
            frt.offsetMin = frt.offsetMax = Vector2.zero;
            var fillImg = fill.GetComponent<Image>();
            fillImg.color = Accent;

            var handleArea = NewRect("HandleArea", rt);
            handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one;
            handleArea.offsetMin = handleArea.offsetMax = Vector2.zero;
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var hrt = (RectTransform)handle.transform;
            hrt.SetParent(handleArea, false);
            hrt.sizeDelta = new Vector2(12f, 20f);
            var hImg = handle.GetComponent<Image>();
            hImg.color = Gold;

            var slider = go.GetComponent<Slider>();
            slider.direction = Slider.Direction.LeftToRight;
            slider.fillRect = frt;
            slider.handleRect = hrt;
            slider.targetGraphic = hImg;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = false;
            // Set after min and max, because Slider clamps to its current range and would
            // otherwise clamp against the default 0 to 1.
            slider.value = Mathf.Clamp(value, min, max);
            return slider;
        }

        private static Sprite WhiteSprite()
        {
            if (_white == null)
            {
                var tex = Texture2D.whiteTexture;
                _white = Sprite.Create(tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
            }
            return _white;
        }

        /// <summary>
        /// Prefers a font already used under the settings screen, including inactive objects, then
        /// any loaded TextMeshPro font asset, and returns null if neither exists.
        /// </summary>
        private static TMP_FontAsset FindGameFont()
        {
            var s = Settings.instance;
            if (s != null)
            {
                foreach (var t in s.GetComponentsInChildren<TMP_Text>(true))
                    if (t != null && t.font != null) return t.font;
            }
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null) return f;
            return null;
        }
    }
}
