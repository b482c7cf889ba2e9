/*
 * Lists the local TCP listeners and UDP endpoints for IPv4 and IPv6, and tags each one with
 * details of its owning process. GetAllConnections reads the four iphlpapi tables through
 * GetTcpConnections and GetUdpConnections, dropping loopback addresses. It then resets the
 * per-call PID cache and fills each row through UpdateWithPidDetails. GetPidDetail gathers the
 * name, path, services and version strings, falling back in turn to WMI service data, a registry
 * map of services keyed by executable name, WMI process data and a search of PATH. The registry
 * map and the PATH list are built on first use and kept for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Globalization;
using System.IO;

namespace CloseTheDoor
{
	class libDllIp
	{
		/// <summary>
		/// Protocol tag stored in each CONNECTION_INFO; the v6 members mark rows read from the
		/// AF_INET6 tables.
		/// </summary>
		public enum teProtocol
		{
			TCP = 0,
			UDP = 1,
			TCPv6 = 2,
			UDPv6 = 3,
		}
		/// <summary>
		/// Windows uses PID 4 for the System process; GetPidDetail records only the process name
		/// for it.
		/// </summary>
		public const int gnPidSystem = 4;

		private const int MIB_TCP_STATE_CLOSED = 1;
		private const int MIB_TCP_STATE_LISTEN = 2;
		private const int MIB_TCP_STATE_SYN_SENT = 3;
		private const int MIB_TCP_STATE_SYN_RCVD = 4;
		private const int MIB_TCP_STATE_ESTAB = 5;
		private const int MIB_TCP_STATE_FIN_WAIT1 = 6;
		private const int MIB_TCP_STATE_FIN_WAIT2 = 7;
		private const int MIB_TCP_STATE_CLOSE_WAIT = 8;
		private const int MIB_TCP_STATE_CLOSING = 9;
		private const int MIB_TCP_STATE_LAST_ACK = 10;
		private const int MIB_TCP_STATE_TIME_WAIT = 11;
		private const int MIB_TCP_STATE_DELETE_TCB = 12;

		/// <summary>
		/// Text form of ::1; IPv6 rows are filtered by comparing their address string against it.
		/// </summary>
		public static string gsIPv6Loopback = IPAddress.IPv6Loopback.ToString();
		public static string gsIPv6None = IPAddress.IPv6None.ToString();
		public static string gsIPv6Any = IPAddress.IPv6Any.ToString();

		/// <summary>
		/// Directories from PATH, each ending in a backslash, filled on the first call to
		/// FindExecPath_EnvPath and never rebuilt.
		/// </summary>
		private static List<string> glEnvPath = null;
		/// <summary>
		/// Map from a lowercase executable name without extension to its image path and service
		/// names; built on the first FindExecPath_Services call and then reused.
		/// </summary>
		private static Dictionary<string, SERVICE_REGINFO> glServices = null;
		/// <summary>
		/// Loopback address as the raw uint found in localAddr, which holds the address bytes in
		/// network order; IPv4 rows equal to it are skipped.
		/// </summary>
		private const long gnIpLocalhost = 16777343; //0x0100007F

		/// <summary>
		/// One local endpoint and its owner. Only ipEndPoint, eProtocol and nPid come from the
		/// socket tables; the string fields are filled later by UpdateWithPidDetails and stay null
		/// when the process could not be opened.
		/// </summary>
		public struct CONNECTION_INFO
		{
			public IPEndPoint ipEndPoint;
			public teProtocol eProtocol;
			public int nPid;

			public string sProcessName;
			public string sServices;
			public string sPathName;
			public string sCompany;
			public string sProductName;
			public string sDescription;
		};

		

		private enum TCP_TABLE_CLASS : int
		{
			TCP_TABLE_BASIC_LISTENER,
			TCP_TABLE_BASIC_CONNECTIONS,
			TCP_TABLE_BASIC_ALL,
			TCP_TABLE_OWNER_PID_LISTENER,
			TCP_TABLE_OWNER_PID_CONNECTIONS,
			TCP_TABLE_OWNER_PID_ALL,
			TCP_TABLE_OWNER_MODULE_LISTENER,
			TCP_TABLE_OWNER_MODULE_CONNECTIONS,
			TCP_TABLE_OWNER_MODULE_ALL
		};

		private enum UDP_TABLE_CLASS : int
		{
			UDP_TABLE_BASIC,
			UDP_TABLE_OWNER_PID,
			UDP_TABLE_OWNER_MODULE
		}

		/// <summary>
		/// Row returned for AF_INET6 with the owner-PID class. Addresses are 16 raw bytes, and each
		/// port takes four bytes, of which the first two carry the port in network byte order.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MIB_TCP6ROW_OWNER_PID
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] ucLocalAddr;

			public byte localScopeId1;
			public byte localScopeId2;
			public byte localScopeId3;
			public byte localScopeId4;

			public byte localPort1;
			public byte localPort2;
			public byte localPort3;
			public byte localPort4;

			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] ucRemoteAddr;

			public byte remoteScopeId1;
			public byte remoteScopeId2;
			public byte remoteScopeId3;
			public byte remoteScopeId4;
			public byte remotePort1;
			public byte remotePort2;
			public byte remotePort3;
			public byte remotePort4;
			public uint state;
			public int owningPid;
		}

		/// <summary>
		/// Only dwNumEntries is read through this type; the single row field marks where the row
		/// array begins, and that array is walked by pointer arithmetic.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MIB_TCP6TABLE_OWNER_PID
		{
			public uint dwNumEntries;
			private MIB_TCP6ROW_OWNER_PID table;
		}

		/// <summary>
		/// IPv4 row: state, address as a uint in network byte order, ports as four bytes each, then
		/// the owning PID.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MIB_TCPROW_OWNER_PID
		{
			public uint state;
			public uint localAddr;
			public byte localPort1;
			public byte localPort2;
			public byte localPort3;
			public byte localPort4;
			public uint remoteAddr;
			public byte remotePort1;
			public byte remotePort2;
			public byte remotePort3;
			public byte remotePort4;
			public int owningPid;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct MIB_TCPTABLE_OWNER_PID
		{
			public uint dwNumEntries;
			private MIB_TCPROW_OWNER_PID table;
		}

		/// <summary>
		/// UDP rows carry only the local side, so they have no state and no remote address.
		/// </summary>
		public struct MIB_UDP6ROW_OWNER_PID
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] ucLocalAddr;
			public uint localScopeId;
			public byte localPort1;
			public byte localPort2;
			public byte localPort3;
			public byte localPort4;
			public int owningPid;
		};

		public struct MIB_UDP6TABLE_OWNER_PID
		{
			public int dwNumEntries;
			public MIB_UDP6ROW_OWNER_PID table;
		}

		public struct MIB_UDPROW_OWNER_PID
		{
			public uint localAddr;
			public byte localPort1;
			public byte localPort2;
			public byte localPort3;
			public byte localPort4;
			public int owningPid;
		};

		public struct MIB_UDPTABLE_OWNER_PID
		{
			public int dwNumEntries;
			public MIB_UDPROW_OWNER_PID table;
		}

		/// <summary>
		/// Called twice per table: first with a null buffer to learn the needed size through
		/// dwOutBufLen, then with a buffer of that size. ipVersion takes AF_INET or AF_INET6.
		/// </summary>
		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort, int ipVersion, UDP_TABLE_CLASS tblClass, int reserved);

		private struct PROCESS_INFO
		{
			public string sCommandLine;
			public string sExecutablePath;
		};

		private struct SERVICE_INFO
		{
			public string sServices;
			public string sPathName;
		};

		/// <summary>
		/// Asks WMI for every service hosted in the given process. Names are joined in result
		/// order, so services A and B give "A, B". The path comes from the last result and is
		/// passed through lib_Shell.GetExecutableFromFullCommand. With no results, both fields stay
		/// null.
		/// </summary>
		private static SERVICE_INFO GetServiceInfos(int nProcessId)
		{
			string sQuery = "SELECT Name, PathName FROM Win32_Service WHERE ProcessId=" + nProcessId.ToString();
			ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(sQuery);
			List<ManagementObject> lMoRes = new List<ManagementObject>();
			foreach (ManagementObject moRes in moSearcher.Get())
			{
				lMoRes.Add(moRes);
			}

			SERVICE_INFO serviceInfo = new SERVICE_INFO();
			string sPathName = null;
			if (lMoRes.Count > 0)
			{
				foreach (ManagementObject moRes in lMoRes)
				{
					string sName = (string)moRes["Name"];

					if (serviceInfo.sServices == null)
						serviceInfo.sServices = sName;
					else
						serviceInfo.sServices = serviceInfo.sServices + ", " + sName;

					sPathName = (string)moRes["PathName"];
				}
			}
			if (sPathName != null)
			{
				sPathName = lib_Shell.GetExecutableFromFullCommand(sPathName);
			}
			serviceInfo.sPathName = sPathName;

			return serviceInfo;
		}
		/// <summary>
		/// Reads the command line and executable path of the process from WMI. Only the first
		/// result is used, and both fields stay null when none is found, for example after the
		/// process has ended.
		/// </summary>
		private static PROCESS_INFO GetProcessInfos(int nProcessId)
		{
			string sQuery = "SELECT CommandLine, ExecutablePath FROM Win32_Process WHERE ProcessId=" + nProcessId.ToString();
			ManagementObjectSearcher moSearcher = new ManagementObjectSearcher(sQuery);
			List<ManagementObject> lMoRes = new List<ManagementObject>();
			foreach (ManagementObject moRes in moSearcher.Get())
			{
				lMoRes.Add(moRes);
			}

			PROCESS_INFO processInfo = new PROCESS_INFO();
			if (lMoRes.Count > 0)
			{
				foreach (ManagementObject moRes in lMoRes)
				{
					processInfo.sCommandLine = (string)moRes["CommandLine"];
					processInfo.sExecutablePath = (string)moRes["ExecutablePath"];
					break;
				}
			}

			return processInfo;
		}

		/// <summary>
		/// Per-call cache from PID to the array built by GetPidDetail, indexed by ePidDetail.
		/// GetAllConnections replaces it before filling rows, so each PID is looked up once per
		/// call, and the cache must exist before UpdateWithPidDetails runs.
		/// </summary>
		private static Dictionary<int, object[]> gdPidDetail;

		/// <summary>
		/// Copies cached or freshly gathered details into the row. CONNECTION_INFO is a struct, so
		/// the ref parameter is what lets the caller's array element change.
		/// </summary>
		private static void UpdateWithPidDetails(ref CONNECTION_INFO connectionInfo)
		{
			int nPid = connectionInfo.nPid;

			object[] oDetails;
			if (gdPidDetail.ContainsKey(nPid))
				oDetails = gdPidDetail[nPid];
			else
			{
				oDetails = GetPidDetail(nPid);
				gdPidDetail.Add(nPid, oDetails);
			}

			connectionInfo.sProcessName = (string)oDetails[(int)ePidDetail.sProcessName];
			connectionInfo.sServices = (string)oDetails[(int)ePidDetail.sServices];
			connectionInfo.sPathName = (string)oDetails[(int)ePidDetail.sPathName];
			connectionInfo.sCompany = (string)oDetails[(int)ePidDetail.sCompany];
			connectionInfo.sProductName = (string)oDetails[(int)ePidDetail.sProductName];
			connectionInfo.sDescription = (string)oDetails[(int)ePidDetail.sDescription];
		}

		/// <summary>
		/// Index order of the details array. GetPidDetail sizes the array by the count of these
		/// names, so adding a member grows the array.
		/// </summary>
		private enum ePidDetail
		{
			sProcessName,
			sServices,
			sPathName,
			sCompany,
			sProductName,
			sDescription,
		};

		/// <summary>
		/// Fills in the name first, then services and path through a chain of fallbacks, then the
		/// version strings. Each source is tried only while its value is still null, in this order:
		/// the main module, WMI services, the registry service map by process name, WMI process
		/// data, and a PATH search for the name plus .exe.
		/// </summary>
		private static object[] GetPidDetail(int nPid)
		{
			object[] oDetails = (object[])Array.CreateInstance(typeof(object), Enum.GetNames(typeof(ePidDetail)).Length);

			Process proc;
			string sProcessName;
			// A process that ended since the table was read keeps its row, with no details.
			try
			{
				proc = Process.GetProcessById(nPid);
				sProcessName = proc.ProcessName;
			}
			catch (ArgumentException) { return oDetails; }
			catch (InvalidOperationException) { return oDetails; }
			oDetails[(int)ePidDetail.sProcessName] = sProcessName;

			if (nPid == gnPidSystem)
			{
				// 'System' Process. So there aren't any more details.
				return oDetails;
			}

			string sPathName = null;
			FileVersionInfo fileVersionInfo = null;
			try
			{
				// Reading another process's main module can throw Win32Exception, for instance
				// without enough rights; the path then comes from the fallbacks below.
				sPathName = proc.MainModule.FileName;
				fileVersionInfo = proc.MainModule.FileVersionInfo;
			}
			catch (Win32Exception) { }

			SERVICE_INFO serviceInfo = GetServiceInfos(nPid);
			string sServices = serviceInfo.sServices;
			if (sPathName == null)
				sPathName = serviceInfo.sPathName;

			if ((sPathName == null) || (sServices == null))
			{
				SERVICE_REGINFO serviceRegInfo = new SERVICE_REGINFO();
				// Process.ProcessName has no extension, which matches the lowercase short keys of
				// glServices, so svchost finds the entry built from svchost.exe.
				if (FindExecPath_Services(sProcessName.ToLower(), ref serviceRegInfo))
				{
					if (sPathName == null)
						sPathName = serviceRegInfo.sImagePath;
					if (sServices == null)
					{
						if (serviceRegInfo.lServices.Count > 0)
							sServices = String.Join(", ", serviceRegInfo.lServices.ToArray());
					}
				}
			}

			if (sPathName == null)
			{
				PROCESS_INFO processInfo = GetProcessInfos(nPid);
				sPathName = processInfo.sExecutablePath;
				if (sPathName == null)
					sPathName = FindExecPath_EnvPath(sProcessName);
			}

			oDetails[(int)ePidDetail.sServices] = sServices;
			oDetails[(int)ePidDetail.sPathName] = sPathName;

			// File.Exists returns false for null, so a path left null by every fallback skips this
			// step.
			if ((fileVersionInfo == null) && File.Exists(sPathName))
				fileVersionInfo = FileVersionInfo.GetVersionInfo(sPathName);

			// Without version data, all three text fields get the localized unknown string.
			if (fileVersionInfo == null)
			{
				string sUnknowName = Program.gLibConfig.GetLocaleString("processNameUnknown");
				oDetails[(int)ePidDetail.sCompany] = sUnknowName;
				oDetails[(int)ePidDetail.sProductName] = sUnknowName;
				oDetails[(int)ePidDetail.sDescription] = sUnknowName;
			}

			if (fileVersionInfo != null)
			{
				oDetails[(int)ePidDetail.sCompany] = fileVersionInfo.CompanyName;
				oDetails[(int)ePidDetail.sProductName] = fileVersionInfo.ProductName;
				oDetails[(int)ePidDetail.sDescription] = fileVersionInfo.FileDescription;
			}

			return oDetails;
		}

		/// <summary>
		/// Builds the directory list once from PATH. Entries are trimmed, given a trailing
		/// backslash and deduplicated with a case-sensitive comparison, so C:\Tools and C:\Tools\
		/// count once but C:\tools stays separate. Returns the first directory that holds the name
		/// plus .exe, or null.
		/// </summary>
		private static string FindExecPath_EnvPath(string sProcessName)
		{
			if (glEnvPath == null)
			{
				glEnvPath = new List<string>();
				string sEnvPath = System.Environment.GetEnvironmentVariable("PATH");
				if (sEnvPath != null)
				{
					foreach (string sPath in sEnvPath.Split(';'))
					{
						string sNewPath = sPath.Trim();
						if (!sNewPath.EndsWith(@"\"))
							sNewPath = sNewPath + @"\";
						if (!glEnvPath.Contains(sNewPath))
							glEnvPath.Add(sNewPath);
					}
				}
			}

			string sExeFile = sProcessName + ".exe";
			foreach (string sPath in glEnvPath)
			{
				string sChEnvPath = sPath + sExeFile;
				if (File.Exists(sChEnvPath))
					return sChEnvPath;
			}

			return null;
		}

		/// <summary>
		/// Image path of the first service found for an executable, plus the names of every service
		/// using that executable.
		/// </summary>
		struct SERVICE_REGINFO
		{
			public string sImagePath;
			public List<string> lServices;
		};

		/// <summary>
		/// Rebuilds glServices from the services key under HKLM. Subkeys that lack ImagePath or
		/// Type, or whose Type is below 0x10, are skipped. Any exception inside one subkey is
		/// swallowed, so only that service is lost.
		/// </summary>
		private static void ServicesRegInfos_Update()
		{
			glServices = new Dictionary<string, SERVICE_REGINFO>();

			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services");
			try
			{
				foreach (string sSubKeyName in regKey.GetSubKeyNames())
				{
					try
					{
						RegistryKey regSubKey = regKey.OpenSubKey(sSubKeyName);
						try
						{
							object oImagePath = regSubKey.GetValue("ImagePath");
							if (oImagePath == null)
								continue;
							object oType = regSubKey.GetValue("Type");
							if (oType == null)
								continue;

							string sServiceImagePath = null;
							if (oImagePath is string)
								sServiceImagePath = (string)oImagePath;
							else
								sServiceImagePath = oImagePath.ToString();

							int nType = 0;
							if (oType is int)
								nType = (int)oType;
							else if (oType is string)
								int.TryParse((string)oType, out nType);
							else
								nType = (int)oType;

							if (nType < 0x10) // Sys-Drivers we don't need.
								continue;
							if ((nType < 2) && sServiceImagePath.StartsWith(@"\systemroot\", true, CultureInfo.CurrentCulture))
								sServiceImagePath = @"%SystemRoot%" + sServiceImagePath.Substring(11);
							
							// Entries for which no executable can be derived are left out.
							sServiceImagePath = lib_Shell.GetExecutableFromFullCommand(sServiceImagePath, true, @"%SystemRoot%\");
							if (sServiceImagePath == null)
								continue;

							// Reduces the path to a lowercase name without folder or extension.
							// For example, C:\Windows\System32\svchost.exe becomes svchost; only
							// the last dot is cut, so a.b.exe gives a.b.
							string sFnShort = sServiceImagePath;
							int nSepPos = sFnShort.LastIndexOf('\\');
							if (nSepPos > -1)
								sFnShort = sFnShort.Substring(nSepPos + 1);
							nSepPos = sFnShort.LastIndexOf('.');
							if (nSepPos > -1)
								sFnShort = sFnShort.Substring(0, nSepPos);
							sFnShort = sFnShort.ToLower();

							// Services that share one executable go under one key, and the first
							// image path seen is kept.
							bool bFound = (glServices.ContainsKey(sFnShort));
							SERVICE_REGINFO regInfo;
							if (bFound)
								regInfo = glServices[sFnShort];
							else
							{
								regInfo = new SERVICE_REGINFO();
								regInfo.sImagePath = sServiceImagePath;
								regInfo.lServices = new List<string>();
							}
							// SERVICE_REGINFO is a struct, but lServices is a shared list
							// reference, so adding to the copy read from the dictionary also
							// updates the stored entry without writing it back.
							regInfo.lServices.Add(sSubKeyName);
							if (!bFound)
								glServices.Add(sFnShort, regInfo);
						}
						finally
						{
							regSubKey.Close();
						}
					}
					catch { }
				}
			}
			finally
			{
				regKey.Close();
			}
		}

		/// <summary>
		/// Looks up a lowercase process name in the service map, building the map on first use. On
		/// a hit, the stored entry is copied into serviceRegInfo and true is returned; on a miss,
		/// serviceRegInfo is left as the caller passed it.
		/// </summary>
		private static bool FindExecPath_Services(string sLowProcessName, ref SERVICE_REGINFO serviceRegInfo)
		{
			if (glServices == null)
				ServicesRegInfos_Update();

			if (!glServices.ContainsKey(sLowProcessName))
			{
				return false;
			}

			serviceRegInfo = glServices[sLowProcessName];

			return true;
		}

		private static int AF_INET = 2;    // IP_v4
		private static int AF_INET6 = 23;  // IP_v6

		/// <summary>
		/// Reads IPv4 TCP, IPv4 UDP, IPv6 TCP and IPv6 UDP in that order, so the results are
		/// grouped this way. The PID cache is reset only after all tables are read, and each row is
		/// then filled in place through its array element.
		/// </summary>
		public static CONNECTION_INFO[] GetAllConnections()
		{
			List<CONNECTION_INFO> lConnectionInfo = new List<CONNECTION_INFO>();
			GetTcpConnections(ref lConnectionInfo, AF_INET);
			GetUdpConnections(ref lConnectionInfo, AF_INET);
			GetTcpConnections(ref lConnectionInfo, AF_INET6);
			GetUdpConnections(ref lConnectionInfo, AF_INET6);

			CONNECTION_INFO[] lConnections = lConnectionInfo.ToArray();

			gdPidDetail = new Dictionary<int,object[]>();
			for (int nChCon = 0; nChCon < lConnections.Length; nChCon++)
				UpdateWithPidDetails(ref lConnections[nChCon]);

			return lConnections;
		}

		/// <summary>
		/// Appends IPv4 or IPv6 TCP listeners, as chosen by the LISTENER table class, skipping
		/// those bound to loopback. The result of the size query is ignored. Any nonzero result
		/// from the second call leaves the list unchanged, and the finally block still frees the
		/// buffer.
		/// </summary>
		private static void GetTcpConnections(ref List<CONNECTION_INFO> lConnectionInfo, int nIpVersion)
		{
			int nSize = 0;
			uint nRet;

			// Determine the size of the returned table
			nRet = GetExtendedTcpTable(IntPtr.Zero, ref nSize, true, nIpVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER, 0);

			// Allocate the table
			IntPtr pTcpTable = Marshal.AllocHGlobal(nSize);
			try
			{
				// Get the actual data
				nRet = GetExtendedTcpTable(pTcpTable, ref nSize, true, nIpVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER, 0);
				if (nRet != 0)
					return;
				uint dwNumEntries;

				if (nIpVersion == AF_INET)
				{
					MIB_TCPTABLE_OWNER_PID table = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(pTcpTable, typeof(MIB_TCPTABLE_OWNER_PID));
					dwNumEntries = table.dwNumEntries;
				}
				else // AF_INET6
				{
					MIB_TCP6TABLE_OWNER_PID tcp6Table = (MIB_TCP6TABLE_OWNER_PID)Marshal.PtrToStructure(pTcpTable, typeof(MIB_TCP6TABLE_OWNER_PID));
					dwNumEntries = tcp6Table.dwNumEntries;
				}

				// Enumerate rows
				IntPtr rowPtr = (IntPtr)((long)pTcpTable + Marshal.SizeOf(dwNumEntries));
				for (int i = 0; i < dwNumEntries; i++)
				{
					if (nIpVersion == AF_INET)
					{
						// IP_v4
						MIB_TCPROW_OWNER_PID tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
						if (tcpRow.localAddr != gnIpLocalhost)
						{
							CONNECTION_INFO connectionInfo = new CONNECTION_INFO();

							// The first two port bytes are in network order, so bytes 0x1F and
							// 0x90 give 31*256+144 = 8080.
							int nPort = tcpRow.localPort1 * 256 + tcpRow.localPort2;
							connectionInfo.ipEndPoint = new IPEndPoint(tcpRow.localAddr, nPort);
							connectionInfo.eProtocol = teProtocol.TCP;
							connectionInfo.nPid = tcpRow.owningPid;

							lConnectionInfo.Add(connectionInfo);
						}
						rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tcpRow));   // next entry
					}
					else
					{
						// IP_v6
						MIB_TCP6ROW_OWNER_PID tcp6Row = (MIB_TCP6ROW_OWNER_PID) Marshal.PtrToStructure(rowPtr, typeof(MIB_TCP6ROW_OWNER_PID));
						IPAddress localAddr = new IPAddress(tcp6Row.ucLocalAddr);

						// Comparing text forms skips only ::1; the any address :: is kept.
						if (localAddr.ToString() != gsIPv6Loopback)
						{
							CONNECTION_INFO connectionInfo = new CONNECTION_INFO();

							int nPort = tcp6Row.localPort1 * 256 + tcp6Row.localPort2;
							connectionInfo.ipEndPoint = new IPEndPoint(localAddr, nPort);
							connectionInfo.eProtocol = teProtocol.TCPv6;
							connectionInfo.nPid = tcp6Row.owningPid;

							lConnectionInfo.Add(connectionInfo);
						}
						rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(tcp6Row));   // next entry
					}
				}
			}
			finally
			{
				// Free the Memory
				Marshal.FreeHGlobal(pTcpTable);
			}
		}

		/// <summary>
		/// Follows the same two-call pattern as GetTcpConnections, but the owner-PID class returns
		/// every UDP endpoint, since UDP has no listening state.
		/// </summary>
		private static void GetUdpConnections(ref List<CONNECTION_INFO> lConnectionInfo, int nIpVersion)
		{
			int nSize = 0;
			uint nRet;

			// Determine the size of the returned table
			nRet = GetExtendedUdpTable(IntPtr.Zero, ref nSize, true, nIpVersion, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);

			// Allocate the table
			IntPtr pUdpTable = Marshal.AllocHGlobal(nSize);
			try
			{
				// Get the actual data
				nRet = GetExtendedUdpTable(pUdpTable, ref nSize, true, nIpVersion, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
				if (nRet != 0)
					return;
				int dwNumEntries;

				if (nIpVersion == AF_INET)
				{
					MIB_UDPTABLE_OWNER_PID table = (MIB_UDPTABLE_OWNER_PID)Marshal.PtrToStructure(pUdpTable, typeof(MIB_UDPTABLE_OWNER_PID));
					dwNumEntries = table.dwNumEntries;
				}
				else // AF_INET6
				{
					MIB_UDP6TABLE_OWNER_PID udp6Table = (MIB_UDP6TABLE_OWNER_PID)Marshal.PtrToStructure(pUdpTable, typeof(MIB_UDP6TABLE_OWNER_PID));
					dwNumEntries = udp6Table.dwNumEntries;
				}

				// Enumerate rows
				IntPtr rowPtr = (IntPtr)((long)pUdpTable + Marshal.SizeOf(dwNumEntries));
				for (int i = 0; i < dwNumEntries; i++)
				{
					if (nIpVersion == AF_INET)
					{
						// IP_v4
						MIB_UDPROW_OWNER_PID udpRow = (MIB_UDPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_UDPROW_OWNER_PID));
						// As for TCP, only the exact IPv4 loopback address is dropped.
						if (udpRow.localAddr != gnIpLocalhost)
						{
							CONNECTION_INFO connectionInfo = new CONNECTION_INFO();

							int nPort = udpRow.localPort1 * 256 + udpRow.localPort2;
							connectionInfo.ipEndPoint = new IPEndPoint(udpRow.localAddr, nPort);
							connectionInfo.eProtocol = teProtocol.UDP;
							connectionInfo.nPid = udpRow.owningPid;

							lConnectionInfo.Add(connectionInfo);
						}
						rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(udpRow));   // next entry
					}
					else
					{
						// IP_v6
						MIB_UDP6ROW_OWNER_PID udp6Row = (MIB_UDP6ROW_OWNER_PID) Marshal.PtrToStructure(rowPtr, typeof(MIB_UDP6ROW_OWNER_PID));
						IPAddress localAddr = new IPAddress(udp6Row.ucLocalAddr);

						if (localAddr.ToString() != gsIPv6Loopback)
						{
							CONNECTION_INFO connectionInfo = new CONNECTION_INFO();

							int nPort = udp6Row.localPort1 * 256 + udp6Row.localPort2;
							connectionInfo.ipEndPoint = new IPEndPoint(localAddr, nPort);
							connectionInfo.eProtocol = teProtocol.UDPv6;
							connectionInfo.nPid = udp6Row.owningPid;

							lConnectionInfo.Add(connectionInfo);
						}
						rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(udp6Row));   // next entry
					}
				}
			}
			finally
			{
				// Free the Memory
				Marshal.FreeHGlobal(pUdpTable);
			}
		}

	}
}
