/*
 * Pairs a display caption with its content; ToString returns the caption, so controls that render
 * items by ToString show it.
 */
using Newtonsoft.Json;

namespace LanmeDex.SuperbotMini.BiSaiBan.Models
{
    class DeviceidFilterItem
    {
        string caption;
        string content;

        public string Caption
        {
            set => caption = value;
            get => caption;
        }

        public string Content
        {
            set => content = value;
            get => content;

        }

        public override string ToString()
        {
            // A null Caption makes this throw NullReferenceException.
            return Caption.ToString();
        }

    }

}
