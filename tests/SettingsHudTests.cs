/*
 * Checks the mod's Voice settings tab and its on-screen indicators the way a player would see
 * them, inside a hosted test session. Each test reaches the Voice page, or a HUD object found by
 * name, and then clicks buttons, sets sliders and toggles, presses keys or feeds microphone tones
 * into Engine.MicInput. It then advances frames and asserts on config values, labels, colours and
 * positions. Tests that touch the settings screen go through the Settings.instance singleton,
 * which is null after Ok, so the screen must be opened again before its tabs can be read.
 */
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ProximityVoice.Tests;

public class SettingsHudTests : HostTest
{
    // Opens the game's settings screen and selects the Voice tab; returns its page.
    private static RectTransform OpenVoiceTab()
    {
        StartSession();
        // The Voice tab is taken to be the last entry in the tab list, so it must be appended
        // after the built-in tabs; invoking its button is what makes its page the visible one.
        Settings.Open().GetComponentInChildren<TabHandler>().m_tabs.Last().m_button.onClick.Invoke();
        return Settings.instance.GetComponentInChildren<TabHandler>().m_tabs.Last().m_page;
    }

    /// <summary>
    /// Takes the last text component under the row, inactive ones included, so a row whose value
    /// text follows its caption yields the value: a slider's parent row gives "1.0x", not its name.
    /// </summary>
    private static string Label(Component row) => row.GetComponentsInChildren<TMP_Text>(true).Last().text;

    /// <summary>
    /// Searches every loaded object, active or not, and Single throws on zero or several matches,
    /// so each use also asserts that the name is unique.
    /// </summary>
    private static T Named<T>(string name) where T : Component => Resources.FindObjectsOfTypeAll<T>().Single(c => c.name == name);

    [Fact]
    public void VoiceTab_IsAddedOnce_AndShowsItsPage()
    {
        StartSession();
        Settings settings = Settings.Open();
        var tabs = settings.GetComponentInChildren<TabHandler>().m_tabs;
        // Refreshing the tabs a second time must not append the Voice tab again; the count of
        // three checks exactly that.
        settings.SetAvailableTabs();

        Assert.Equal(3, tabs.Count);
        TabHandler.Tab voice = tabs[2];
        Assert.Equal("PV_VoiceTab", voice.m_button.name);
        Assert.Equal("Voice", Label(voice.m_button));
        Assert.Equal("Controls", Label(tabs[1].m_button));
        Assert.False(voice.m_button.transform.Find("KeyHint").gameObject.activeSelf);
        // The Voice page copies the first page's offsets so that it fills the same area as the
        // built-in pages.
        Assert.Equal((tabs[0].m_page.offsetMin, tabs[0].m_page.offsetMax), (voice.m_page.offsetMin, voice.m_page.offsetMax));
        Assert.False(VoiceSettingsTab.IsOpen);

        voice.m_button.onClick.Invoke();

        // Clicking the Voice tab hides both built-in pages and shows only its own.
        Assert.Equal(new[] { false, false, true }, tabs.Select(t => t.m_page.gameObject.activeSelf));
        Assert.True(VoiceSettingsTab.IsOpen);
        Assert.NotNull(voice.m_page.Find("Content"));
    }

