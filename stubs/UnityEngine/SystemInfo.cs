// Stand-in for the engine (UnityEngine): SystemInfo, this machine as a player without a graphics device sees it.
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public static class SystemInfo
	{
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
		/// <summary>
		/// Gives only x86_64 or x86 from the operating system's bitness, while the engine's
		/// processorType names the processor model.
		/// </summary>
		public static string processorType { get { return Environment.Is64BitOperatingSystem ? "x86_64" : "x86"; } }
		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static string graphicsDeviceVendor { get { return ""; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static int graphicsDeviceID { get { return 0; } }
		public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Null; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static bool graphicsMultiThreaded { get { return false; } }
		public static int graphicsShaderLevel { get { return 0; } }

		// In MB, from /proc/meminfo (0 where it cannot be read).
		public static int systemMemorySize
		{
			get
			{
				try
				{
					foreach (string line in File.ReadAllLines("/proc/meminfo"))
						if (line.StartsWith("MemTotal:"))
							return (int)(long.Parse(line.Substring(9).Trim().Split(' ')[0]) / 1024);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
				return 0;
			}
		}
	}
}
