/*
 * Windows process helpers built on P/Invoke. Parent reads the parent id through
 * NtQueryInformationProcess, and Ancestors repeats that until a lookup fails, giving the chain
 * nearest parent first. Info builds a ProcessInfo and reads version data from the main module.
 * When that access throws, it reads the data from the executable path that GetModuleFileNameEx
 * reports. Parent and TryGetProcess turn any failure into null or false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace com.normenex.ehri.nmhost
{
    public static class ProcessExt
    {
		/// <summary>
		/// Matches the basic information record returned for information class 0. Only
		/// InheritedFromUniqueProcessId, the parent's id, is read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct ParentProcessInfo
		{
			internal IntPtr Reserved1;
			internal IntPtr PebBaseAddress;
			internal IntPtr Reserved2_0;
			internal IntPtr Reserved2_1;
			internal IntPtr UniqueProcessId;
			internal IntPtr InheritedFromUniqueProcessId;
		}

		[System.Runtime.InteropServices.DllImport("psapi.dll")]
		private static extern uint GetModuleFileNameEx(IntPtr hProcess, IntPtr hModule, [System.Runtime.InteropServices.Out] System.Text.StringBuilder lpBaseName, [System.Runtime.InteropServices.In][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int nSize);

		[DllImport("ntdll.dll", SetLastError = true)]
		private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ParentProcessInfo processInformation, int processInformationLength, out int returnLength);

		internal static ProcessInfo Info(this Process process)
        {
	        TryGetFileVersionInfo(process, out var fileVersionInfo);

	        return new ProcessInfo
            {
 	            Name = process?.ProcessName,
	            Id = process?.Id ?? -1,
	            ProductName = fileVersionInfo?.ProductName,
                Version = fileVersionInfo?.FileVersion
            };
		}

        public static bool TryGetFileVersionInfo(this Process process, out FileVersionInfo info)
        {
            try
            {
                info = process?.MainModule?.FileVersionInfo;
                return true;
            }
            catch (Win32Exception)
            {
                // MainModule can throw Win32Exception, for example when the process is not
                // accessible from this one, so the native path lookup is tried instead.
                if (TryGetFileName(process, out var fileName))
                {
                    info = FileVersionInfo.GetVersionInfo(fileName);
                    return true;
                }

                info = null;
                return false;
            }
        }

        public static bool TryGetFileName(this Process process, out string path)
        {
            var sb = new StringBuilder(4000);
            // A zero module handle asks for the main executable's path, and a return of 0 means
            // the call failed.
            if (GetModuleFileNameEx(process.Handle, IntPtr.Zero, sb, sb.Capacity) > 0)
            {
                path = sb.ToString();
                return true;
            }

            path = null;
            return false;
        }

        public static bool TryGetProcess(int processId,  out Process process)
        {
            try
            {
                process = Process.GetProcessById(processId);
                return true;
            }
            catch
            {
                process = null;
                return false;
            }
        }

        public static Process Parent(this Process process)
        {
	        var pbi = new ParentProcessInfo();

			try
			{
				// Class 0 fills pbi. A nonzero status is thrown and then caught, so any failure
				// returns null, including a parent that has already exited.
				var status = NtQueryInformationProcess(process.Handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
				if (status != 0)
				{
					throw new Win32Exception(status);
				}

				return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch
			{
				return null;
			}
        }

        public static IEnumerable<Process> Ancestors(this Process process)
        {
	        var ancestors = new List<Process>();
	        // The walk stops at the first process whose parent cannot be resolved.
	        for (var parent = process.Parent(); parent != null; parent = parent.Parent())
	        {
		        ancestors.Add(parent);
	        }

	        return ancestors;
		}
    }
}
