using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ProximityVoice
{
    // Lightweight speech indicators hovering above players who are talking, so you can spot who is
    // speaking at a glance. An icon lights up while a player is pinged as talking and then fades out
    // after a short silence. Purely local visuals.
    public sealed class SpeakingIcons : MonoBehaviour
    {
        private const float SilenceTimeout = 0.35f; // seconds of packet silence before the icon fades out
        private const float FadeRate = 6f;          // icon alpha units (0..1) per second

        private const float BaseSize = 34f;         // icon size (canvas units) at scale 1; multiplied by HeadIconScale
        private const float PulseDepth = 0.25f;     // max +/- scale wobble at full level
        // Warm golden yellow.
        private static readonly Color Tint = new Color(0.96f, 0.85f, 0.5f, 1f);

        /// <summary>
        /// Static so Ping can be called from anywhere without a reference to the component
        /// instance.
        /// </summary>
        private static readonly Dictionary<long, Entry> Entries = new Dictionary<long, Entry>();
        private static readonly List<long> Stale = new List<long>();

        private RectTransform _canvasRect;
        private Camera _uiCamera;

        // Records that a speaker is talking, with its current level.
        public static void Ping(long speakerId, float level)
        {
            // Disabled icons record nothing, so no entries build up while the option is off.
            if (!VoiceConfig.HeadIcon.Value) return;
            Entry e;
            if (!Entries.TryGetValue(speakerId, out e))
            {
                e = new Entry();
                Entries[speakerId] = e;
            }
            e.LastPing = Time.unscaledTime;
            e.Level = Mathf.Clamp01(level);
        }

        public static void Clear()
        {
            foreach (var e in Entries.Values)
                if (e.Root != null) Destroy(e.Root);
            Entries.Clear();
        }

        private void OnDestroy()
        {
            Clear();
        }

        private void LateUpdate()
        {
            // Nothing to draw or fade, so the canvas and camera are not looked up at all.
            if (Entries.Count == 0) return;
            if (!VoiceConfig.HeadIcon.Value || Player.m_localPlayer == null || Hud.IsUserHidden())
            {
                // Icons are off / no local player / the HUD is hidden:
                // wipe any leftover fading icon so none freeze on screen.
                Clear();
                return;
            }

            var cam = Utils.GetMainCamera();
            if (cam == null || !EnsureCanvas())
            {
                HideAll();
                return;
            }

            float now = Time.unscaledTime;
            Stale.Clear();
            Vector2 local;
            foreach (var kv in Entries)
            {
                Entry e = kv.Value;
                bool talking = now - e.LastPing <= SilenceTimeout;
                // At 6 units per second a full fade in or out takes about 0.17 s.
                e.Shown = Mathf.MoveTowards(e.Shown, talking ? 1f : 0f, FadeRate * Time.unscaledDeltaTime);
                // Entries are removed after the loop, since the dictionary cannot be changed
                // during enumeration.
                if (e.Shown <= 0.001f && !talking)
                {
                    Stale.Add(kv.Key);
                    continue;
                }

                Player speaker = ResolveSpeaker(kv.Key, e, now);
                if (speaker == null) { Hide(e); continue; }

                Vector3 worldPos = speaker.GetHeadPoint() + Vector3.up * VoiceConfig.HeadIconHeight.Value;
                Vector3 screen = cam.WorldToScreenPoint(worldPos);
                // Negative depth means the point is behind the camera, where the projected screen
                // position is mirrored.
                if (screen.z <= 0f) { Hide(e); continue; } // behind the camera

                EnsureIcon(e);
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, screen, _uiCamera, out local))
                { Hide(e); continue; }

                e.Root.SetActive(true);
                e.Rect.anchoredPosition = local;
                // Level 0 gives 0.75x the configured scale and level 1 gives 1.25x, centred on 1x
                // at level 0.5.
                float scale = VoiceConfig.HeadIconScale.Value * (0.75f + 2f * PulseDepth * e.Level);
                // The 0.01 floor keeps the scale from reaching zero while the icon fades.
                e.Rect.localScale = Vector3.one * Mathf.Max(0.01f, scale * e.Shown);
                e.Icon.color = new Color(Tint.r, Tint.g, Tint.b, e.Shown);
            }

            foreach (long id in Stale)
            {
                Entry e;
                if (Entries.TryGetValue(id, out e) && e.Root != null) Destroy(e.Root);
                Entries.Remove(id);
            }
        }

        private sealed class Entry
        {
            public GameObject Root;
            public Image Icon;
            public RectTransform Rect;
            public Player Speaker;      // resolved player instance (re-resolved if null)
            public float LastPing;
            public float Level;
            public float Shown;
            public float NextResolve;
        }

        // Finds the player whose ZDO is owned by the speaker's session id. Cached per
        // entry and refreshed at most once a second - avoids rescanning every frame.
        private static Player ResolveSpeaker(long speakerId, Entry e, float now)
        {
            // A cached player is reused only until NextResolve; a miss retries at most once a
            // second too.
            if (e.Speaker != null && now < e.NextResolve) return e.Speaker;
            e.NextResolve = now + 1f;
            e.Speaker = null;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                var nv = p.GetComponent<ZNetView>();
                var zdo = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == speakerId)
                {
                    e.Speaker = p;
                    break;
                }
            }
            return e.Speaker;
        }

        private bool EnsureCanvas()
        {
            if (_canvasRect != null) return true;
            var hud = Hud.instance;
            if (hud == null) return false;
            var canvas = hud.GetComponentInParent<Canvas>();
            if (canvas == null) return false;
            canvas = canvas.rootCanvas;
            _canvasRect = canvas.transform as RectTransform;
            // Overlay canvases must pass a null camera to ScreenPointToLocalPointInRectangle.
            _uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            return _canvasRect != null;
        }

        private void EnsureIcon(Entry e)
        {
            if (e.Root != null) return;
            // Created once per entry and reused; starts inactive until positioned.
            e.Root = new GameObject("PV_SpeakingIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            e.Rect = (RectTransform)e.Root.transform;
            e.Rect.SetParent(_canvasRect, false);
            e.Rect.anchorMin = e.Rect.anchorMax = new Vector2(0.5f, 0.5f);
            e.Rect.pivot = new Vector2(0.5f, 0.5f);
            e.Rect.sizeDelta = new Vector2(BaseSize, BaseSize);
            e.Icon = e.Root.GetComponent<Image>();
            e.Icon.sprite = VoiceHud.SpeakerGlyph();
            e.Icon.preserveAspect = true;
            e.Icon.raycastTarget = false;
            e.Root.SetActive(false);
        }

        private static void Hide(Entry e)
        {
            if (e.Root != null && e.Root.activeSelf) e.Root.SetActive(false);
        }

        private static void HideAll()
        {
            foreach (var e in Entries.Values) Hide(e);
        }
    }
}
