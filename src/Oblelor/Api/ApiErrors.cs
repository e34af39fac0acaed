/*
 * Holds API error code strings, where each constant's value equals its own name.
 */
namespace Oblelor.Api
{
    public static class ApiErrors
    {
        public const string ErrorInvalidJson = "ErrorInvalidJson";
    }
}
