/*
 * Microphone source contract: start, stop, report running state, and poll short-sample frames into
 * a caller-supplied list.
 */
namespace ProximityVoice
{
    public interface IMicCapture
    {
        bool Running { get; }

        void Start();

        void Stop();

        void PollFrames(System.Collections.Generic.List<short[]> frames);
    }
}
