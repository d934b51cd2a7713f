// Stand-in for Android (Xamarin.Android's Android.Media.MediaPlayer): playing a raw resource plays nothing and
// completes shortly after on the main thread; a new start restarts it.
using System;
using Android.Content;

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        const int PlaybackMs = 100;

        int _playback;
        bool _released;

        public event EventHandler Completion;

        public static MediaPlayer Create(Context context, int resid) => new MediaPlayer();

        public void Start()
        {
            if (_released)
                throw new Java.Lang.IllegalStateException("MediaPlayer released");
            int playback = ++_playback;
            AndroidStub.MainThread.Post(() =>
            {
                if (playback == _playback && !_released)
                    Completion?.Invoke(this, EventArgs.Empty);
            }, PlaybackMs);
        }

        public void SeekTo(int msec)
        {
        }

        public void Release() => _released = true;
    }
}
