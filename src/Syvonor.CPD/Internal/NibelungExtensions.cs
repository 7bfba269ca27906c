/*
 * Gives an IConnection one-call accessors for its HCI, ATT, GATT, GAP and SMP controllers. Each is
 * a thin wrapper over GetController with the matching interface type, so the result, including the
 * case of a missing controller, is whatever the connection's GetController returns.
 */
using Syvonor.ATT;
using Syvonor.Communication.Base;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.GAP;
using Syvonor.Communication.Base.GATT;
using Syvonor.Communication.Base.HCI;
using Syvonor.Communication.Base.SMP;
using Syvonor.Core;
using Syvonor.Domain;
using Syvonor.SMP;

namespace Syvonor.CPD.Internal
{
    public static class NibelungExtensions
    {
        /// <summary>
        /// Nothing is cached here; each call asks the connection again.
        /// </summary>
        public static IHciController GetHciController(this IConnection connection)
        {
            return connection.GetController<IHciController>();
        }

        public static IAttController GetAttController(this IConnection connection)
        {
            return connection.GetController<IAttController>();
        }

        public static IGattController GetGattController(this IConnection connection)
        {
            return connection.GetController<IGattController>();
        }

        public static IGapController GetGapController(this IConnection connection)
        {
            return connection.GetController<IGapController>();
        }

        public static ISmpController GetSmpController(this IConnection connection)
        {
            return connection.GetController<ISmpController>();
        }
    }
}
