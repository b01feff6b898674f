/*
 * Names the three splash screen modes, with their integer values pinned explicitly.
 */
namespace Bribetro.LostArkManager.Startup
{
    internal enum SplashMode
    {
        Art=0,
        Status=1,
        Update=2
    }
}
