// Stand-in for WMI's System.Management, which Mono leaves unimplemented; built in place of the real
// one when not building on Windows. It holds only what FormMain.loadPort calls, and answers a
// Win32_SerialPort query with one serial port for each board plugged in: a file named after its
// port (COM3, ...) in the program's esptool folder, as the esptool stand-in (esptool.py) takes it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var esptool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esptool");
            if (!Regex.IsMatch(queryString, @"\bFROM\s+Win32_SerialPort\b", RegexOptions.IgnoreCase) || !Directory.Exists(esptool))
                return Enumerable.Empty<ManagementObject>();

            return Directory.GetFiles(esptool)
                .Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, @"^COM\d+$"))
                .Select(port => new ManagementObject("USB Serial Port (" + port + ")"))
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string caption;

        public ManagementObject(string caption)
        {
            this.caption = caption;
        }

        public object this[string propertyName] => propertyName == "Caption" ? caption : null;
    }
}
