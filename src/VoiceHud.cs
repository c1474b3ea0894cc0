using UnityEngine;
using UnityEngine.UI;

namespace ProximityVoice;

// The in-game overlay: the screen-corner mic indicator, the calibration / gain
// meter panels and the push-to-talk rebind prompt. All of it is built in code -
// there is no asset bundle to carry - as sprites generated at run time and a
// canvas of RectTransforms. Everything draws far above the HUD layer (sort 1000).
public class VoiceHud : MonoBehaviour
{
    // A speaker glyph on a 26x18 canvas: a cone body with three sound waves,
    // each lighting up as we talk louder. Body and waves are white; the waves
    // fade in by alpha as the level rises.
    private const int W = 26, H = 18;
    /// <summary>
    /// Wave k's arc is drawn where the distance from the mouth point (x=2, y=8.5) is within 0.9px
    /// of this radius, so 17 plus 0.9 has to stay inside the 26px canvas width.
    /// </summary>
    private static readonly float[] WaveRadius = { 11f, 14f, 17f };   // wavefront distance from the cone's centre
    private static readonly float[] WaveHalf = { 2.5f, 4.5f, 7f };    // half of each arc's opening, in pixels
    /// <summary>
    /// Level at which each wave starts to light, in order; each then reaches full alpha 0.15
    /// further up, e.g. wave 1 is half lit at 0.33 + 0.075 = 0.405.
    /// </summary>
    private static readonly float[] WaveThreshold = { 0.06f, 0.33f, 0.62f };

    private static readonly Color Gold = new(0.96f, 0.85f, 0.5f);
    private static readonly Color GreenLvl = new(0.3f, 0.95f, 0.4f, 0.95f);
    private static readonly Color GreyLvl = new(0.6f, 0.6f, 0.6f, 0.85f);
    private static readonly Color Red = new(1f, 0.32f, 0.32f, 1f);
    private static readonly Color Blue = new(0.4f, 0.7f, 1f, 0.95f);

    private static Sprite _bodySprite;   // mouth + cone
    private static Sprite[] _waveSprites;
    private static Sprite _whiteSprite;  // 1x1 white base for the meter bars
    private static Sprite _glyphSprite;  // the whole speaker, for HUD buttons and markers
    private static Sprite _panelSprite;
    private static Font _font;

    private RectTransform _overlayRoot;
    private RectTransform _micRoot;
    private Image _micBody;
    private Image[] _micWaves;
    private MeterPanel _gainPanel, _calPanel;
    private GameObject _rebindPanel;

    // state pushed in by Plugin
    private bool _micVisible, _micGate, _calOpen, _calGate, _gainOpen, _gainGate, _rebindOpen;
    private float _micLvl, _calDb, _calThr, _gainDb, _gainVal;

    public static VoiceHud Instance { get; private set; }

