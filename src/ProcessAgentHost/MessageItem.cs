/*
 * Holds one message text and its type as plain strings.
 */
using System;

namespace ProcessAgentHost
{
    public class MessageItem
    {
        public string Message = "";
        public string Type = "";
    }
}
