// Stand-in for the phone's speaker: the raw sounds the app played, by resource name, oldest first.
using System.Collections.Generic;
using System.Linq;

namespace AndroidStub
{
    public static class SoundHost
    {
        static readonly List<string> _played = new List<string>();

        public static IReadOnlyList<string> Played
        {
            get
            {
                lock (_played)
                    return _played.ToList();
            }
        }

        internal static void Play(string name)
        {
            lock (_played)
                _played.Add(name);
        }
    }
}