    [Fact]
    public void VoiceTab_ControlsWriteTheConfig_AndShowTheirValues()
    {
        RectTransform page = OpenVoiceTab();
        Button[] buttons = page.GetComponentsInChildren<Button>(true);
        Slider[] sliders = page.GetComponentsInChildren<Slider>(true);
        Toggle[] toggles = page.GetComponentsInChildren<Toggle>(true);
        // Initial readouts are the defaults: gain 1.0 shown as "1.0x", gate 15 dB, and volume 1.0
        // shown as "100%".
        Assert.Equal(new[] { "1.0x", "15 dB", "100%" }, sliders.Select(s => Label(s.transform.parent)));

        buttons[0].onClick.Invoke();
        Assert.Equal((MicMode.Toggle, "Toggle"), (VoiceConfig.Mode.Value, Label(buttons[0])));

        // The second button starts key capture, which blocks settings navigation until a key
        // arrives; the K press takes effect on the following frame.
        buttons[1].onClick.Invoke();
        Assert.Equal("press a key...", Label(buttons[1]));
        Assert.True(Settings.instance.NavigationBlocked);
        ZInput.Press(KeyCode.K);
        Engine.Frame();
        Assert.Equal((KeyCode.K, "K", false), (VoiceConfig.PushToTalkKey.Value, Label(buttons[1]), Settings.instance.NavigationBlocked));

        // Escape cancels a capture: the key stays K, the label goes back to "K" and navigation is
        // unblocked.
        buttons[1].onClick.Invoke();
        ZInput.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.Equal((KeyCode.K, "K", false), (VoiceConfig.PushToTalkKey.Value, Label(buttons[1]), Settings.instance.NavigationBlocked));

        sliders[0].value = 1.5f;
        sliders[1].value = 20f;
        // Volume is shown as a whole percentage, so 1.35 reads "135%".
        sliders[2].value = 1.35f;
        Assert.Equal((1.5f, 20f, 1.35f), (VoiceConfig.MicGain.Value, VoiceConfig.NoiseGate.Value, VoiceConfig.Volume.Value));
        Assert.Equal(new[] { "1.5x", "20 dB", "135%" }, sliders.Select(s => Label(s.transform.parent)));

        // Toggles in page order map to HeadIcon and then SelfTest.
        toggles[0].isOn = false;
        toggles[1].isOn = true;
        Assert.Equal((false, true), (VoiceConfig.HeadIcon.Value, VoiceConfig.SelfTest.Value));
    }

    [Fact]
    public void Ok_KeepsTheEditsInTheFile_Back_RestoresThemAndEndsTheKeyCapture()
    {
        RectTransform page = OpenVoiceTab();
        page.GetComponentsInChildren<Button>(true)[0].onClick.Invoke();
        page.GetComponentsInChildren<Slider>(true)[0].value = 2f;
        // Ok closes the screen and writes the file; the gain is stored under the key MicLevel, one
        // "key = value" line per setting.
        Settings.instance.Ok();
        Assert.True(Settings.instance == null);
        Assert.Contains("MicMode = Toggle\n", File.ReadAllText(CfgPath));
        Assert.Contains("MicLevel = 2\n", File.ReadAllText(CfgPath));

        // Settings.instance was cleared by Ok, so the screen is opened again before the second
        // round of edits.
        Settings.Open().GetComponentInChildren<TabHandler>().m_tabs.Last().m_button.onClick.Invoke();
        page = Settings.instance.GetComponentInChildren<TabHandler>().m_tabs.Last().m_page;
        Button[] buttons = page.GetComponentsInChildren<Button>(true);
        buttons[0].onClick.Invoke();
        foreach (Slider s in page.GetComponentsInChildren<Slider>(true)) s.value = 0.5f;
        foreach (Toggle t in page.GetComponentsInChildren<Toggle>(true)) t.isOn = !t.isOn;
        // This starts a key capture that no key press ends, so Back must be the step that ends it.
        buttons[1].onClick.Invoke();
        Settings settings = Settings.instance;
        // Back restores the values Ok last saved: Toggle mode, key U, gain 2, gate 15, volume 1,
        // HeadIcon on and SelfTest off.
        settings.Back();

        Assert.False(settings.NavigationBlocked);
        Assert.Equal((MicMode.Toggle, KeyCode.U, 2f, 15f, 1f), (VoiceConfig.Mode.Value, VoiceConfig.PushToTalkKey.Value,
            VoiceConfig.MicGain.Value, VoiceConfig.NoiseGate.Value, VoiceConfig.Volume.Value));
        Assert.Equal((true, false), (VoiceConfig.HeadIcon.Value, VoiceConfig.SelfTest.Value));
    }

