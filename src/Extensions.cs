using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Evnefen
{
    /// <summary>
    /// Conversions between values and message frames. Text is UTF-8.
    /// </summary>
    internal static class Extensions
    {
        public static byte[] Bytes(this string text) => Encoding.UTF8.GetBytes(text);

        public static string String(this byte[] frame) => Encoding.UTF8.GetString(frame);

        public static byte[] Bytes(this bool value) => BitConverter.GetBytes(value);

        public static bool Bool(this byte[] frame) => BitConverter.ToBoolean(frame, 0);

        public static bool IsEqual(this byte[] frame, byte[] other) => frame.SequenceEqual(other);

        /// <summary>
        /// For logs: printable ASCII as text, anything else as hex.
        /// </summary>
        public static string FrameString(this byte[] frame)
            => frame.All(b => b >= 32 && b < 127) ? frame.String() : BitConverter.ToString(frame);

        public static string FrameString(this IEnumerable<byte[]> frames)
            => string.Concat(frames.Select(frame => $"[{frame.FrameString()}]"));

        /// <summary>
        /// Removes and returns the first item.
        /// </summary>
        public static T Pop<T>(this List<T> list)
        {
            var item = list[0];
            list.RemoveAt(0);
            return item;
        }

        /// <summary>
        /// Reads frames as alternating keys and values, keyed by the key's text.
        /// </summary>
        public static Dictionary<string, byte[]> KeyValuePairs(this List<byte[]> frames)
        {
            var pairs = new Dictionary<string, byte[]>();
            for (var i = 0; i + 1 < frames.Count; i += 2)
                pairs[frames[i].String()] = frames[i + 1];
            return pairs;
        }

        public static byte[] Append(this byte[] frame, byte[] other) => frame.Concat(other).ToArray();

        /// <summary>
        /// Waits for the task at most timeout. With taskResult the answer is the task's own result,
        /// false when it did not complete in time; without it, whether it completed in time.
        /// </summary>
        public static async Task<bool> Before(this Task<bool> task, TimeSpan timeout, bool taskResult)
        {
            var completed = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) == task;
            return taskResult ? completed && await task.ConfigureAwait(false) : completed;
        }
    }
}
