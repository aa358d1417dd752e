// Stand-in for the maker's Logger library, which is not available here: the one call this
// library makes, written to System.Diagnostics.Trace under the given category.
namespace Logger
{
    public class LoggerClient
    {
        public static readonly LoggerClient Log = new LoggerClient();

        public void LogInformation(string a_Category, string a_Text)
        {
            System.Diagnostics.Trace.WriteLine(a_Text, a_Category);
        }
    }
}
