using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Syvonor.ATT;
using Syvonor.Communication.Base.ATT;
using Syvonor.Communication.Base.ATT.Response;
using Syvonor.Core;
using Syvonor.Core.Domain;
using Syvonor.Domain;
using Syvonor.GATT;
using Syvonor.GATT.Domain;
using Syvonor.Logging;

namespace Syvonor.Communication.Base.GATT
{
  public class GattProtocol : IGattProtocol
  {
    /// <summary>
    /// The connection handle is read from the controller on each access and is not stored here.
    /// </summary>
    public ConnectionHandle ConnectionHandle { get { return AttController.ConnectionHandle; } }
    public IAttController AttController { get; }
    private readonly IGattEntityFactory _gattFactory;
    /// <summary>
    /// The logger is looked up through LogManager each time it is used, not held in a field.
    /// </summary>
    private static ILogger Logger { get { return LogManager.GetLogger<GattProtocol>(); } }

    public GattProtocol(IAttController attController, IGattEntityFactory gattFactory)
    {
      // Both dependencies are required. A null argument throws at construction, before anything is
      // logged.
      AttController = attController == null ? throw new ArgumentNullException(nameof(attController)) : attController;
      _gattFactory = gattFactory ?? throw new ArgumentNullException(nameof(gattFactory));

      Logger.Debug("Instantiating {0}(Connection Handle: {1})", GetType().Name, AttController.ConnectionHandle);
    }

    #region Discover Services

