/*
 * Lists the assemblies that the runtime report should describe, grouped under section headers.
 * Each header is an entry whose Assembly is null. The other entries resolve their assembly from a
 * type it defines, or from NibelungReferencedAssemblies for NLog.
 */
using System.Collections.Generic;
using System.Reflection;
using Syvonor.Core;
using Syvonor.Device;
using Syvonor.Domain;
using Syvonor.HCI.Manager;
using Syvonor.Updater;

namespace Syvonor.CPD.Helpers
{
	public static class RuntimeInfoDumperReferences
	{
		public static IDictionary<string, Assembly> GetNibelungReferences()
		{
			// Keys must be unique, because the collection initializer calls Add, which throws on a
			// duplicate key.
			return new Dictionary<string, Assembly>
			{
				{"CPD", null}, // header line
				{"CPD Core", typeof (NibelungCpdLib).Assembly},
				{"Nibelung", null}, // header line
				{"Core", typeof (Syvonor.Core.NibelungCoreLib).Assembly},
				{"Device", typeof (Syvonor.Device.NibelungDeviceLib).Assembly},
				{"NoahLink", typeof (Syvonor.NoahLink.NibelungNoahLinkLib).Assembly},
				{"Domain", typeof (Syvonor.Domain.NibelungDomainLib).Assembly},
				{"Communication", typeof (Syvonor.Communication.NibelungComLib).Assembly},
				{"Communication.Base", typeof (Syvonor.Communication.Base.NibelungComBaseLib).Assembly},
				{"ATT", typeof (Syvonor.ATT.NibelungAttLib).Assembly},
				{"GAP", typeof (Syvonor.GAP.NibelungGapLib).Assembly},
				{"GATT", typeof (Syvonor.GATT.NibelungGattLib).Assembly},
				{"HCI", typeof (Syvonor.HCI.NibelungHciLib).Assembly},
				{"SMP", typeof (Syvonor.SMP.NibelungSmpLib).Assembly},
				{"L2CAP", typeof (Syvonor.L2CAP.NibelungL2CapLib).Assembly},
				{"Updater", typeof (Syvonor.Updater.NibelungUpdaterLib).Assembly},
				{"External", null}, // header line
				{"NLog", NibelungReferencedAssemblies.GetNLogReference()},

			};

		}
	}
}
