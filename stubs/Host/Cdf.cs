// Stand-in for the host's CDF trace categories (Dazzle.Logger.CDF): the category names the page
// sends with user-activity traces.
namespace Dazzle.Logger.CDF
{
    public static class CdfTrace
    {
        /// <summary>
        /// Category_Default is the zero value, so a name that does not parse logs as info.
        /// </summary>
        public enum Category
        {
            Category_Default,
            Category_Error,
            Category_Warning,
            Category_Fatal
        }
    }
}