    /// <summary>
    /// This finds every primary service on the device, from the lowest handle to the highest.
    /// </summary>
    public async Task<IEnumerable<IService>> DiscoverAllPrimaryServicesAsync(CancellationToken cancellationToken)
    {
      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverAllPrimaryServices()"); }
      return await DiscoverAllServicesWorkerAsync(ServiceType.Primary, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This finds every secondary service on the device, from the lowest handle to the highest.
    /// </summary>
    public async Task<IEnumerable<IService>> DiscoverAllSecondaryServicesAsync(CancellationToken cancellationToken)
    {
      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverAllSecondaryServices()"); }
      return await DiscoverAllServicesWorkerAsync(ServiceType.Secondary, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IEnumerable<IService>> DiscoverAllServicesWorkerAsync(ServiceType serviceType, CancellationToken cancellationToken)
    {
      // Unknown has no declaration UUID to search for, so it is rejected before any request is
      // sent.
      if (serviceType == ServiceType.Unknown) { throw new ArgumentException("Cannot be Unknown", nameof(serviceType)); }

      // The initial capacity is only a sizing hint, and the list grows past it as needed.
      var services = new List<IService>(10);
      var startHandle = AttributeHandle.MinHandle;
      var serviceTypeUuid = serviceType == ServiceType.Primary ? GattConsts.Uuids.PrimaryServiceUuid : GattConsts.Uuids.SecondaryServiceUuid;

      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverAllServicesWorker({0})", serviceType); }
      while (true)
      {
        var findServiceResponse = await AttController.ReadByGroupTypeRequestAsync(startHandle, AttributeHandle.MaxHandle, serviceTypeUuid, cancellationToken).ConfigureAwait(false);
        // An empty response ends the search, and everything gathered so far is returned. A first
        // empty response yields an empty list.
        if (findServiceResponse.Items.Count == 0) { break; }

        var tasks = new List<Task<IService>>();
        foreach (var item in findServiceResponse.Items)
        {
          // The UUID is taken from the group's attribute value, which is a 16-bit or 128-bit
          // service UUID. It is passed as a delegate so the factory decides when to parse it.
          var task = _gattFactory.CreateServiceAsync(item.AttributeHandle, item.EndGroupHandle, serviceType, () => Task.FromResult(GattHelpers.ReadGattUuid(item.Value)), cancellationToken);
          tasks.Add(task);
        }

        // The services are created concurrently. WhenAll returns its results in the order of the
        // tasks, so the list keeps the server's handle order, which the use of Last() below relies
        // on.
        var result = await Task.WhenAll(tasks).ConfigureAwait(false);
        services.AddRange(result);

        // The server returns groups in ascending handle order, so the last service's end group
        // handle is the highest handle covered by this response and tells where the next request
        // must start.
        var endHandle = result.Last().ServiceEndHandle;

        // 3.4.4.10 Read By Group Type If the handle set to 'startHandle' in 'ReadByGroupTypeRequestAsync' = 0xFFFF,
        // the Attribute Protocol Read By Group Type request shall not be sent, but the procedure is now complete.
        if (endHandle == AttributeHandle.MaxHandle) { break; }

        // The next request starts one handle past the last group. For example, an end group handle
        // of 0x0010 makes the next request start at 0x0011, so no service is reported twice.
        startHandle = endHandle.AddOneHandle();
      }

      return services;
    }

    public async Task<IEnumerable<IService>> DiscoverSpecificPrimaryServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      if (serviceUuid == null) { throw new ArgumentNullException(nameof(serviceUuid)); }

      // Only 16-bit and 128-bit UUIDs can appear in an attribute value, so other sizes are
      // rejected before anything is sent.
      serviceUuid.Expect16Or128Bit();

      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverSpecificPrimaryService(UUID: {0}, exitOnFirst: {1})", serviceUuid, exitOnFirstDiscovery); }
      return await QueryServicesAsync(ServiceType.Primary, serviceUuid, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IEnumerable<IService>> DiscoverSpecificSecondaryServiceAsync(Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      if (serviceUuid == null) { throw new ArgumentNullException(nameof(serviceUuid)); }
      // The same UUID size rule applies as for primary services.
      serviceUuid.Expect16Or128Bit();

      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverSpecificSecondaryService(UUID: {0}, exitOnFirst: {1})", serviceUuid, exitOnFirstDiscovery); }
      return await QueryServicesAsync(ServiceType.Secondary, serviceUuid, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);
    }

    private static readonly Dictionary<ServiceType, Uuid> ServiceTypeToUuidMap = new Dictionary<ServiceType, Uuid>
    {
      { ServiceType.Primary, GattConsts.Uuids.PrimaryServiceUuid },
      { ServiceType.Secondary, GattConsts.Uuids.SecondaryServiceUuid }
    };

    private async Task<List<IService>> QueryServicesAsync(ServiceType serviceType, Uuid serviceUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      // Only primary and secondary services have a declaration type to search for, so any other
      // value is rejected before the first request.
      if (!ServiceTypeToUuidMap.TryGetValue(serviceType, out var attributeType))
      {
        throw new ArgumentException($"Unsupported Service Type: {serviceType}", nameof(serviceType));
      }

      var serviceList = new List<IService>();
      var startHandle = AttributeHandle.MinHandle;
      // Find By Type Value compares the raw attribute value, so the UUID is sent in the same byte
      // form in which the server stores it in the service declaration.
      var uuidAsBytes = serviceUuid.UUidToByteArrayForTransport();

      while (true)
      {
        var result = await AttController.FindByTypeValueRequestAsync(startHandle, AttributeHandle.MaxHandle, attributeType, uuidAsBytes, cancellationToken).ConfigureAwait(false);

        if (!result.Items.Any()) { return await Task.FromResult(serviceList).ConfigureAwait(false); }

        foreach (var item in result.Items)
        {
          var service = await _gattFactory.CreateServiceAsync(item.FoundAttributeHandle, item.GroupEndHandle, serviceType, () => Task.FromResult(serviceUuid), cancellationToken).ConfigureAwait(false);
          serviceList.Add(service);
          // The start handle follows the end of each service found, so the next request skips past
          // every handle that service covers.
          startHandle = service.ServiceEndHandle;

          // A service ending at the maximum handle means nothing is left to search. Sending
          // another request would overflow the handle.
          if (exitOnFirstDiscovery || startHandle == AttributeHandle.MaxHandle)
          {
            return await Task.FromResult(serviceList).ConfigureAwait(false);
          }
        }
        // The search continues one handle past the last service in this response.
        startHandle = startHandle.AddOneHandle();
        // Cancellation is checked between requests, in addition to being passed to each request.
        cancellationToken.ThrowIfCancellationRequested();
      }
    }

    #endregion Discover Services

    #region Discover Including Services

    /// <summary>
    /// Discover included services.
    /// </summary>
    /// <param name="service">The Service to get included services from</param>
    /// <param name="exitOnFirstDiscovery">True: return when first service is found, False, all services</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation</param>
    /// <returns>The list of services found</returns>
    public async Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(IService service, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      if (service == null) { throw new ArgumentNullException(nameof(service)); }
      Logger.Debug("DiscoverIncludedServices(UUID: {0}, exitOnFirst: {1})", service.Uuid, exitOnFirstDiscovery);
      // This searches only the handle range of the given service for include declarations.
      return await DiscoverIncludedServicesAsync(service.StartHandle, service.ServiceEndHandle, exitOnFirstDiscovery, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Discover included services.
    /// </summary>
    /// <param name="startHandle">The starting handle to search from</param>
    /// <param name="endHandle">The ending handle to search to</param>
    /// <param name="exitOnFirstDiscovery">True: return when first service is found, False, all services</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation</param>
    /// <returns>The list of services found</returns>
    public async Task<IEnumerable<IService>> DiscoverIncludedServicesAsync(AttributeHandle startHandle, AttributeHandle endHandle, bool exitOnFirstDiscovery,
      CancellationToken cancellationToken)
    {
      Logger.Debug("DiscoverIncludedServicesAsync(startHandle: {0}, endHandle: {1})", startHandle, endHandle);
      var retList = new List<IService>();
      // The loop stops once the start handle passes the end of the range. It also stops on an
      // empty response or when the last declaration reaches the end handle.
      while (startHandle <= endHandle)
      {
        var result = await AttController.ReadByTypeRequestAsync(startHandle, endHandle, GattConsts.Uuids.IncludeServiceUuid, cancellationToken)
          .ConfigureAwait(false);

        // If the Attribute Server does not support this type of service, it may either return an ATT Error Response with the Error Code set
        // to Attribute Not Found or return a successful ATT response with an Attribute List Length field set to zero.
        if (result.Items.Count == 0) { break; }

        var discoverTasks = new List<Task<IService>>();

        // 0 - 1 : Start Handle
        // 2 - 3 : End Group Handle
        // 4 - 5 : Service UUID
        //
        // Spec states that services may have a 128-bit UUI with an octet array upto 16 bytes
        // In real life it is usually 2 bytes
        foreach (var pair in result.Items)
        {
          var data = pair.Data.ToArray();

          // Bytes 0-1 hold the included service's start handle and bytes 2-3 hold its end group
          // handle.
          var includedServiceStartHandle = new AttributeHandle(data);
          var includedServiceEndHandle = new AttributeHandle(data, 2);

          Uuid uuid;
          // An include declaration value is 6 bytes only when the included service has a 16-bit
          // UUID. For a 128-bit UUID the value carries just the two handles, and the UUID is
          // omitted.
          if (data.Length == 6)
          {
            uuid = Uuid.Create(data, 4);
          }
          else
          {
            // The UUID is missing from the include entry here, so it is read from the included
            // service's own declaration at its start handle. This costs one extra round trip per
            // such entry.
            var uuidResult = await AttController.ReadRequestAsync(includedServiceStartHandle, cancellationToken).ConfigureAwait(false);
            uuid = GattHelpers.ReadGattUuid(uuidResult.Data);
          }

          // pair.Handle is the handle of the include declaration itself, inside the searched
          // range. The included service's handles may lie elsewhere in the database.
          var processTask = _gattFactory.CreateIncludeServiceAsync(pair.Handle, includedServiceStartHandle, includedServiceEndHandle, ServiceType.Unknown, () => Task.FromResult(uuid), cancellationToken);
          discoverTasks.Add(processTask);
        }

        var servicesResult = await Task.WhenAll(discoverTasks).ConfigureAwait(false);
        retList.AddRange(servicesResult);

        // The loop advances by the handle of the last include declaration, not by the included
        // service's end handle, because the search walks the including service's own range.
        var endHandle2 = result.Items.Last().Handle;
        if (endHandle2 >= endHandle) { break; } // Work done

        if (exitOnFirstDiscovery)
        {
          break;
        }

        // The search resumes one handle past the last include declaration, so the same declaration
        // is not returned again.
        startHandle = endHandle2.AddOneHandle();
      }

      return retList;
    }

    #endregion Discover Including Services

    #region Discover Characteristics 

    /// <summary>
    /// Discovers Characteristics worker.
    /// </summary>
    /// <param name="startHandle">The start handle.</param>
    /// <param name="endHandle">The end handle.</param>
    /// <param name="filter">The lambda to filter found characteristics. This lambda has the Characteristic as its parameter and
    /// should return True to include the Characteristic in the result, False otherwise.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <returns>the list of discovered characteristics</returns>
    public async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsWorkerAsync(AttributeHandle startHandle, AttributeHandle endHandle, Predicate<ICharacteristic> filter,
      CancellationToken cancellationToken)
    {
      // An empty range, or a range of a single handle, returns an empty list without contacting
      // the server. A characteristic needs at least a declaration handle and a value handle.
      if (startHandle.Value >= endHandle.Value) { return new List<Characteristic>(); }

      var retList = new List<ICharacteristic>(10);
      var lastUsedHandle = startHandle;
      while (true)
      {
        var characteristicsResult = await AttController.ReadByTypeRequestAsync(startHandle, endHandle, GattConsts.Uuids.CharacteristicUuid, cancellationToken)
          .ConfigureAwait(false);

        if (characteristicsResult.Items.Count == 0) { break; }

        foreach (var item in characteristicsResult.Items)
        {
          var characteristic = CreateCharacteristics(item);
          retList.Add(characteristic);
          // The value handle is the highest handle known so far in this response. The next request
          // starts just after it, so the same declaration is never returned twice.
          lastUsedHandle = characteristic.ValueHandle;
        }

        // Reaching the range's end handle ends the walk without one more request that would only
        // come back empty.
        if (lastUsedHandle >= endHandle)
        {
          break;
        }
        startHandle = lastUsedHandle.AddOneHandle();
      }

      // Descriptor ranges are computed from each characteristic's neighbour, so this runs on the
      // full, unfiltered list. Filtering first would give a characteristic the wrong neighbour and
      // make its range too wide.
      SetDescriptorHandles(retList, endHandle);

      // This function always discovers all Characteristics.
      // Must discover all Characteristics to figure out how many have Descriptors and where the Descriptors are.
      return retList.Where(c => filter(c));
    }

    public async Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken)
    {
      return await DiscoverCharacteristicsWorkerAsync(startHandle, endHandle, c => true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid uuid,
      CancellationToken cancellationToken)
    {
      // The UUID comparison uses Uuid's == operator. All characteristics are still discovered so
      // that descriptor ranges come out right.
      return await DiscoverCharacteristicsWorkerAsync(startHandle, endHandle, c => c.Uuid == uuid, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Discover all characteristics' and descriptors' information of a included service.
    /// </summary>
    /// <param name="service"></param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <returns>the list of discovered characteristics</returns>
    public async Task<IEnumerable<ICharacteristic>> DiscoverAllCharacteristicsAsync(IService service, CancellationToken cancellationToken)
    {
      if (service == null) { throw new ArgumentNullException(nameof(service)); }

      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverAllCharacteristicsAsync(Service: {0})", service.Uuid); }

      return await DiscoverCharacteristicsWorkerAsync(service.StartHandle, service.ServiceEndHandle, c => true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Discovers Specific Characteristics
    /// </summary>
    /// <param name="service">The Service that the Characteristic belongs to</param>
    /// <param name="characteristicsUuid">The characteristic uuid to discover</param>
    /// <param name="exitOnFirstDiscovery">True: return when first characteristic is found, False, all Characteristics</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <returns>The list of found characteristics</returns>
    /// <exception cref="ArgumentNullException">Parameter cannot be null</exception>
    public async Task<IEnumerable<ICharacteristic>> DiscoverSpecificCharacteristicsAsync(IService service, Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      if (service == null) { throw new ArgumentNullException(nameof(service)); }
      if (characteristicsUuid == null) { throw new ArgumentNullException(nameof(characteristicsUuid)); }
      characteristicsUuid.Expect16Or128Bit();
      if (Logger.IsDebugEnabled) { Logger.Debug("DiscoverSpecificCharacteristicsAsync(Service: {0}, UUID: {1}, exitOnFirst: {2})", service.Uuid, characteristicsUuid, exitOnFirstDiscovery); }

      // The filter keeps only characteristics whose UUID matches. With exitOnFirstDiscovery, at
      // most one is returned.
      return await DiscoverCharacteristicsWorkerAsync(service, c => c.Uuid == characteristicsUuid, exitOnFirstDiscovery, cancellationToken)
        .ConfigureAwait(false);
    }

    public Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsDirectAsync(Uuid characteristicsUuid, bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Discovers a characteristic.
    /// </summary>
    /// <param name="service">The Service that the Characteristic belongs to</param>
    /// <param name="filter">The lambda to filter found characteristics. This lambda has the Characteristic as its parameter and
    /// should return True to include the Characteristic in the result, False otherwise.</param>
    /// <param name="exitOnFirstDiscovery">True: return when first characteristic is found, False, all Characteristics</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <returns>The list of found characteristics</returns>
    private async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsWorkerAsync(IService service, Predicate<ICharacteristic> filter, bool exitOnFirstDiscovery,
      CancellationToken cancellationToken)
    {
      return await DiscoverCharacteristicsWorkerAsync(service.StartHandle, service.ServiceEndHandle, filter, exitOnFirstDiscovery, cancellationToken)
        .ConfigureAwait(false);
    }

    private async Task<IEnumerable<ICharacteristic>> DiscoverCharacteristicsWorkerAsync(AttributeHandle minHandle, AttributeHandle maxHandle, Predicate<ICharacteristic> filter,
      bool exitOnFirstDiscovery, CancellationToken cancellationToken)
    {
      // This check matches the public worker: a range of fewer than two handles cannot hold a
      // characteristic.
      if (minHandle.Value >= maxHandle.Value) { return new List<Characteristic>(); }

      var retList = new List<ICharacteristic>(10);
      // Every characteristic read, matched or not, so descriptor ranges use the true neighbours.
      var allList = new List<ICharacteristic>(10);

      var startHandle = minHandle;

      while (true)
      {
        var result = await AttController.ReadByTypeRequestAsync(startHandle, maxHandle, GattConsts.Uuids.CharacteristicUuid, cancellationToken).ConfigureAwait(false);
        if (result.Items.Count == 0) { break; }

        var processedList = new List<ICharacteristic>();
        var lastValueHandle = startHandle;

        foreach (var pair in result.Items)
        {
          var characteristic = CreateCharacteristics(pair);
          allList.Add(characteristic);
          if (exitOnFirstDiscovery && (retList.Count > 0 || processedList.Count > 0))
          {
            // With early exit, the declaration following the match bounds its descriptor range.
            retList.AddRange(processedList);
            SetDescriptorHandles(allList, maxHandle);
            return retList;
          }
          lastValueHandle = characteristic.ValueHandle;
          // The filter sees each characteristic in turn. lastValueHandle is updated before the
          // filter runs, so characteristics that are filtered out still advance the search.
          if (filter(characteristic))
          {
            processedList.Add(characteristic);
          }
        }

        retList.AddRange(processedList);

        var endHandle = lastValueHandle;
        // Once the last value handle reaches maxHandle, the range has been searched completely.
        if (endHandle >= maxHandle) { break; }

        startHandle = endHandle.AddOneHandle();
      }

      SetDescriptorHandles(allList, maxHandle);

      return retList;
    }

    private ICharacteristic CreateCharacteristics(HandleDataPair pair)
    {
      var data = pair.Data.ToArray();
      // The value of a characteristic declaration is laid out as byte 0 for the property flags,
      // bytes 1-2 for the value handle, and bytes 3 onward for a 2-byte or 16-byte UUID.
      var charPropertyValue = (CharProperties)data[0];
      var valueHandle = new AttributeHandle(data, 1);

      // The delegate captures the copied array, so the UUID can be parsed later without reading
      // the response buffer again.
      return _gattFactory.CreateCharacteristic(charPropertyValue, pair.Handle, valueHandle, () => GattHelpers.ReadGattUuid(data, 3));
    }

    /// <summary>
    /// Sets the start and end handles for Descriptors that belongs to a Characteristic.
    /// </summary>
    /// <param name="list">The list of Characteristics to update</param>
    /// <param name="serviceEndHandle">The end handle of the Service</param>
    private static void SetDescriptorHandles(IReadOnlyList<ICharacteristic> list, AttributeHandle serviceEndHandle)
    {
      // Each characteristic's descriptors sit between its value handle and the next
      // characteristic's declaration, so the loop pairs element i - 1 with element i. For example,
      // a value handle of 0x0003 with the next declaration at 0x0006 gives descriptors
      // 0x0004-0x0005. With the next declaration at 0x0004 there is no room, so there are no
      // descriptors.
      for (var i = 1; i < list.Count; i++)
      {
        var prev = list[i - 1];
        // The cast requires every characteristic from the factory to implement ICharacteristicEx.
        // Any other type makes this throw InvalidCastException.
        var prevEx = (ICharacteristicEx)prev;
        if (prev.ValueHandle.Value == list[i].Handle.Value - 1)
        {
          prevEx.SetNoDescriptorHandles();
        }
        else
        {
          prevEx.SetDescriptorHandles(prev.ValueHandle.AddOneHandle(), list[i].Handle.SubOneHandle());
        }
      }

      // The last characteristic has no following declaration, so its range is bounded by the
      // service end handle instead. An empty list skips this step.
      if (list.Count > 0)
      {
        SetDescriptorHandleForLast(list.Last(), serviceEndHandle);
      }
    }

    /// <summary>
    /// Special function for the last Characteristic to set the start and end handles for the last Descriptors that belongs to that Characteristic
    /// </summary>
    /// <param name="last">The last Characteristic in the list being returned</param>
    /// <param name="endHandle">The end handle of the service</param>
    private static void SetDescriptorHandleForLast(ICharacteristic last, AttributeHandle endHandle)
    {
      var lastEx = (ICharacteristicEx)last;
      // A value handle equal to the service end handle leaves no handle for descriptors.
      if (last.ValueHandle == endHandle)
      {
        lastEx.SetNoDescriptorHandles();
        return;
      }

      var descriptorStart = last.ValueHandle.AddOneHandle();
      // A value handle beyond the service end handle means the server reported inconsistent data.
      // This throws rather than setting a range whose start is greater than its end.
      if (descriptorStart > endHandle)
      {
        throw new InvalidGattDataException("Descriptor is outside service handle range");
      }

      // For example, a value handle of 0x0010 with a service end of 0x0014 gives descriptors
      // 0x0011-0x0014.
      lastEx.SetDescriptorHandles(descriptorStart, endHandle);
    }

    #endregion Discover Characteristics 

    #region Discover Descriptors

    /// <summary>
    /// Discovers the descriptors that belong to a characteristic.
    /// </summary>
    /// <param name="characteristic">The characteristics.</param>
    /// <param name="exitOnFirstDiscovery">True: return when first characteristic is found, False, all Characteristics</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task<IEnumerable<IDescriptor>> DiscoverCharacteristicDescriptorsAsync(ICharacteristic characteristic, bool exitOnFirstDiscovery,
      CancellationToken cancellationToken)
    {
      if (characteristic == null) { throw new ArgumentNullException(nameof(characteristic)); }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("DiscoverCharacteristicDescriptors(Characteristic: {0}, exitOnFirst: {1})", characteristic.Uuid, exitOnFirstDiscovery);
      }

      // The descriptor range is set only during characteristic discovery. A characteristic that
      // was not discovered, or that has no room for descriptors, is rejected here before any
      // request is sent.
      if (!characteristic.DescriptorStartHandle.HasValue || !characteristic.DescriptorEndHandle.HasValue) { throw new InvalidOperationException("Characteristic does not have any Descriptors"); }

      var startHandle = characteristic.DescriptorStartHandle.Value;
      var endHandle = characteristic.DescriptorEndHandle.Value;

      FindInformationResponse response;
      // With early exit, a single Find Information request is sent and whatever that one response
      // holds is returned. Otherwise, the whole range is walked.
      if (exitOnFirstDiscovery)
      {
        response = await AttController.FindInformationRequestAsync(startHandle, endHandle, cancellationToken).ConfigureAwait(false);
      }
      else
      {
        response = await AttController.FindInformationRequestAllAsync(startHandle, endHandle, cancellationToken).ConfigureAwait(false);
      }
      // ToList runs the factory now, once per item, rather than each time the caller enumerates
      // the result.
      return response.Items.Select(i => _gattFactory.CreateDescriptor(i.Handle, () => i.Uuid)).ToList();
    }

    public async Task<IEnumerable<IDescriptor>> DiscoverAllDescriptorsAsync(AttributeHandle startHandle, AttributeHandle endHandle, CancellationToken cancellationToken)
    {
      // Unlike the characteristic-based overload, this takes any range and does not require
      // descriptor handles to have been set beforehand.
      var result = await AttController.FindInformationRequestAllAsync(startHandle, endHandle, cancellationToken).ConfigureAwait(false);

      var res = result.Items.Select(i => _gattFactory.CreateDescriptor(i.Handle, () => i.Uuid)).ToList();
      return res;
    }
    #endregion Discover Descriptors


    #region Read/Write Characteristic Values

    /// <summary>
    /// Readss the Characteristics value.The value Handle should be within the service handle range. 7.2.3, 7.3.3 & 7.4.3
    /// </summary>
    /// <param name="valueHandle">Value Handle to read the value from</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <returns>The value of the characteristic</returns>
    public async Task<byte[]> ReadCharacteristicsValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken)
    {
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadCharacteristicsValueAsync(Handle: {0})", valueHandle); }
      var response = await AttController.ReadRequestAsync(valueHandle, cancellationToken).ConfigureAwait(false);
      var retValue = response.Data.ToArray();
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadCharacteristicsValueAsync result : {0} (Handle: {1})", retValue.ToDebugHexString(), valueHandle); }

      return retValue;
    }

    /// <summary>
    /// Reads the value of specific characteristics throughout the GATT.
    /// </summary>
    /// <param name="characteristicsUuid">The UUID of the characteristic to get value from</param>
    public async Task<HandleDataPair> ReadCharacteristicsValueByUuidAsync(Uuid characteristicsUuid, CancellationToken cancellationToken)
    {
      if (characteristicsUuid == null) { throw new ArgumentNullException(nameof(characteristicsUuid)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadServiceCharacteristicsValueByUuid(UUID: {0})", characteristicsUuid); }

      // The search covers the whole handle space, so a UUID that occurs more than once is rejected
      // below instead of one match being picked silently.
      var response = await AttController.ReadByTypeRequestAsync(AttributeHandle.MinHandle, AttributeHandle.MaxHandle, characteristicsUuid, cancellationToken).ConfigureAwait(false);
      if (response.Items.Count == 0) { throw new GattNotFoundException("Characteristic {0} not supported by device", characteristicsUuid); }
      if (response.Items.Count > 1) { throw new GattException("Only expected one Characteristic with UUID {0}", characteristicsUuid); }

      var read = response.Items.First();
      // A Read By Type response carries at most MTU - 4 value bytes per item (one opcode byte, one
      // length byte and a two-byte handle), so a value that fills that space exactly may have been
      // cut short. With an MTU of 23, 19 returned bytes trigger one Read Blob from offset 19, and
      // any bytes it returns are appended.
      if (read.Data.Length == AttController.MtuSize - 4)
      {
        var result = await AttController.ReadBlobRequestAsync(read.Handle, read.Data.Length, cancellationToken).ConfigureAwait(false);
        // An empty blob means the value was exactly MTU - 4 bytes long, so the first read is kept
        // unchanged.
        if (result.Data.Length != 0)
        {
          var concatData = read.Data.Concat(result.Data);
          read = new HandleDataPair(read.Handle, concatData.ToArray());
        }
      }
      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("ReadCharacteristicsValueByUuid result : {0} (UUID: {1})", read.Data.ToDebugHexString(), characteristicsUuid);
      }
      return read;
    }

    /// <summary>
    /// Reads the value of specific characteristics from the service range
    /// </summary>
    /// <param name="service">The Service in which the Characteristics belongs</param>
    /// <param name="characteristicsUuid">The UUID of the characteristic to get value from</param>
    public async Task<HandleDataList> ReadServiceCharacteristicsValueByUuidAsync(IService service, Uuid characteristicsUuid, CancellationToken cancellationToken)
    {
      if (service == null) { throw new ArgumentNullException(nameof(service)); }
      if (characteristicsUuid == null) { throw new ArgumentNullException(nameof(characteristicsUuid)); }

      if (Logger.IsDebugEnabled) { Logger.Debug("ReadServiceCharacteristicsValueByUuid(Service: {0}, UUID: {1})", service.Uuid, characteristicsUuid); }

      var response = await AttController.ReadByTypeRequestAsync(service.StartHandle, service.ServiceEndHandle, characteristicsUuid, cancellationToken)
        .ConfigureAwait(false);

      // No length or blob handling is done here, so values at the MTU - 4 limit are returned as
      // received.
      return new HandleDataList(response.Items);
    }

    /// <summary>
    /// Reads the value of specific characteristics from the service range
    /// </summary>
    /// <param name="startHandle">Start Handle to search from</param>
    /// <param name="endHandle">End Handle to stop the search</param>
    /// <param name="characteristicsUuid">The UUID of the characteristic to get value from</param>
    public async Task<HandleDataList> ReadCharacteristicsValueByUuidAsync(AttributeHandle startHandle, AttributeHandle endHandle, Uuid characteristicsUuid,
      CancellationToken cancellationToken)
    {
      if (characteristicsUuid == null) { throw new ArgumentNullException(nameof(characteristicsUuid)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadCharacteristicsValueByUuidAsync(Handle range: [{0} - {1}], UUID: {2})", startHandle, endHandle, characteristicsUuid); }

      var response = await AttController.ReadByTypeRequestAsync(startHandle, endHandle, characteristicsUuid, cancellationToken).ConfigureAwait(false);

      return new HandleDataList(response.Items);
    }

    /// <summary>
    /// Reads a Characteristics value that is longer than MTU size.
    /// </summary>
    /// <param name="valueHandle">Value Handle to read the value from</param>
    /// <param name="startOffset">An optional parameter to specify the value at an offset for large values. 
    /// The server shall provide as much of the data as possible based on MTU size. 
    /// Caller shall pass the offset consisting the summed byte length of returned data</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <returns></returns>
    public async Task<byte[]> ReadCharacteristicsLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken)
    {
      // Negative offsets are rejected locally. Offsets past the end of the value are left to the
      // server to answer.
      if (startOffset < 0) { throw new ArgumentOutOfRangeException(nameof(startOffset), "Index must be positive"); }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("ReadChReadCharacteristicsLongValueAsyncaracteristicsLongValue(Handle: {0}, StartOffset: {1})", valueHandle, startOffset);
      }

      return await AttController.ReadLongValueAsync(valueHandle, startOffset, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a set of Characteristics values. Values can be long = Larger than MTU - 4
    /// No length information is returned from this request
    /// </summary>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <param name="attributeHandles">Array of Attribute Handles</param>
    public async Task<byte[]> ReadMultipleCharacteristicValuesAsync(CancellationToken cancellationToken, params AttributeHandle[] attributeHandles)
    {
      if (attributeHandles == null) { throw new ArgumentNullException(nameof(attributeHandles)); }
      // An empty handle list is rejected before any request is sent.
      if (attributeHandles.Length == 0) { throw new ArgumentException("Must specify some Attribute Handles"); }
      // A single handle is read with a plain Read request, because Read Multiple needs at least
      // two handles.
      if (attributeHandles.Length == 1) { return await ReadCharacteristicsValueAsync(attributeHandles[0], cancellationToken).ConfigureAwait(false); }

      if (Logger.IsDebugEnabled) { Logger.Debug("ReadMultipleCharacteristicValues(Handles: [{0}])", string.Join(", ", attributeHandles.Select(ah => ah.ToString()))); }

      var result = await AttController.ReadMultipleRequestAsync(cancellationToken, attributeHandles).ConfigureAwait(false);
      // The returned values are concatenated with no length fields, so the caller must know each
      // value's size to split them.
      return result.Data.ToArray();
    }

    /// <summary>
    /// Reads a set of Characteristics values. Values can be long = Larger than MTU - 4
    /// length information is returned from this call
    /// </summary>
    /// <param name="attributeHandles">Attribute Handles</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task<ReadMultipleVariableResponse> ReadMultipleVariableCharacteristicValuesAsync(IEnumerable<AttributeHandle> attributeHandles,
      CancellationToken cancellationToken)
    {
      if (attributeHandles == null) { throw new ArgumentNullException(nameof(attributeHandles)); }

      // Read Multiple Variable requires at least two handles. Note that Count() enumerates the
      // sequence once here, and it is enumerated again later.
      if (attributeHandles.Count() < 2) { throw new ArgumentException("Must specify at least two Handles"); }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("ReadMultipleVariableCharacteristicValuesAsync(Handles: [{0}])", string.Join(", ", attributeHandles.Select(ah => ah.ToString())));
      }
      return await AttController.ReadMultipleVariableRequestAsync(attributeHandles, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Characteristics value to a valid handle.
    /// </summary>
    /// <param name="valueHandle">The handle the value belongs to</param>
    /// <param name="value">The value to write, limited to data length = MTU-3</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <exception cref="ArgumentException">Thrown if data is larger than MTU</exception>
    public async Task WriteCharacteristicValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteCharacteristicValueAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }

      // Oversized data is rejected here, before anything goes over the air.
      CheckMtuSize(value.Length);
      await AttController.WriteRequestAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Characteristics value to a valid handle. This is fire and forget. No response from server, even in cases of failure.
    /// </summary>
    /// <param name="valueHandle">The handle the value belongs to</param>
    /// <param name="value">The value to write, limited to data length = MTU-3</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    /// <exception cref="ArgumentException">Thrown if data is larger than MTU</exception>
    public async Task WriteCharacteristicValueNoResponseAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteCharacteristicValueNoResponseAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }

      // A write without response gets no error back from the server, so the size check here is the
      // only place an oversized value is caught.
      CheckMtuSize(value.Length);
      await AttController.WriteCommandAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Characteristics value to a valid handle for value larger than MTU size.
    /// </summary>
    /// <param name="valueHandle">The characteristics's value handle</param>
    /// <param name="value">Value whose length can be larger than MTU</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteCharacteristicLongValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      // This check only decides whether to log. The value is always sent with a bulk write,
      // whatever its length.
      if (WriteDataFitMtuSize(value.Length) && Logger.IsTraceEnabled)
      {
        Logger.Trace("WriteCharacteristicLongValueAsync(Handle: {0}, ...) - Data smaller than MTU size ({1}). using WriteCharacteristicValue instead. Value: {2}"
          , valueHandle, AttController.MtuSize, value.ToDebugHexString());
      }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteCharacteristicLongValueAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }
      await AttController.BulkWriteRequestAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Characteristics value reliably
    /// Applicable to Characteristics with ExtendedPropertyValue
    /// </summary>
    /// <param name="valueHandle">The characteristics's value handle</param>
    /// <param name="offset">Value offset, normally is '0'</param>
    /// <param name="value">Value whose length can be larger than MTU</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteReliableCharacteristicValueAsync(AttributeHandle valueHandle, ushort offset, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      // The offset and the value go unchanged to the controller, which performs the reliable write
      // sequence.
      Logger.Debug("WriteReliableCharacteristicValue(Handle: {0}, Offset {1}, Value: {2})", valueHandle, offset, LoggingHelpers.DebugBufferToString(value));
      await AttController.BulkWriteReliableRequestAsync(valueHandle, offset, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Long Writes a Characteristics value reliably
    /// Applicable to Characteristics with ExtendedPropertyValue
    /// </summary>
    /// <param name="valueHandle">The characteristics's value handle</param>
    /// <param name="offset">Value offset, normally is '0'</param>
    /// <param name="value">Value whose length can be larger than MTU</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteLongValueAsync(AttributeHandle valueHandle, ushort offset, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      Logger.Debug("WriteLongValueAsync(Handle: {0}, Offset: {1}, Value: {2})", valueHandle, offset, LoggingHelpers.DebugBufferToString(value));
      await AttController.BulkWriteReliableRequestAsync(valueHandle, offset, value, cancellationToken).ConfigureAwait(false);
    }

    #endregion Read/Write Characteristic Values

    #region Read/Write Descriptor Values

    /// <summary>
    /// Reads the value of a descriptor
    /// </summary>
    /// <param name="valueHandle">Value Handle to read from</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task<byte[]> ReadDescriptorValueAsync(AttributeHandle valueHandle, CancellationToken cancellationToken)
    {
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadDescriptorValueAsync(Handle: {0})", valueHandle); }
      var response = await AttController.ReadRequestAsync(valueHandle, cancellationToken).ConfigureAwait(false);
      var retValue = response.Data.ToArray();
      if (Logger.IsDebugEnabled) { Logger.Debug("ReadDescriptorValueAsync result : {0} (Handle: {1})", retValue.ToDebugHexString(), valueHandle); }

      return retValue;
    }

    /// <summary>
    /// Reads a Descriptor value that is large than MTU size
    /// </summary>
    /// <param name="valueHandle">Value Handle to read from</param>
    /// <param name="startOffset">An optional parameter to specify the value at an offset for large values. 
    /// The server shall provide as much of the data as possible based on MTU size. 
    /// Caller shall pass the offset consisting the summed byte length of returned data</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task<byte[]> ReadDescriptorLongValueAsync(AttributeHandle valueHandle, int startOffset, CancellationToken cancellationToken)
    {
      // The same offset rule applies as for characteristic long reads.
      if (startOffset < 0) { throw new ArgumentOutOfRangeException(nameof(startOffset), "Index must be positive"); }
      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("ReadDescriptorLongValue(Handle: {0}, StartOffset: {1})", valueHandle, startOffset);
      }
      return await AttController.ReadLongValueAsync(valueHandle, startOffset, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// /// Writes a Descriptors value to a valid handle.
    /// </summary>
    /// <param name="valueHandle">The handle the value belongs to</param>
    /// <param name="value">The value to write, limited to data length = MTU-3</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteDescriptorValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteDescriptorValueAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }

      await AttController.WriteRequestAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Descriptors value to a valid handle for values larger than MTU size
    /// </summary>
    /// <param name="valueHandle">The handle the value belongs to</param>
    /// <param name="value">The value to write</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteDescriptorLongValueAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      // As with characteristics, the size only affects logging, and a bulk write is always used.
      if (WriteDataFitMtuSize(value.Length) && Logger.IsTraceEnabled)
      {
        Logger.Trace("WriteDescriptorLongValueAsync(Handle: {0}, ...) - Data smaller than MTU size ({1}). using WriteCharacteristicValue instead. Value: {2}"
          , valueHandle, AttController.MtuSize, value.ToDebugHexString());
      }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteDescriptorLongValueAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }
      await AttController.BulkWriteRequestAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a Descriptors value to a valid handle. This is fire and forget. No response from server, even in cases of failure.
    /// </summary>
    /// <param name="valueHandle">The handle the value belongs to</param>
    /// <param name="value">The value to write, limited to data length = MTU-3</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation</param>
    public async Task WriteDescriptorValueNoResponseAsync(AttributeHandle valueHandle, byte[] value, CancellationToken cancellationToken)
    {
      if (value == null) { throw new ArgumentNullException(nameof(value)); }
      if (Logger.IsDebugEnabled) { Logger.Debug("WriteDescriptorValueNoResponseAsync(Handle: {0}, Value: {1})", valueHandle, value.ToDebugHexString()); }
      await AttController.WriteCommandAsync(valueHandle, value, cancellationToken).ConfigureAwait(false);
    }

    #endregion Read/Write Descriptor Values

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void CheckMtuSize(int dataLength)
    {
      // Throwing ArgumentException directs the caller to the long-write methods for larger values.
      if (!WriteDataFitMtuSize(dataLength))
      {
        throw new ArgumentException($"Data ({dataLength} bytes) does not fit in MTU buffer (max {AttController.MtuSize - 3} bytes). Use Write Long instead");
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool WriteDataFitMtuSize(int dataLength)
    {
      // Opcode and handle take 3 bytes of the MTU size reported by the controller.
      return dataLength <= AttController.MtuSize - 3;
    }
  }
}
