/*
 * Two microphone modes with fixed integer values 0 and 1; VoiceSettingsTab flips between them.
 */
namespace ProximityVoice
{
    public enum MicMode
    {
        Toggle = 0,
        PushToTalk = 1
    }
}
