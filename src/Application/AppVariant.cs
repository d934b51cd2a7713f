/*
 * Variants of the app, numbered from 1, so a default 0 matches no member.
 */
namespace MiniReader.Application
{
    public enum AppVariant
    {
        MiniReader = 1,
        MobileReader = 2,
        Orienteering = 3
    }
}
