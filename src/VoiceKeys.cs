using UnityEngine;

namespace ProximityVoice;

/// Keyboard & mouse capture for the rebind prompt. Uses the game's ZInput.GetKeyDown
/// wrapper so it goes through the same input stack as the rest of the game.
public static class VoiceKeys
{
    /// <summary>
    /// Built once on first use and then reused for every later capture.
    /// </summary>
    private static KeyCode[] _candidates;

    public static KeyCode[] Candidates
    {
        get
        {
            if (_candidates == null)
            {
                var list = new System.Collections.Generic.List<KeyCode>();
                foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
                {
                    if (k == KeyCode.None) continue;
                    // A key is dropped from the list when ZInput throws for it, so that scanning
                    // never throws later.
                    try { ZInput.GetKeyDown(k, false); } catch { continue; }  // skip any unsupported key
                    list.Add(k);
                }
                _candidates = list.ToArray();
            }
            return _candidates;
        }
    }

    public static bool TryCaptureKey(KeyCode reserved, out KeyCode pressed)
    {
        pressed = KeyCode.None;
        var candidates = Candidates;
        for (int i = 0; i < candidates.Length; i++)
        {
            KeyCode k = candidates[i];
            // Escape is never taken as a binding because it cancels the prompt; reserved can't be
            // chosen either.
            if (k == KeyCode.Escape || k == reserved) continue;
            bool pressedNow;
            try { pressedNow = ZInput.GetKeyDown(k, false); }
            catch { continue; }
            // The first matching key in enum order wins when several are pressed in the same
            // frame.
            if (pressedNow) { pressed = k; return true; }
        }
        return false;
    }
}
