/*
 * Carries the array of punches that one completed collection batch hands to event subscribers.
 */
using System;

namespace MiniReader.Services.Background
{
    public class CollectionCompletedEventArgs : EventArgs
    {
        public SPORTident.CardPunchData[] Punches { get; private set; }

        public CollectionCompletedEventArgs(SPORTident.CardPunchData[] punches)
        {
            Punches = punches;
        }
    }
}
