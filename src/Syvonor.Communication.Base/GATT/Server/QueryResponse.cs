/*
 * Result of handling an ATT query. It is either not handled with no bytes, or handled with
 * response bytes, and it is built only through the two factories.
 */
namespace Syvonor.Communication.Base.GATT.Server
{
    public class QueryResponse
    {
        public byte[] Response { get; }
        public bool CommandHandled { get; }
        public bool HasResponse => Response != null;

        private QueryResponse(byte[] response, bool commandHandled)
        {
            Response = response;
            CommandHandled = commandHandled;
        }

        public static QueryResponse CreateNotHandled()
        {
            return new QueryResponse(null, false);
        }

        /// <summary>
        /// Passing null yields CommandHandled true but HasResponse false.
        /// </summary>
        public static QueryResponse CreateResponse(byte[] response)
        {
            return new QueryResponse(response, true);
        }
    }
}
