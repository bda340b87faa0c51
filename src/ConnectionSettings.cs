/*
 * Immutable connection options whose constructor fills in defaults: plain security, a one-minute
 * connection attempt timeout and a two-second goodbye timeout.
 */
using System;

namespace Evnefen
{
    public class ConnectionSettings
    {
        public readonly byte[] LocalPeerName;
        public readonly string LocalPeerType;
        public readonly SecuritySettings Security;
        public readonly TimeSpan ConnectionAttemptTimeout;
        public readonly TimeSpan GoodbyeTimeout;

        public ConnectionSettings(string localPeerName, string localPeerType, SecuritySettings security = null,
            TimeSpan? connectionAttemptTimeout = null, TimeSpan? goodbyeTimeout = null)
        {
            // The peer name is kept as bytes; ToString and ClientBase turn it back into text for
            // logging.
            LocalPeerName = localPeerName.Bytes();
            LocalPeerType = localPeerType;
            Security = security ?? new SecuritySettings();
            ConnectionAttemptTimeout = connectionAttemptTimeout ?? TimeSpan.FromMinutes(1);
            GoodbyeTimeout = goodbyeTimeout ?? TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Produces the one-line summary written to the startup log.
        /// </summary>
        public override string ToString()
            => $"{nameof(LocalPeerName)}=[{LocalPeerName.String()}]" +
               $", {nameof(LocalPeerType)}=[{LocalPeerType}]" +
               $", {nameof(Security)}=[{Security}]" +
               $", {nameof(ConnectionAttemptTimeout)}=[{ConnectionAttemptTimeout}]" +
               $", {nameof(GoodbyeTimeout)}=[{GoodbyeTimeout}]";
    }
}
