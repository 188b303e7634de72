/*
 * Compares a Version with a given major, minor and build, deciding at the first part that differs;
 * the revision is not compared.
 */
namespace System
{
    public static class VersionExtensions
    {
        public static bool IsGreaterOrEqual(this Version version, int major, int minor, int build = -1)
        {
            if (version.Major != major)
                return version.Major > major;

            if (version.Minor != minor)
                return version.Minor > minor;

            // Build is -1 when unset, so the default -1 accepts any build: version 10.0 passes a
            // check for (10, 0).
            return version.Build == build || version.Build > build;
        }
    }
}
