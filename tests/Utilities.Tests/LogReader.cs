using System.IO;
using System.Linq;
using Utilities.Interfaces;

namespace Utilities.Tests
{
    /// <summary>
    /// Reads the lines that a log manager appends to its file after this reader is made, each
    /// without its time: the level padded to seven characters, a space, the indent and the message.
    /// </summary>
    public class LogReader
    {
        private readonly string _file;
        private readonly long _start;

        public LogReader(ILogManager logManager)
        {
            _file = Path.Combine(logManager.LogDirectory, "Utilities.log");
            _start = File.Exists(_file) ? new FileInfo(_file).Length : 0;
        }

        public string Text
        {
            get
            {
                using (var stream = File.OpenRead(_file))
                {
                    stream.Position = _start;
                    return new StreamReader(stream).ReadToEnd();
                }
            }
        }

        public string[] Lines => Text.Split('\n').Where(x => x.Length > 24).Select(x => x.Substring(24).TrimEnd('\r')).ToArray();
    }
}
