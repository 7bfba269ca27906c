/*
 * Runs WMI queries and flattens the properties of the returned objects into one dictionary keyed
 * by property name. Null property values become "N/A".
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Syvonor.CPD.Helpers
{
	class WmiHelpers
	{
		private const string NaString = "N/A";

		public static IDictionary<string, object> GetWmiProperties(string wmiClass)
		{
			var output = new Dictionary<string, object>();
			using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
			using (var collection = searcher.Get())
			{
				foreach (var oo in collection)
				{
					foreach (var pp in oo.Properties)
					{
						// If the query returns several objects, later ones overwrite earlier
						// values that share a property name.
						output[pp.Name] = pp.Value ?? NaString;
					}
				}
			}
			return output;
		}

		public static IDictionary<string, object> GetWmiProperties(string wmiClass, params string[] properties)
		{
			var output = new Dictionary<string, object>();
			// Only the requested property names are selected, and the same names are then read
			// back from each result.
			var query = string.Join(",", properties);
			using (var searcher = new ManagementObjectSearcher("SELECT " + query + " FROM " + wmiClass))
			using (var collection = searcher.Get())
			{
				foreach (var oo in collection)
				{
					foreach (var key in properties)
					{
						var pp = oo.Properties[key];
						output[pp.Name] = pp.Value ?? NaString;
					}
				}
			}
			return output;
		}
	}
}
