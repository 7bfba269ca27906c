/*
 * Builds a formatted text report of the runtime environment. It includes OS, process bitness,
 * runtime version, CPU, memory, thread pool, thread count, cultures, and the file version and
 * build type of each assembly the caller supplies. Values come from WMI queries, the environment
 * and reflection. Everything is collected into one flat list of name/value strings.
 * InsertLineBreakers then sizes separator rows to the widest entries, and the pairs go to
 * ApiLoggingHelpers.DumpRawParms for the final text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Syvonor.Core;

namespace Syvonor.CPD.Helpers
{
	public class RuntimeInfoDumper
	{
		public delegate IDictionary<string, Assembly> GetNibelungReferencesDelegate();

		public string GetRuntimeInfo(GetNibelungReferencesDelegate getNibelungReferences)
		{
			if (getNibelungReferences == null)
			{
				throw new ArgumentNullException(nameof(getNibelungReferences));
			}

			// A single CIM_OperatingSystem query supplies both the OS description and the memory
			// figures.
			var cimOsInfo = WmiHelpers.GetWmiProperties("CIM_OperatingSystem");

			var bitSize = BitSizeFromBool(IntPtr.Size == 8);
			var osInfo = GetOsInfo(cimOsInfo);
			var memory = GetMemoryInfo(cimOsInfo);
			var cpu = GetCPUInfo();
			var elevation = IsLocalAdmin() ? "Local Admin" : "Limited";
			var numberOfThreads = Process.GetCurrentProcess().Threads.Count;

			// A flat list in which even indexes hold names and odd indexes hold values; every
			// helper below must add exactly two entries to keep that pairing.
			var parms = new List<string>();

			void AddParm(string name, object value)
			{
				parms.Add(name);
				parms.Add(value.ToString());
			}

			void AddTuple(Tuple<string, string> tp)
			{
				parms.Add(tp.Item1);
				parms.Add(tp.Item2);
			}

			// The "-" placeholders mark separator rows; InsertLineBreakers later replaces them
			// with dash runs sized to the column widths.
			void AddLine()
			{
				parms.Add("-");
				parms.Add("-");
			}

			var threadPoolInfo = GetThreadpoolSetup();

			AddParm("OS Version", osInfo);
			AddParm("32/64 Bit Process", bitSize);
			AddParm(".NET Framework", GetDotNetVersionString());
			AddParm("CPU", cpu);
			AddParm("Memory", memory);
			AddParm("Threadpool Config", threadPoolInfo);
			AddParm("Number of threads", numberOfThreads);
			AddParm("Elevation", elevation);
			AddLine();

			// Culture info
			AddParm("Installed UI Language", DumpLanguage(CultureInfo.InstalledUICulture));
			AddParm("Current UI Language", DumpLanguage(CultureInfo.CurrentUICulture));
			AddParm("Current Language", DumpLanguage(CultureInfo.CurrentCulture)); // NOTE: culture is CurrentUI on WinXP
			AddLine();

			// Entries with a null Assembly become header rows whose value is null.
			foreach (var refLine in getNibelungReferences())
			{
				AddTuple(FormatReference(refLine));
			}

			InsertLineBreakers(parms);

			return ApiLoggingHelpers.DumpRawParms(parms.ToArray());
		}

		private static string GetThreadpoolSetup()
		{
			ThreadPool.GetAvailableThreads(out var worker, out var completionPort);
			return string.Format("Max Worker Threads: {0}, Max UI Threads: {1}", worker, completionPort);
		}

		private static string DumpLanguage(CultureInfo culture)
		{
			// The English name is appended in quotes only when it differs from the display name.
			var eqPart = culture.DisplayName == culture.EnglishName ? string.Empty : " = '" + culture.EnglishName + "'";

			return culture.Name + " ('" + culture.DisplayName + "'" + eqPart + ") [" + culture.TwoLetterISOLanguageName + "/" + culture.ThreeLetterISOLanguageName + "/" + culture.ThreeLetterWindowsLanguageName + "]";
		}

		/// <summary>
		/// The WMI numbers are in kilobytes and are converted to bytes for FormatBytes. The casts
		/// require the WMI values to be boxed ulong.
		/// </summary>
		private static string GetMemoryInfo(IDictionary<string, object> cimOsInfo)
		{
			// Example: a TotalVisibleMemorySize of 8388608 KB becomes 8589934592 bytes, which
			// FormatBytes divides down three times to "8 GB".
			var totalMem = FormatBytes((ulong) cimOsInfo["TotalVisibleMemorySize"] * 1024UL);
			var physicalMemFree = FormatBytes((ulong) cimOsInfo["FreePhysicalMemory"] * 1024UL);
			var virtualMemFree = FormatBytes((ulong) cimOsInfo["FreeVirtualMemory"] * 1024UL);
			return $"{totalMem} Installed, {physicalMemFree} Physical Free, {virtualMemFree} Virtual Free";
		}

		private static string GetOsInfo(IDictionary<string, object> cimOsInfo)
		{
			return $"{cimOsInfo["Caption"].ToString().Trim()}, {cimOsInfo["CSDVersion"]} (version: {cimOsInfo["Version"]}, build: {cimOsInfo["BuildNumber"]})";
		}

		private static bool IsLocalAdmin()
		{
			return false;
		}

		private static string GetCPUInfo()
		{
			var win32ProcessorInfo = WmiHelpers.GetWmiProperties("Win32_Processor", "Name", "Manufacturer");
			return $"{win32ProcessorInfo["Manufacturer"]} {win32ProcessorInfo["Name"]}";
		}

		/// <summary>
		/// showBuildInfo adds a "(DEBUG build)" or "(Release build)" suffix after the file version.
		/// </summary>
		private static string GetAssemblyVersion(Assembly assembly, bool showBuildInfo)
		{
			// Dynamic assembly (CodeDom) might not have location set
			if (String.IsNullOrEmpty(assembly.Location))
			{
				return "";
			}

			var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
			var isDebug = IsAssemblyDebugBuild(assembly);

			if (!showBuildInfo)
			{
				return fvi.FileVersion;
			}

			return fvi.FileVersion + "  (" + (isDebug ? "DEBUG" : "Release") + " build)";
		}

		public static bool IsAssemblyDebugBuild(Assembly assembly)
		{
			// Takes IsJITTrackingEnabled from the first DebuggableAttribute found; an assembly
			// without that attribute counts as non-debug (false).
			return assembly.GetCustomAttributes(false).OfType<DebuggableAttribute>().Select(da => da.IsJITTrackingEnabled).FirstOrDefault();
		}

		private static string GetDotNetVersionString()
		{
			return Environment.Version.ToString();
		}

		private static string BitSizeFromBool(bool is64Bit)
		{
			return is64Bit ? "64-bit" : "32-bit";
		}

		private static string FormatBytes(ulong bytes)
		{
			// dblSByte keeps the fractional quotient for display while bytes is integer-divided to
			// drive the loop. For example, 1536 gives one pass, 1.5 and "KB", printed as "1.5 KB".
			string[] Suffix = {"B", "KB", "MB", "GB", "TB"};
			var i = 0;

			double dblSByte = bytes;

			while (i < Suffix.Length && bytes >= 1024)
			{
				dblSByte = bytes/1024.0;
				++i;
				bytes /= 1024;
			}

			return $"{dblSByte:0.##} {Suffix[i]}";
		}

		private static Tuple<string, string> FormatReference(KeyValuePair<string, Assembly> reference)
		{
			// Header entries with no assembly get a null version, which InsertLineBreakers skips
			// when measuring widths.
			var versionText = reference.Value == null ? null : GetAssemblyVersion(reference.Value, true);
			return new Tuple<string, string>(reference.Key + ":", versionText);
		}

		/// <summary>
		/// Measures the widest name (even index) and the widest non-null value (odd index). It then
		/// replaces each "-" placeholder with a dash run of that width, one dash longer on the name
		/// side.
		/// </summary>
		private static void InsertLineBreakers(IList<string> parms)
		{
			var maxLeft = 0;
			var maxRight = 0;
			for (var i = 0; i < parms.Count; i++)
			{
				var parm = parms[i];
				if (i%2 == 0)
				{
					maxLeft = Math.Max(maxLeft, parm.Length);
				}
				else if (parm != null)
				{
					maxRight = Math.Max(maxRight, parms[i].Length);
				}
			}

			var leftLineBreak = new string('-', maxLeft + 1);
			var rightLineBreak = new string('-', maxRight);
			for (var i = 0; i < parms.Count; i++)
			{
				if (parms[i] == "-")
				{
					if (i%2 == 0)
					{
						parms[i] = leftLineBreak;
					}
					else
					{
						parms[i] = rightLineBreak;
					}
				}
			}
		}
	}
}
