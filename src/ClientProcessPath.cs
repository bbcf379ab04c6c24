/*
 * Finds the full executable path of a process by its id through Win32, returning null if the
 * process cannot be opened or the query fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class ClientProcessPath {
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr OpenProcess(uint access, bool inherit, int id);

	[DllImport("kernel32.dll", SetLastError = true,
		CharSet = CharSet.Unicode)]
	private static extern bool QueryFullProcessImageName(
		IntPtr process, uint flags, StringBuilder name,
		ref int length);

	[DllImport("kernel32.dll")]
	private static extern bool CloseHandle(IntPtr handle);

	public static string Read(int id) {
		const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
		// The limited query right is enough for QueryFullProcessImageName.
		IntPtr process = OpenProcess(
			PROCESS_QUERY_LIMITED_INFORMATION, false, id);
		if (process == IntPtr.Zero) return null;
		try {
			// 32768 characters fits an extended-length path. length goes in as the capacity and
			// comes back as the characters written. Flag 0 asks for a Win32-style path.
			StringBuilder path = new StringBuilder(32768);
			int length = path.Capacity;
			return QueryFullProcessImageName(
				process, 0, path, ref length)
				? path.ToString() : null;
		} finally { CloseHandle(process); }
	}
}