    private void Awake()
    {
        // The last VoiceHud to wake becomes Instance; OnDestroy only clears it if it still points
        // here.
        Instance = this;
        var go = new GameObject("ProximityVoice_Overlay");
        go.transform.SetParent(transform, false);
        var c = go.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sort order of 1000 keeps this canvas above canvases with a lower order.
        c.sortingOrder = 1000;
        var scaler = go.AddComponent<CanvasScaler>();
        // Constant pixel size means panel sizes and HudScale are in screen pixels and do not
        // follow the screen resolution.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
        _overlayRoot = (RectTransform)go.transform;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void SetMicVisible(bool on) => _micVisible = on;

    public void SetMicLevel(float level, bool gateOpen)
    {
        _micLvl = level;
        _micGate = gateOpen;
    }

    public void SetCalibration(bool open, float db, float thresholdDb, bool gateOpen)
    {
        _calOpen = open;
        _calDb = db;
        _calThr = thresholdDb;
        _calGate = gateOpen;
    }

    public void SetGain(bool open, float db, float micGain, bool gateOpen)
    {
        _gainOpen = open;
        _gainDb = db;
        _gainVal = micGain;
        _gainGate = gateOpen;
    }

    public void SetRebind(bool open) => _rebindOpen = open;

    private void LateUpdate()
    {
        // Everything is hidden while there is no local player, so none of the panels shows outside
        // a game.
        bool inGame = Player.m_localPlayer != null;

        // Mic indicator: only meaningful while we have a microphone open.
        EnsureMicIndicator();
        if (_micRoot != null)
        {
            bool showMic = inGame && _micVisible && !_rebindOpen && VoiceConfig.ScreenIndicator.Value;
            _micRoot.gameObject.SetActive(showMic);
            if (showMic)
            {
                // Waves light up only while the gate is open. The multiplier
                // makes normal levels span the whole range of shades.
                float amt = _micGate ? Mathf.Clamp01(_micLvl * 4f) : 0f;
                for (int i = 0; i < _micWaves.Length; i++)
                {
                    // Each wave ramps from transparent to opaque over 0.15 of the amount above its
                    // threshold, so the waves come on one after another rather than blinking.
                    float a = Mathf.Clamp01((amt - WaveThreshold[i]) / 0.15f);
                    _micWaves[i].color = new Color(1f, 1f, 1f, a);
                }
            }
        }

        // Rebind prompt - shown on its own while waiting for a key
        bool showRebind = inGame && _rebindOpen;
        // The rebind prompt takes over the screen: calibration and gain both hide while it is
        // open.
        bool showCal = inGame && _calOpen && !_rebindOpen;
        bool showGain = inGame && _gainOpen && !_rebindOpen;

        if (showRebind) EnsureRebindPanel();
        if (_rebindPanel != null) _rebindPanel.SetActive(showRebind);

        if (showCal || showGain) EnsureMeterPanels();

        // Calibration panel: level meter with the voice-activation threshold marked
        if (_calPanel != null)
        {
            _calPanel.root.SetActive(showCal);
            if (showCal)
            {
                // The meter spans -40 dB to 0 dB; a level of -20 dB fills half of it, and anything
                // below -40 or above 0 is pinned to an end.
                float lvlFrac = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MeterFloorDb, 0f, _calDb));
                float thrFrac = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MeterFloorDb, 0f, _calThr));
                _calPanel.fill.fillAmount = lvlFrac;
                _calPanel.fill.color = _calGate ? GreenLvl : GreyLvl;
                SetMarker(_calPanel, thrFrac);
                _calPanel.marker.color = Red;
                // The text shows the configured gate from VoiceConfig, while the marker is placed
                // from the threshold passed into SetCalibration.
                _calPanel.info.text = $"Level {_calDb:0.0} dB   ·   Gate {VoiceConfig.NoiseGate.Value:0} dB   ·   [ ] / scroll";
            }
        }

        // Gain panel: amplifier setting with the input level as a reference bar
        if (_gainPanel != null)
        {
            _gainPanel.root.SetActive(showGain);
            if (showGain)
            {
                // The gain bar spans 0.1x to 3.0x, so a gain of 1.0x fills about 31% of it.
                float gainFrac = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MicGainMin, VoiceConfig.MicGainMax, _gainVal));
                float levelFrac = Mathf.Clamp01(Mathf.InverseLerp(VoiceConfig.MeterFloorDb, 0f, _gainDb));
                _gainPanel.fill.fillAmount = gainFrac;
                _gainPanel.fill.color = Blue;
                SetMarker(_gainPanel, levelFrac);
                _gainPanel.marker.color = _gainGate ? GreenLvl : GreyLvl;
                _gainPanel.info.text = $"Gain {_gainVal:0.0}x   ·   Level {_gainDb:0.0} dB   ·   scroll / Up Down";
            }
        }
    }

    private static void SetMarker(MeterPanel p, float frac)
    {
        // The marker is anchored to the track's left edge, so frac 0 is the left end and frac 1 is
        // one full track width to the right.
        p.marker.rectTransform.anchoredPosition = new Vector2(p.track.sizeDelta.x * frac, 0f);
    }

    private void EnsureMicIndicator()
    {
        if (_micRoot != null) return;
        EnsureSprites();

        // Clamped so that a zero or negative scale still gives a visible icon at least 10% of its
        // base size.
        float s = Mathf.Max(0.1f, VoiceConfig.HudScale.Value);
        Vector2 sz = new Vector2(W * s, H * s);
        _micRoot = NewRect("ProximityVoice_Mic", _overlayRoot, sz);
        // Anchored at the middle of the left screen edge, so HudOffsetY moves the icon up or down
        // from mid-height.
        _micRoot.anchorMax = _micRoot.anchorMin = new Vector2(0f, 0.5f);
        _micRoot.pivot = new Vector2(0f, 0.5f);
        _micRoot.anchoredPosition = new Vector2(VoiceConfig.HudX.Value, VoiceConfig.HudOffsetY.Value);

        _micBody = NewFill("Body", _micRoot, _bodySprite, new Color(1f, 1f, 1f, 0.95f));
        _micWaves = new Image[_waveSprites.Length];
        for (int i = 0; i < _waveSprites.Length; i++)
            _micWaves[i] = NewFill($"Wave{i}", _micRoot, _waveSprites[i], new Color(1f, 1f, 1f, 0f));
        _micRoot.gameObject.SetActive(false);
    }

    private void EnsureMeterPanels()
    {
        // Both panels are built together and both sit at the centre of the screen; only one shows
        // at a time because the caller's open flags decide which.
        if (_gainPanel != null && _calPanel != null) return;
        // Must come first: it makes the white sprite and the font that the bars and labels below
        // use.
        EnsurePanelSprite();
        _calPanel = BuildMeterPanel("Mic Calibration", 0f);
        _gainPanel = BuildMeterPanel("Mic Gain", 0f);
    }

    private void EnsureRebindPanel()
    {
        if (_rebindPanel != null) return;
        EnsurePanelSprite();
        var panel = NewRect("RebindPanel", _overlayRoot, new Vector2(560f, 150f));
        panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;
        AddBackground(panel);

        var title = NewText("Main", panel, 22, TextAnchor.MiddleCenter, Gold, new Vector2(512f, 30f));
        // Text rects are anchored and pivoted at the panel's top edge (see NewText), so negative Y
        // moves them down from the top.
        title.rectTransform.anchoredPosition = new Vector2(0f, -54f);
        title.text = "Set a new Push-to-Talk key";

        var hint = NewText("Sub", panel, 15, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.78f), new Vector2(512f, 22f));
        hint.rectTransform.anchoredPosition = new Vector2(0f, -90f);
        hint.text = "Press the key or mouse button you want to talk with   ·   Esc to cancel";

        panel.gameObject.SetActive(false);
        _rebindPanel = panel.gameObject;
    }

    private MeterPanel BuildMeterPanel(string title, float centreY)
    {
        var mp = new MeterPanel();
        var panel = NewRect("Panel", _overlayRoot, new Vector2(460f, 116f));
        panel.anchorMax = panel.anchorMin = new Vector2(0.5f, 0.5f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = new Vector2(0f, centreY);
        AddBackground(panel);
        mp.root = panel.gameObject;

        mp.title = NewText("Title", panel, 16, TextAnchor.MiddleLeft, Gold, new Vector2(424f, 22f));
        mp.title.rectTransform.anchoredPosition = new Vector2(0f, -28f);
        mp.title.text = title;

        // track, with a marker
        float trackW = 424f;
        mp.track = NewRect("Track", panel, new Vector2(trackW, 18f));
        mp.track.anchorMax = mp.track.anchorMin = new Vector2(0.5f, 1f);
        mp.track.pivot = new Vector2(0.5f, 1f);
        mp.track.anchoredPosition = new Vector2(0f, -58f);
        var trackImg = mp.track.gameObject.AddComponent<Image>();
        trackImg.sprite = _whiteSprite;
        trackImg.color = new Color(1f, 1f, 1f, 0.14f);
        trackImg.raycastTarget = false;

        mp.fill = NewFill("Fill", mp.track, _whiteSprite, GreenLvl);
        // Filled mode clips the sprite from the left by fillAmount, so the bar grows without any
        // resizing.
        mp.fill.type = Image.Type.Filled;
        mp.fill.fillMethod = Image.FillMethod.Horizontal;
        mp.fill.fillOrigin = (int)Image.OriginHorizontal.Left;
        mp.fill.fillAmount = 0f;

        var markerRt = NewRect("Marker", mp.track, new Vector2(2f, 26f));
        // Anchored at the track's left middle so that SetMarker's X offset is measured from the
        // left end.
        markerRt.anchorMax = markerRt.anchorMin = new Vector2(0f, 0.5f);
        markerRt.pivot = new Vector2(0.5f, 0.5f);
        mp.marker = markerRt.gameObject.AddComponent<Image>();
        mp.marker.sprite = _whiteSprite;
        mp.marker.raycastTarget = false;

        mp.info = NewText("Info", panel, 13, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.92f), new Vector2(424f, 20f));
        mp.info.rectTransform.anchoredPosition = new Vector2(0f, -90f);

        panel.gameObject.SetActive(false);
        return mp;
    }

    private static RectTransform NewRect(string name, Transform parent, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    private static Image NewFill(string name, Transform parent, Sprite sprite, Color color)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    private static Text NewText(string name, Transform parent, int fontSize, TextAnchor anchor, Color color, Vector2 size)
    {
        var rt = NewRect(name, parent, size);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);

        var t = rt.gameObject.AddComponent<Text>();
        t.alignment = anchor;
        t.fontSize = fontSize;
        t.font = _font;
        t.color = color;
        t.raycastTarget = false;
        // Overflow keeps long info lines on a single line instead of wrapping them inside the
        // fixed-size rect.
        t.horizontalOverflow = HorizontalWrapMode.Overflow;
        t.verticalOverflow = VerticalWrapMode.Overflow;

        var outline = rt.gameObject.AddComponent<Outline>();
        outline.effectColor = Color.black;
        outline.effectDistance = new Vector2(1f, -1f);
        return t;
    }

    private static void AddBackground(RectTransform panel)
    {
        var img = panel.gameObject.AddComponent<Image>();
        img.raycastTarget = false;
        // Falls back to a flat dark box when no sliced sprite can be taken from the game.
        if (_panelSprite != null)
        {
            img.sprite = _panelSprite;
            img.type = Image.Type.Sliced;
            img.color = Color.white;
        }
        else
        {
            img.sprite = _whiteSprite;
            img.color = new Color(0.06f, 0.06f, 0.07f, 0.92f);
        }
    }

    private static void EnsurePanelSprite()
    {
        // Only assigned when no font is held yet, so a failed lookup is retried the next time this
        // runs.
        _font ??= FindGameFont();

        if (_whiteSprite == null)
        {
            var white = Texture2D.whiteTexture;
            _whiteSprite = Sprite.Create(white, new Rect(0f, 0f, white.width, white.height), new Vector2(0.5f, 0.5f));
        }

        _panelSprite ??= FindSignCardSprite();
    }

    // A UI font the game ships. Prefer one already loaded by the game, by name;
    // otherwise fall back to an installed OS font / Unity built-in.
    private static Font FindGameFont()
    {
        Font any = null;
        foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (f == null) continue;
            // A font with this exact name is preferred; otherwise the first non-null font that is
            // loaded is used.
            if (f.name == "AveriaSerifLibre-Bold") return f;
            any ??= f;
        }
        if (any != null) return any;

        // Nothing was loaded yet: any installed OS font renders.
        var os = FirstInstalledFont("Arial", "Liberation Sans", "DejaVu Sans", "Noto Sans");
        if (os != null) return os;

        var builtin = FirstBuiltinFont("LegacyRuntime.ttf", "Arial.ttf");
        if (builtin != null) return builtin;

        Plugin.Log.LogWarning("No usable font found; overlay text will be invisible.");
        return null;
    }

    private static Font FirstInstalledFont(params string[] names)
    {
        string[] installed;
        // If the installed-font list can't be read, installed stays null and every listed name is
        // still tried directly.
        try { installed = Font.GetOSInstalledFontNames(); }
        catch { installed = null; }

        foreach (var name in names)
        {
            if (installed != null && System.Array.IndexOf(installed, name) < 0)
                continue;
            // 28 is the base point size of the dynamic font; the Text components set the real
            // size.
            var f = Font.CreateDynamicFontFromOSFont(name, 28);
            if (f != null) return f;
        }

        // None of the usual faces: take whatever the machine has
        if (installed != null)
            foreach (var name in installed)
            {
                var f = Font.CreateDynamicFontFromOSFont(name, 28);
                if (f != null) return f;
            }
        return null;
    }

    private static Font FirstBuiltinFont(params string[] names)
    {
        foreach (var n in names)
        {
            try
            {
                var f = Resources.GetBuiltinResource<Font>(n);
                if (f != null) return f;
            }
            catch { /* not available in this Unity build */ }
        }
        return null;
    }

    // A rounded parchment card sprite, lifted from one of the game's own
    // text inputs. Only a sprite with border widths is taken, so it slices cleanly.
    private static Sprite FindSignCardSprite()
    {
        foreach (var ti in Resources.FindObjectsOfTypeAll<TextInput>())
        {
            if (ti == null || ti.m_panel == null) continue;
            foreach (var img in ti.m_panel.GetComponentsInChildren<Image>(true))
            {
                // A nonzero border is needed for Sliced mode to stretch the card without
                // distorting its corners.
                if (img != null && img.sprite != null && img.sprite.border != Vector4.zero)
                    return img.sprite;
            }
        }
        return null;
    }

    private static void EnsureSprites()
    {
        // All the speaker sprites are built together, so a body sprite means the wave sprites
        // exist too.
        if (_bodySprite != null) return;
        _bodySprite = ToSprite(Build(IsBody));
        _waveSprites = new Sprite[WaveRadius.Length];
        for (int k = 0; k < _waveSprites.Length; k++)
        {
            // A copy for each iteration, so that each lambda captures its own wave index.
            int wave = k;
            _waveSprites[k] = ToSprite(Build((x, y) => IsWave(x, y, wave)));
        }
    }

    private static Sprite ToSprite(Texture2D tex) =>
        Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f));

    // The whole speaker in one texture: use it as a button's artwork or as a
    // mic marker.
    public static Sprite SpeakerGlyph()
    {
        _glyphSprite ??= ToSprite(Build((x, y) => IsBody(x, y) || IsWave(x, y, 0) || IsWave(x, y, 1) || IsWave(x, y, 2)));
        return _glyphSprite;
    }

    // --- speaker geometry --------------------------------------------------

    // The cone: a narrow port leading into a taper that flares out to the
    // right, centred vertically on the canvas.
    private static bool IsBody(int x, int y)
    {
        // y=8.5 is the vertical centre of the 18-row canvas, so the shape is symmetric about rows
        // 8 and 9.
        if (x >= 2 && x <= 4 && Mathf.Abs(y - 8.5f) <= 3f) return true;   // the emitter port
        if (x >= 4 && x <= 9)
        {
            // At x=9 the half height is 2.5 + 5 × 1.1 = 8, which spans the full canvas height.
            float half = 2.5f + (x - 4) * 1.1f;      // flares out to 8px at the tip
            if (Mathf.Abs(y - 8.5f) <= half) return true;
        }
        return false;
    }

    // A wave is one wavefront of the sound, drawn as an arc centred on the
    // mouth: an annulus of radius WaveRadius and width ~1.8px, cut down to
    // WaveHalf pixels above and below the axis.
    private static bool IsWave(int x, int y, int k)
    {
        // Keeps the waves to the right of the cone, which ends at x=9, so no arc pixel overlaps
        // the body.
        if (x < 10) return false;                    // the wave side of the canvas
        float dx = x - 2f;                           // wavefront centre: the mouth
        float dy = y - 8.5f;
        if (dx <= 0f || Mathf.Abs(dy) > WaveHalf[k]) return false;
        float r = Mathf.Sqrt(dx * dx + dy * dy);
        return Mathf.Abs(r - WaveRadius[k]) <= 0.9f;
    }

    private static Texture2D Build(System.Func<int, int, bool> on)
    {
        // Point filtering keeps the pixel-art edges sharp when the icon is scaled up by HudScale.
        var tex = new Texture2D(W, H, TextureFormat.ARGB32, false) { filterMode = FilterMode.Point };
        var px = new Color[W * H];
        var clear = new Color(1f, 1f, 1f, 0f);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                px[y * W + x] = on(x, y) ? Color.white : clear;
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }

    private class MeterPanel
    {
        public GameObject root;
        public Text title, info;
        public Image fill, marker;
        public RectTransform track;
    }
}
