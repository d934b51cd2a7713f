/*
 * Groups incoming punches into per-card batches. Punches with the same Siid as the first collected
 * one accumulate. The batch is raised through CollectionCompleted when a different Siid arrives,
 * when more than MAX_COUNT are held, or when MAX_TIME_MS pass after the last punch. A one-shot
 * timer, restarted on each added punch, measures that quiet period. Example: two punches of one
 * card, then a punch of another card, raise the first card's batch at once, and the second card's
 * 200 ms later if nothing else arrives.
 */
using SPORTident;
using System;
using System.Collections.Generic;
using System.Timers;

namespace MiniReader.Services.Background
{
    public class PunchCollector
    {
        private const int MAX_COUNT = 256;
        private const int MAX_TIME_MS = 200;

        public event EventHandler<CollectionCompletedEventArgs> CollectionCompleted;

        private readonly List<CardPunchData> _punches = new List<CardPunchData>();
        private readonly object _lock = new object();
        private readonly Timer _timer;

        public PunchCollector()
        {
            _timer = new Timer(MAX_TIME_MS) { AutoReset = false };
            // Removing before adding keeps exactly one subscription.
            _timer.Elapsed -= _timer_Elapsed;
            _timer.Elapsed += _timer_Elapsed;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it takes the same lock as AddPunch; subscribers are
        /// therefore invoked while the lock is held.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                HandleCollectionCompleted();
            }
        }

        public void AddPunch(CardPunchData punch)
        {
            lock (_lock)
            {
                if (_punches.Count > 0)
                {
                    if (punch.Siid != _punches[0].Siid)
                    {
                        HandleCollectionCompleted();
                        StartNewCollection(punch);
                    }
                    else
                    {
                        _punches.Add(punch);
                        ResetTimer();
                    }
                }
                else
                {
                    StartNewCollection(punch);
                }

                if (_punches.Count > MAX_COUNT)
                {
                    HandleCollectionCompleted();
                    // The lock is reentrant, so this recursive call on the same thread does not
                    // deadlock.
                    AddPunch(punch);
                }
            }
        }

        private void StartNewCollection(CardPunchData punch)
        {
            _punches.Clear();
            _punches.Add(punch);
            ResetTimer();
        }

        private void ResetTimer()
        {
            _timer.Stop();
            _timer.Start();
        }

        private void HandleCollectionCompleted()
        {
            _timer.Stop();

            var punches = _punches.ToArray();
            _punches.Clear();

            OnCollectionCompleted(new CollectionCompletedEventArgs(punches));
        }

        private void OnCollectionCompleted(CollectionCompletedEventArgs e)
        {
            CollectionCompleted?.Invoke(this, e);
        }
    }

}
