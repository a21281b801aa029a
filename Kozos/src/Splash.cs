/*
 * Provides a static Show method that accepts a message string and returns without any effect.
 */
namespace Quameno
{
    public static class Splash
    {
        public static void Show(string message)
        {
        }
    }
}
