namespace Syvonor.Communication.Base
{
    /// <summary>
    /// A per-connection protocol controller (HCI, ATT, GATT, GAP, SMP, L2CAP signalling), handed
    /// out by <see cref="IControllerFactory"/>.
    /// </summary>
    public interface IController
    {
    }
}
