// Replacement of the maker's RALROVO.Core.Gettext library: there are no translation catalogues
// here, so texts are formatted as they are written.
namespace RALROVO.Core.Gettext
{
    public static class SH
    {
        /// <summary>
        /// Formats as string.Format does.
        /// </summary>
        public static string Format(string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
