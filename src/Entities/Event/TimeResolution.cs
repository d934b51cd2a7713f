/*
 * Time precisions, each valued as units per second, except Seconds, which is 0.
 */
namespace MiniReader.Entities.Event {
    public enum TimeResolution {
        Seconds = 0,
        Deciseconds = 10,
        Centiseconds = 100,
        Milliseconds = 1000,
    }
}
