/*
 * Exposes the LE Secure Connections steps for the local side. GetPublicKey returns this side's
 * public key, and ComputeDiffieHellmanKey combines it with the peer's key.
 * AuthenticateLeSecureConnectionAsync checks the slave's public key and confirmation against both
 * devices' properties. GenerateLongTermKeyAsync needs the Diffie-Hellman key as input, so that key
 * has to be computed first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.SMP.Domain;

namespace Syvonor.SMP
{
    internal interface ILeSecureConnector : IDisposable
    {
        IReadOnlyList<byte> GetPublicKey();

        byte[] ComputeDiffieHellmanKey(byte[] otherPublicKey);

        Task AuthenticateLeSecureConnectionAsync(
            LeSecureConnectorDeviceProperties masterProps,
            LeSecureConnectorDeviceProperties slaveProps,
            byte[] slavePublicKey,
            byte[] slaveConfirmation,
            CancellationToken cancellationToken);

        Task<LongTermKey> GenerateLongTermKeyAsync(
            LeSecureConnectorDeviceProperties masterProps,
            LeSecureConnectorDeviceProperties slaveProps,
            byte[] dhKey,
            CancellationToken cancellationToken);
    }
}
