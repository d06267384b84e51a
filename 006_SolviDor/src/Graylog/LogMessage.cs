/*
 * A mutable property bag for one log record with no logic. Its property names mix PascalCase
 * (SessionID) with lower-case snake_case fields, which matters to any name-based serializer.
 */
using System;

namespace SolviDor.Graylog
{
    public sealed class LogMessage
    {
        public string SessionID { get; set; }
        public string message { get; set; }
        public string short_message { get; set; }
        public string function { get; set; }
        public string timestamp { get; set; }
        public string program { get; set; }
        public ulong index { get; set; }
        public string log_level { get; set; }
        public string thread_id { get; set; }
        public String log_message { get; set; }
        public int part { get; set; }
    }
}