    [Fact]
    public void LevelMeter_CapturesWithVoiceOff_ShowsLevelGateAndThreshold()
    {
        RectTransform page = OpenVoiceTab();
        // A 0.02 tone scaled by the default gain of 10 is 0.2, about -14 dBFS.
        Engine.MicInput = Tone(0.02f, 0.4f);
        RectTransform track = page.GetComponentsInChildren<RectTransform>(true).Single(r => r.name == "Track");
        // A 400 px track makes the gate marker easy to check: 15 dB on the 40 dB scale puts it at
        // 400 x 15 / 40 = 150 px.
        track.sizeDelta = new Vector2(400f, 18f);
        Image fill = track.Find("Fill").GetComponent<Image>();

        // The meter captures the microphone while the tab is open even though voice is off, so a
        // clip exists and nothing is sent.
        Frames(10);

        Assert.NotNull(Microphone.s_Clip);
        Assert.Empty(Session.Sent);
        Assert.InRange(fill.fillAmount, 0.64f, 0.66f); // -14 dBFS on the -40..0 scale
        // The fill is green while the level is above the gate.
        Assert.Equal(new Color(0.30f, 0.95f, 0.40f, 0.95f), fill.color);
        Assert.Equal(400f * 15f / 40f, ((RectTransform)track.Find("Gate")).anchoredPosition.x, 3);

        // With the 0.4 s tone over, the fill turns grey.
        Frames(40);
        Assert.Equal(new Color(0.60f, 0.60f, 0.60f, 0.85f), fill.color);
    }

    [Fact]
    public void SpeakingIcon_FloatsOverYourHeadWhileYouSend_ThenFadesAndGoes()
    {
        StartSession(pos: new Vector3(0f, 0f, 10f));
        Engine.MicInput = Tone(0.02f, 0.6f);
        ZInput.Press(KeyCode.U);
        Frames(20);

        Image icon = Named<Image>("PV_SpeakingIcon");
        Assert.True(icon.gameObject.activeSelf);
        Assert.Equal("HudCanvas", icon.transform.parent.name);
        // Head point (0, 2, 10) + 0.5 m, seen from the camera at (0, 2, -10): 25 px above the centre.
        Assert.Equal(new Vector2(0f, 25f), icon.rectTransform.anchoredPosition);
        Assert.InRange(icon.transform.localScale.x, 0.84f, 0.86f); // 0.75 + 0.5 x level 0.2

        // The icon still exists while it fades and is destroyed within 30 more frames; the null
        // checks rely on Unity's equality for destroyed objects.
        Frames(30);
        Assert.True(icon != null);
        Frames(30);
        Assert.True(icon == null);
    }

    [Fact]
    public void SpeakingIcon_ForAnotherPlayer_NoneBehindTheCamera_HiddenHud_OrIconOff()
    {
        StartSession();
        // Player 7 stands at z = -20, behind the camera at z = -10, so its first voice frame must
        // produce no visible icon.
        Player other = Session.SpawnPlayer(7, new Vector3(0f, 0f, -20f), false);
        Frames(1);
        void Hear()
        {
            // Hear delivers one voice frame from peer 1 naming speaker 7, then runs a frame so the
            // icons update.
            Session.Deliver(1, "PV_Down", Down(7, Vector3.zero, EncodeTone(0.2f)));
            Engine.Frame();
        }

        Hear();
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "PV_SpeakingIcon" && i.gameObject.activeSelf);

        other.transform.position = new Vector3(0f, 0f, 10f);
        Hear();
        Assert.True(Named<Image>("PV_SpeakingIcon").gameObject.activeSelf);

