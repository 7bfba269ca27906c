/*
 * Builds GATT service, include, characteristic and descriptor objects from handles and a uuid
 * parser supplied by the caller. Any failure during parsing or construction becomes an
 * InvalidGattDataException. Each create method checks the parser for null before its try block,
 * then runs the parser and then the constructor. The two service methods await an asynchronous
 * parser; the characteristic and descriptor methods call a synchronous one. The catch block tells
 * the two failure points apart by whether uuid was assigned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.Logging;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT.Domain;

namespace Syvonor.GATT
{
    public class GattEntityFactory : IGattEntityFactory
    {
        /// <summary>
        /// Fetched from LogManager on every access rather than held in a field; only the
        /// constructor uses it here.
        /// </summary>
        private static ILogger Logger { get { return LogManager.GetLogger<GattEntityFactory>(); } }

        public GattEntityFactory()
        {
            Logger.Debug("Instantiating {0}", GetType().Name);
        }

        /// <summary>
        /// Passes the declaration handle, end handle and service type unchanged into Service
        /// together with the parsed uuid.
        /// </summary>
        public virtual async Task<IService> CreateServiceAsync(AttributeHandle serviceHandle, AttributeHandle serviceEndHandle, ServiceType serviceType, 
            Func<Task<Uuid>> parseUuid, CancellationToken cancellationToken)
        {
            if (parseUuid == null) throw new ArgumentNullException("parseUuid");

            Uuid uuid = null;
            try
            {
                uuid = await parseUuid().ConfigureAwait(false);
                return new Service(serviceHandle, serviceEndHandle, serviceType, uuid);
            }
            catch (Exception)
            {
                // uuid is non-null only when the parser returned, so the message names the uuid
                // when the Service constructor threw and names the handle when parsing itself
                // failed.
                if (uuid != null)
                {
                    throw new InvalidGattDataException("Invalid GATT Service (uuid: {0})", uuid);
                }
                throw new InvalidGattDataException("Invalid GATT Service (handle: {0})", serviceHandle);
            }
        }

        /// <summary>
        /// Same flow as CreateServiceAsync, but it uses the Service constructor that also takes the
        /// include declaration's own handle, and the fallback message names that include handle.
        /// </summary>
        public virtual async Task<IService> CreateIncludeServiceAsync(AttributeHandle includeHandle, AttributeHandle serviceStartHandle, AttributeHandle serviceEndHandle, ServiceType serviceType, 
            Func<Task<Uuid>> parseUuid, CancellationToken cancellationToken)
        {
            if (parseUuid == null) throw new ArgumentNullException("parseUuid");

            Uuid uuid = null;
            try
            {
                uuid = await parseUuid().ConfigureAwait(false);
                return new Service(includeHandle, serviceStartHandle, serviceEndHandle, serviceType, uuid);
            }
            catch (Exception)
            {
                if (uuid != null)
                {
                    throw new InvalidGattDataException("Invalid GATT Include Service (uuid: {0})", uuid);
                }
                throw new InvalidGattDataException("Invalid GATT Include Service (handle: {0})", includeHandle);
            }
        }

        /// <summary>
        /// Synchronous counterpart for characteristics: an exception from parseUuid or from the
        /// Characteristic constructor becomes InvalidGattDataException, naming the uuid if parsing
        /// succeeded and the declaration handle otherwise.
        /// </summary>
        public virtual ICharacteristic CreateCharacteristic(CharProperties properties, AttributeHandle handle, AttributeHandle valueHandle, Func<Uuid> parseUuid)
        {
            if (parseUuid == null) throw new ArgumentNullException("parseUuid");

            Uuid uuid = null;
            try
            {
                uuid = parseUuid();
                return new Characteristic(properties, handle, valueHandle, uuid);
            }
            catch (Exception)
            {
                if (uuid != null)
                {
                    throw new InvalidGattDataException("Invalid GATT Characteristic (uuid: {0})", uuid);
                }
                throw new InvalidGattDataException("Invalid GATT Characteristic (handle: {0})", handle);
            }
        }

        /// <summary>
        /// Makes a fresh Descriptor from only the source's Handle and Uuid; nothing else on the
        /// source is read.
        /// </summary>
        public virtual IDescriptor RecreateDescriptor(IDescriptor fromDescriptor)
        {
            if (fromDescriptor == null) throw new ArgumentNullException("fromDescriptor");

            return new Descriptor(fromDescriptor.Handle, fromDescriptor.Uuid);
        }

        /// <summary>
        /// Same pattern as CreateCharacteristic, applied to descriptors, with the handle in the
        /// fallback message.
        /// </summary>
        public virtual IDescriptor CreateDescriptor(AttributeHandle handle, Func<Uuid> parseUuid)
        {
            if (parseUuid == null) throw new ArgumentNullException("parseUuid");

            Uuid uuid = null;
            try
            {
                uuid = parseUuid();
                return new Descriptor(handle, uuid);
            }
            catch (Exception)
            {
                if (uuid != null)
                {
                    throw new InvalidGattDataException("Invalid GATT Descriptor (uuid: {0})", uuid);
                }
                throw new InvalidGattDataException("Invalid GATT Descriptor (handle: {0})", handle);
            }
        }
    }
}
