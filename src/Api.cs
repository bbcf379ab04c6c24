/*
 * Defines JSON data contracts for a release manifest, a captcha challenge, a signup request and a
 * server answer, plus static helpers that call one configurable base endpoint. Get downloads raw
 * bytes from Endpoint plus a path, Parse turns bytes into any data contract type, and Register
 * serializes a Signup, posts it and parses the reply. Every call goes through the Downloader
 * subclass, which sets per-request timeouts and stops redirects from being followed.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

/// <summary>
/// With no Name on DataMember, each JSON key must match the field name exactly, including the
/// underscores.
/// </summary>
[DataContract] internal class FileEntry {
	[DataMember] public string path;
	[DataMember] public long size;
	[DataMember] public string sha256;
}

[DataContract] internal class ReleaseManifest {
	[DataMember] public string version;
	[DataMember] public string realm_name;
	[DataMember] public string realm_host;
	[DataMember] public string package;
	[DataMember] public long package_size;
	[DataMember] public string package_sha256;
	[DataMember] public FileEntry[] files;
	[DataMember] public string[] addons;
	[DataMember] public FileEntry[] obsolete_files;
}

[DataContract] internal class Challenge {
	[DataMember] public string id;
	[DataMember] public string image;
	[DataMember] public string message;
}

[DataContract] internal class Signup {
	[DataMember] public string username;
	[DataMember] public string password;
	[DataMember] public string captcha;
	[DataMember] public string challenge_id;
}

[DataContract] internal class Answer {
	[DataMember] public bool ok;
	[DataMember] public string message;
}

internal class Downloader : WebClient {
	protected override WebRequest GetWebRequest(Uri uri) {
		WebRequest request = base.GetWebRequest(uri);
		// Timeout is in milliseconds, so paths under /files/ get ten minutes and every other
		// request gets twelve seconds.
		request.Timeout = uri.AbsolutePath.StartsWith("/files/")
			? 600000 : 12000;
		HttpWebRequest http = request as HttpWebRequest;
		// A redirect response is handed back as it is instead of being followed to its target.
		if (http != null) http.AllowAutoRedirect = false;
		return request;
	}
}

internal static class Api {
	/// <summary>
	/// Read once when the type initializes. Paths are joined by plain concatenation, so they must
	/// start with a slash, as in "/captcha".
	/// </summary>
	public static string Endpoint =
		Environment.GetEnvironmentVariable("DRARAREX_ENDPOINT") ??
		"https://203.0.113.50";

	public static byte[] Get(string path) {
		// Each call uses a fresh client that is disposed afterwards. Failures surface as
		// WebException.
		using (Downloader client = new Downloader()) {
			return client.DownloadData(Endpoint + path);
		}
	}

	/// <summary>
	/// Members missing from the JSON keep their defaults, such as null strings. Callers check for
	/// that instead of relying on an error.
	/// </summary>
	public static T Parse<T>(byte[] raw) {
		using (MemoryStream stream = new MemoryStream(raw)) {
			return (T)new DataContractJsonSerializer(typeof(T))
				.ReadObject(stream);
		}
	}

	public static Answer Register(Signup body) {
		byte[] raw;
		using (MemoryStream stream = new MemoryStream()) {
			new DataContractJsonSerializer(typeof(Signup))
				.WriteObject(stream, body);
			raw = stream.ToArray();
		}
		using (Downloader client = new Downloader()) {
			client.Headers[HttpRequestHeader.ContentType] =
				"application/json";
			try {
				return Parse<Answer>(client.UploadData(
					Endpoint + "/register", "POST", raw));
			} catch (WebException error) {
				// With no response at all, for example a timeout or a refused connection, there is
				// nothing to parse, so the error propagates.
				if (error.Response == null) throw;
				// Error statuses still carry an Answer body, so the server's message is parsed and
				// returned instead of an exception.
				using (Stream stream = error.Response
						.GetResponseStream())
				using (MemoryStream data = new MemoryStream()) {
					stream.CopyTo(data);
					return Parse<Answer>(data.ToArray());
				}
			}
		}
	}
}