        // With the HUD hidden by the user, the icon shown a moment ago is removed entirely, not
        // just deactivated.
        Hud.UserHidden = true;
        Hear();
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "PV_SpeakingIcon");

        Hud.UserHidden = false;
        // Turning HeadIcon off removes the icon as well.
        VoiceConfig.HeadIcon.Value = false;
        Hear();
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "PV_SpeakingIcon");
    }

    [Fact]
    public void ScreenIndicator_ShowsWhileTheMicIsOn_WavesFollowTheLevel()
    {
        StartSession();
        VoiceConfig.ScreenIndicator.Value = true;
        // Three 0.4 s tones: quiet (0.004), mid (0.01) and loud (0.03), each scaled by the gain of
        // 10.
        Engine.MicInput = Tone(0.004f, 0.4f).Concat(Tone(0.01f, 0.4f)).Concat(Tone(0.03f, 0.4f)).ToArray();
        Frames(1);
        RectTransform mic = Named<RectTransform>("ProximityVoice_Mic");
        float[] Waves() => Enumerable.Range(0, 3).Select(i => mic.Find("Wave" + i).GetComponent<Image>().color.a).ToArray();
        Assert.False(mic.gameObject.activeSelf);

        ZInput.Press(KeyCode.U);
        Frames(15);
        Assert.True(mic.gameObject.activeSelf);
        // The indicator sits 24 px from its anchor and measures 52 x 36 px.
        Assert.Equal((new Vector2(24f, 0f), new Vector2(52f, 36f)), (mic.anchoredPosition, mic.sizeDelta));
        Assert.Equal(new[] { 0f, 0f, 0f }, Waves()); // under the gate

        // The mid tone, 0.1 or -20 dBFS, fully lights the first wave and partly lights the second.
        Frames(20);
        Assert.Equal(1f, Waves()[0]);
        Assert.InRange(Waves()[1], 0.3f, 0.6f);
        Assert.Equal(0f, Waves()[2]);

        // The loud tone, 0.3 or about -10.5 dBFS, lights all three waves.
        Frames(20);
        Assert.Equal(new[] { 1f, 1f, 1f }, Waves());

        // After the key is released the indicator hides once the mic is off.
        ZInput.Release(KeyCode.U);
        Frames(30);
        Assert.False(mic.gameObject.activeSelf);
    }

    [Fact]
    public void HudPanels_ShowThePassedValues_AndTheRebindPromptHidesTheOthers()
    {
        StartSession();
        VoiceHud hud = VoiceHud.Instance;
        // Level -20 dBFS on the -40..0 scale fills (−20 + 40) / 40 = 0.5; the -25 dBFS threshold
        // puts the marker at 15 / 40 of the 424 px track and reads "Gate 15 dB".
        hud.SetCalibration(true, -20f, -25f, true);
        Engine.Frame();
        // Each panel is found through its title text; the title's parent is the panel.
        Transform cal = Resources.FindObjectsOfTypeAll<Text>().Single(t => t.text == "Mic Calibration").transform.parent;
        Transform gain = Resources.FindObjectsOfTypeAll<Text>().Single(t => t.text == "Mic Gain").transform.parent;
        Image calFill = cal.Find("Track").Find("Fill").GetComponent<Image>();
        Image calMarker = cal.Find("Track").Find("Marker").GetComponent<Image>();

        Assert.Equal((true, false), (cal.gameObject.activeSelf, gain.gameObject.activeSelf));
        Assert.Equal(0.5f, calFill.fillAmount);
        Assert.Equal(424f * 15f / 40f, calMarker.rectTransform.anchoredPosition.x, 3);
        Assert.Equal("Level -20.0 dB   ·   Gate 15 dB   ·   [ ] / scroll", cal.Find("Info").GetComponent<Text>().text);

        hud.SetCalibration(false, 0f, 0f, false);
        hud.SetGain(true, -10f, 2f, false);
        Engine.Frame();
        Image gainMarker = gain.Find("Track").Find("Marker").GetComponent<Image>();
        Assert.Equal((false, true), (cal.gameObject.activeSelf, gain.gameObject.activeSelf));
        // A gain of 2.0x fills (2 − 0.1) / (3 − 0.1) of the track, and a level of -10 dB puts the
        // marker at 30 / 40 = 0.75 of its width.
        Assert.Equal(1.9f / 2.9f, gain.Find("Track").Find("Fill").GetComponent<Image>().fillAmount, 4);
        Assert.Equal(424f * 0.75f, gainMarker.rectTransform.anchoredPosition.x, 3);
        Assert.Equal("Gain 2.0x   ·   Level -10.0 dB   ·   scroll / Up Down", gain.Find("Info").GetComponent<Text>().text);

        // The rebind prompt is shown alone and hides the gain panel even though it was set
        // visible.
        hud.SetRebind(true);
        Engine.Frame();
        Assert.True(Named<RectTransform>("RebindPanel").gameObject.activeSelf);
        Assert.False(gain.gameObject.activeSelf);
    }
}
