using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProximityVoice
{
    // Adds a "Voice" tab beside the built-in settings tabs. The tab is added to the live settings UI
    // when SetAvailableTabs runs, by copying an existing tab button and page layout.
    [HarmonyPatch(typeof(Settings), "SetAvailableTabs")]
    internal static class SettingsTabInjector
    {
        private const string TabName = "PV_VoiceTab";

        private static void Prefix(Settings __instance)
        {
            // SetAvailableTabs can run more than once; the name check in Inject prevents a second
            // copy.
            try { Inject(__instance); }
            // One try/catch around the lot: an exception here leaves the injection half-done, and the
            // build differences between versions can throw.
            catch (System.Exception e) { Plugin.Log.LogError("Could not add the Voice settings tab: " + e); }
        }

        private static void Inject(Settings settings)
        {
            if (settings == null) return;

            TabHandler handler = settings.GetComponentInChildren<TabHandler>();
            if (handler == null)
            {
                Plugin.Log.LogWarning("Voice tab: no TabHandler in the settings menu.");
                return;
            }
            if (handler.m_tabs == null || handler.m_tabs.Count == 0)
            {
                Plugin.Log.LogWarning("Voice tab: the settings menu has no tabs to copy.");
                return;
            }
            // Already injected (or an Instantiate clone that kept the fields).
            foreach (TabHandler.Tab tab in handler.m_tabs)
            {
                // The tab button's name is the marker that the Voice tab is already present.
                if (tab != null && tab.m_button != null && tab.m_button.name == TabName) return;
            }

            Button donorButton = null;
            RectTransform donorPage = null;
            foreach (TabHandler.Tab tab in handler.m_tabs)
            {
                if (tab == null) continue;
                // Picks the last tab's button but the first tab's page, so each donor is chosen
                // independently.
                if (tab.m_button != null) donorButton = tab.m_button;
                if (tab.m_page != null && donorPage == null) donorPage = tab.m_page;
            }
            if (donorButton == null || donorPage == null)
            {
                Plugin.Log.LogWarning("Voice tab: no usable tab to copy (button=" + (donorButton != null) + ", page=" + (donorPage != null) + ").");
                return;
            }

            // --- Tab button: a real Button of the real style, sitting with the other tab buttons.
            Button btn = UnityEngine.Object.Instantiate(donorButton, donorButton.transform.parent);
            btn.name = TabName;
            btn.transform.SetAsLastSibling();
            // Clears the donor's click listeners so pressing Voice does not also fire the copied
            // tab's action.
            btn.onClick.RemoveAllListeners();
            SetLabel(btn.gameObject, "Voice");
            Transform keyHint = btn.transform.Find("KeyHint");
            if (keyHint != null) keyHint.gameObject.SetActive(false); // the donor's key hint does not apply to this tab

            // --- Tab page: a panel of the same size placed where the donor page sits (tabs occupy the same rectangle).
            GameObject pageObj = new GameObject("PV_VoicePage", typeof(RectTransform));
            RectTransform page = (RectTransform)pageObj.transform;
            // worldPositionStays false keeps the copied anchors and offsets relative to the new
            // parent.
            page.SetParent(donorPage.parent, false);
            page.anchorMin = donorPage.anchorMin;
            page.anchorMax = donorPage.anchorMax;
            page.pivot = donorPage.pivot;
            page.offsetMin = donorPage.offsetMin;
            page.offsetMax = donorPage.offsetMax;
            page.localScale = Vector3.one;
            pageObj.AddComponent<VoiceSettingsTab>();
            pageObj.SetActive(false); // shown when the tab is selected

            // Registering the tab with the handler is what lets it toggle the page; m_default
            // false keeps another tab opening first.
            handler.m_tabs.Add(new TabHandler.Tab { m_button = btn, m_page = page, m_default = false, m_onClick = new UnityEngine.Events.UnityEvent() });
            Plugin.Log.LogInfo("Voice settings tab added (" + handler.m_tabs.Count + " tabs).");
        }

        private static void SetLabel(GameObject button, string text)
        {
            foreach (TMP_Text t in button.GetComponentsInChildren<TMP_Text>(true))
                if (t != null) t.text = text;
            foreach (Text t in button.GetComponentsInChildren<Text>(true))
                if (t != null) t.text = text;
            // Localized labels re-set their language-file string whenever the text is touched
            // (Localize.SetText sets text on OnEnable), which would undo the label above. Drop any
            // localizer component on the button.
            foreach (Component c in button.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "Localize") UnityEngine.Object.DestroyImmediate(c);
        }
    }
}
