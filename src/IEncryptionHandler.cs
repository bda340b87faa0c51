/*
 * Adds and removes a wrapping layer on single messages or on frame lists; the Try forms return
 * false instead of a result.
 */
using System.Collections.Generic;

namespace Evnefen
{
    internal interface IEncryptionHandler
    {
        byte[] Wrap(byte[] message);
        byte[] Unwrap(byte[] message);
        bool TryWrap(byte[][] frames, int startIndex);
        bool TryUnwrap(List<byte[]> frames);
    }
}
