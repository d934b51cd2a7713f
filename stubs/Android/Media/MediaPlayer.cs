// Stand-in for Android (Xamarin.Android's Android.Media.MediaPlayer): playing a raw resource records its name for
// the host (AndroidStub.SoundHost) and completes shortly after on the main thread; a new start restarts it.
using System;
using Android.Content;

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        const int PlaybackMs = 100;

        readonly string _name;
        int _playback;
        bool _released;

        MediaPlayer(string name)
        {
            _name = name;
        }

        public event EventHandler Completion;

        public static MediaPlayer Create(Context context, int resid) => new MediaPlayer(AndroidStub.ResourceTable.NameOf(resid, "raw"));

        public void Start()
        {
            if (_released)
                throw new Java.Lang.IllegalStateException("MediaPlayer released");
            int playback = ++_playback;
            AndroidStub.SoundHost.Play(_name);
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
