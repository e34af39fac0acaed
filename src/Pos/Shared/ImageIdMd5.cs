/*
 * Pairs an image's integer id with its MD5 hash string.
 */
namespace Pos.Shared
{
    public struct ImageIdMd5
    {
        public int Id;

        public string Md5;
    }
}
