/*
 * Exposes the assembly that defines the logging ILogger type.
 */
using System.Reflection;
using Syvonor.Logging;

namespace Syvonor.HCI.Manager
{
	public static class NibelungReferencedAssemblies
	{
		public static Assembly GetNLogReference() => typeof(ILogger).Assembly;
	}
}
