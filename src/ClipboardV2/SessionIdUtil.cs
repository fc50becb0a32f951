/*
 * Maps session id strings to Guids, and equal strings always give equal Guids.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CALVEDEX.ClipboardV2
{
    public static class SessionIdUtil
    {
        public static Guid ToDeterministicGuid(string sessionId)
        {
            Guid parsed;
            if (Guid.TryParse(sessionId, out parsed)) return parsed;
            using (MD5 md5 = MD5.Create())
            {
                // Text that is not a Guid is hashed with MD5, and the 16-byte hash becomes the
                // Guid. Null is hashed the same as an empty string.
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(sessionId ?? string.Empty));
                return new Guid(hash);
            }
        }
    }
}
