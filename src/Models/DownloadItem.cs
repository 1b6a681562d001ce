/*
 * Holds one download's URL and size.
 */
using Newtonsoft.Json;

namespace LanmeDex.SuperbotMini.BiSaiBan.Models
{
    class DownloadItem
    {
        string url;
        long size;

        public string Url
        {
            set => url = value;
            get => url;
        }

        public long Size
        {
            set => size = value;
            get => size;
        }

        public DownloadItem()
        {
            // Size starts at -1 so an item whose size was never assigned differs from any real
            // size of zero or more.
            Size= -1;
        }
    }
}
