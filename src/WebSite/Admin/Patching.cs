/*
 * Holds a fixed Windows folder path for template files.
 */
namespace WebSite.Admin
{
    public static class Patching
    {
        public const string PathWebfiles = @"C:\www\Automation\ConsoleAdminTask\Template\";
    }
}
