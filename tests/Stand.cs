using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs Launcher.exe and the server stand-in the way their callers do, and makes client folders.
static class Stand {
	public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

	public static int Launcher(string endpoint, params string[] args) {
		// Each argument is wrapped in double quotes, so none may hold a quote itself; without an
		// endpoint the variable is left as the test process has it.
		ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Launcher.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
		if (endpoint != null) info.EnvironmentVariables["DRARAREX_ENDPOINT"] = endpoint;
		using (Process process = Process.Start(info)) {
			// A launcher still running after 120 seconds fails the test instead of blocking it.
			Assert.True(process.WaitForExit(120000), "Launcher.exe did not exit");
			return process.ExitCode;
		}
	}

	public static string Folder() {
		// A GUID in the name keeps each folder unique; the folders are not deleted afterwards.
		string path = Path.Combine(Path.GetTempPath(), "drararex-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		return path;
	}

	/// <summary>A client folder holding the stand-in Wow.exe.</summary>
	public static string Client() {
		string root = Folder();
		File.Copy(Path.Combine(Bin, "GanWoW.exe"), Path.Combine(root, "Wow.exe"));
		return root;
	}

	/// <summary>The release content of stubs/release with the stand-in GanWoW.exe.</summary>
	public static string Release() {
		string release = Folder(), source = Path.Combine(Bin, "release");
		foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
			// The target mirrors each file's relative path by cutting the source prefix off its
			// full path.
			string target = release + file.Substring(source.Length);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		File.Copy(Path.Combine(Bin, "GanWoW.exe"), Path.Combine(release, "GanWoW.exe"));
		return release;
	}

	public static byte[] Sign(byte[] data) {
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("private.xml"))
		using (StreamReader reader = new StreamReader(stream))
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
			rsa.FromXmlString(reader.ReadToEnd());
			return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
		}
	}

	public static int FreePort() {
		// Port 0 lets the system pick a free loopback port; the listener is stopped at once so the
		// caller can bind it, and nothing holds it in between.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>Pumps the UI thread until done is true, for at most 60 seconds.</summary>
	public static void Until(Func<bool> done) {
		DateTime end = DateTime.Now.AddSeconds(60);
		while (!done()) {
			// Failing here ends the wait with a timed out assertion once 60 seconds have passed.
			Assert.True(DateTime.Now < end, "timed out");
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	public static T Field<T>(object owner, string name) {
		// Only non-public instance fields declared on the owner's own type are found; a wrong name
		// gives null from GetField and so a NullReferenceException.
		return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
	}
}

/// <summary>The server stand-in, run with mono on a free loopback port.</summary>
sealed class StandServer : IDisposable {
	readonly Process process;
	public readonly string Endpoint;
	/// <summary>
	/// Every line the server prints to standard output is queued here in order.
	/// </summary>
	public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

	public StandServer(string release, params string[] more) {
		int port = Stand.FreePort();
		Endpoint = "http://127.0.0.1:" + port;
		process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Stand.Bin, "Server.exe") + "\" " + port + " \"" + release + "\" " + string.Join(" ", more.Select(a => "\"" + a + "\""))) {
			UseShellExecute = false, RedirectStandardOutput = true
		});
		// Null Data marks the end of the output stream and is not queued.
		process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Add(e.Data); };
		process.BeginOutputReadLine();
		// Blocks until the server has printed that it is listening, so requests made after the
		// constructor find it up.
		Next(line => line.StartsWith("listening"));
	}

	/// <summary>
	/// Each take waits up to 30 seconds; lines that do not match are dropped, so a later Next never
	/// sees them.
	/// </summary>
	public string Next(Func<string, bool> match) {
		string line;
		while (Lines.TryTake(out line, 30000)) if (match(line)) return line;
		throw new TimeoutException("the server stand-in printed no such line");
	}

	public byte[] Get(string path) {
		using (WebClient client = new WebClient()) return client.DownloadData(Endpoint + path);
	}

	/// <summary>Saves the served manifest and signature into folder and returns their paths.</summary>
	public string[] Manifest(string folder) {
		string manifest = Path.Combine(folder, "manifest.json"), signature = Path.Combine(folder, "manifest.sig");
		File.WriteAllBytes(manifest, Get("/manifest.json"));
		File.WriteAllBytes(signature, Get("/manifest.sig"));
		return new[] { manifest, signature };
	}

	public void Dispose() {
		// The server's request loop never ends on its own, so it is killed unless it already
		// exited.
		if (!process.HasExited) process.Kill();
		process.Dispose();
	}
}
