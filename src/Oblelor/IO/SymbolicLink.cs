using System.IO;
using System.Runtime.InteropServices;

namespace Oblelor.IO
{
    public static class SymbolicLink
    {
        /// <summary>
        /// Values passed straight as the Win32 flags argument.
        /// </summary>
        public enum SymbolicLinkType
        {
            File = 0,
            Directory = 1
        }

        /// <summary>
        /// Create a directory symbolic link
        /// </summary>
        /// <param name="source">Directory to create a link to</param>
        /// <param name="destination">A non existing directory to become a link to a source directory</param>
        public static bool Create(string source, string destination)
        {
            return CreateSymbolicLink(destination, source, SymbolicLinkType.Directory);
        }

        /// <summary>
        /// Returns false on failure; creating links may need extra privileges on Windows.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLinkType dwFlags);
    }
}
