/*
 * Builds a byte array for each SessionMessage name once, indexed by its enum value, so Bytes is a
 * plain table lookup that returns the stored array rather than encoding on every send.
 */
using System;

namespace Evnefen
{
    internal static class SessionMessages
    {
        private static readonly byte[][] messages;

        static SessionMessages()
        {
            var messageTypes = Enum.GetValues(typeof (SessionMessage));
            messages = new byte[messageTypes.Length][];

            foreach (var type in messageTypes) messages[(int) type] = GetMessageBytes(type.ToString());
        }

        private static byte[] GetMessageBytes(string message)
        {
            // Lowercases only the first letter, so Welcome becomes welcome; Session.Receive parses
            // names case-insensitively, so incoming messages still match.
            message = char.ToLowerInvariant(message[0]) + message.Substring(1);
            return message.Bytes();
        }

        public static byte[] Bytes(this SessionMessage message)
        {
            return messages[(int) message];
        }
    }
}
