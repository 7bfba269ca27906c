/*
 * Signalling setting: Off (0), On (1) or AlwaysReject (2); the default is Off.
 */
namespace Syvonor.Communication.Base.L2CAP
{
    public enum L2CapSignallingMode
    {
        Off = 0,
        On = 1,
        AlwaysReject = 2
    }
}
