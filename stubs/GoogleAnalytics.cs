// Stand-in for the analytics service that techdb reports its calls to. It sends nothing.
namespace techdb
{
    public class GoogleAnalytics
    {
        public GoogleAnalytics(string eventText)
        {
        }
    }
}
