namespace Syvonor.Core.Domain
{
    /// <summary>
    /// Type byte of a vendor AFH data event (KnownVendorEvent.AfhDataEvent).
    /// </summary>
    public enum AfhEventType : byte
    {
        NumberOfLostPackages = 1,
        NumberOfConnections = 2,
        NumberOfHighNoiseSamples = 3
    }
}
