/*
 * Abstraction for setting, removing and reading named cookies as strings.
 */
namespace Oblelor
{
    public interface ICookie
    {
        void CookieSet(string cookieName, string cookieValue);
        void CookieRemove(string cookieName);
        string CookieGet(string cookieName);
    }
}
