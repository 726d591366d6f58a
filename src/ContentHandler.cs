/*
 * Static references shared across the app: the main window, one content view model, the news page
 * and a single reused HttpClient.
 */
using System.Net.Http;
using DorlaNix.data.pages;

namespace DorlaNix
{
    public static class ContentHandler
    {
        public static MainWindow mainWindow;
        public static ContentViewModel ItemREF = new ContentViewModel();
        public static NewsPage NewsPageREF;
        public static readonly HttpClient httpClient = new HttpClient();
    }
}
