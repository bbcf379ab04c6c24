// Stand-in for the realm's web server and account database, which are not rebuilt here.
// Usage: mono Server.exe PORT RELEASE [OLD] [--no-files]
// Serves on http://127.0.0.1:PORT/ a release computed from the folder RELEASE, signed with the
// private key in stubs/private.xml; OLD holds old patches listed as obsolete_files. With
// --no-files, /files/by-sha256/ answers 404 so the launcher falls back to the whole package.
// Each captcha challenge is printed as "<id> <code>", each file request as "file <sha256> <range>";
// accounts live only while it runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Builds the package zip, the JSON manifest and its RSA SHA-256 signature once, before the
/// listener starts, then serves those cached bytes to every request, each handled on a thread-pool
/// thread. The path-to-file map is only read after startup, while captcha codes and accounts sit in
/// concurrent maps. Register removes the challenge as soon as the id is looked up, so a wrong code
/// still uses it up. Usernames are compared without regard to case, and any exception in a handler
/// becomes an empty 500 answer.
/// </summary>
static class Server {
	const string Version = "1.0.0";
	static byte[] manifest, signature, package;
	static Dictionary<string, string> bySha = new Dictionary<string, string>();
	static ConcurrentDictionary<string, string> challenges = new ConcurrentDictionary<string, string>();
	static ConcurrentDictionary<string, bool> accounts = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
	static bool noFiles;
	static Random random = new Random();

	static int Main(string[] args) {
		string[] plain = args.Where(a => a != "--no-files").ToArray();
		if (plain.Length < 2) {
			Console.Error.WriteLine("usage: Server.exe PORT RELEASE [OLD] [--no-files]");
			return 1;
		}
		noFiles = args.Contains("--no-files");
		Build(plain[1], plain.Length > 2 ? plain[2] : null);
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + plain[0] + "/");
		listener.Start();
		Console.WriteLine("listening on http://127.0.0.1:" + plain[0] + "/");
		while (true) {
			HttpListenerContext context = listener.GetContext();
			ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
		}
	}

	static FileEntry[] Entries(string folder) {
		string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		return Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)
			.Select(p => new FileEntry {
				path = p.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'),
				size = new FileInfo(p).Length,
				sha256 = Hash(File.ReadAllBytes(p))
			}).ToArray();
	}

	static void Build(string release, string old) {
		FileEntry[] files = Entries(release);
		using (MemoryStream zip = new MemoryStream()) {
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
				foreach (FileEntry f in files) {
					using (Stream entry = archive.CreateEntry(f.path).Open())
					using (Stream input = File.OpenRead(Path.Combine(release, f.path)))
						input.CopyTo(entry);
					bySha[f.sha256] = Path.Combine(release, f.path);
				}
			package = zip.ToArray();
		}
		string addons = Path.Combine(release, "Interface", "AddOns");
		ReleaseManifest m = new ReleaseManifest {
			version = Version, realm_name = "肝儿帝一区", realm_host = "127.0.0.1",
			package = "/files/drararex-" + Version + ".zip", package_size = package.Length,
			package_sha256 = Hash(package), files = files,
			addons = Directory.Exists(addons) ? Directory.GetDirectories(addons).Select(Path.GetFileName).ToArray() : new string[0],
			obsolete_files = old != null ? Entries(old) : null
		};
		manifest = Json(m);
		signature = Sign(manifest);
	}

	static byte[] Sign(byte[] data) {
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("private.xml"))
		using (StreamReader reader = new StreamReader(stream))
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
			rsa.PersistKeyInCsp = false;
			rsa.FromXmlString(reader.ReadToEnd());
			return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
		}
	}

	static string Hash(byte[] data) {
		using (SHA256 sha = SHA256.Create())
			return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
	}

	static void Handle(HttpListenerContext context) {
		HttpListenerResponse response = context.Response;
		string path = context.Request.Url.AbsolutePath;
		try {
			if (path == "/health") Send(response, 200, Json(new Answer { ok = true }));
			else if (path == "/manifest.json") Send(response, 200, manifest);
			else if (path == "/manifest.sig") Send(response, 200, signature);
			else if (path == "/files/drararex-" + Version + ".zip") Send(response, 200, package);
			else if (path.StartsWith("/files/by-sha256/")) ServeFile(context.Request, response, path.Substring(17));
			else if (path == "/captcha") Send(response, 200, Json(Captcha()));
			else if (path == "/register" && context.Request.HttpMethod == "POST") Register(context.Request, response);
			else Send(response, 404, new byte[0]);
		} catch (Exception e) {
			Console.Error.WriteLine(path + ": " + e.Message);
			try { Send(response, 500, new byte[0]); } catch { }
		}
	}

	static void ServeFile(HttpListenerRequest request, HttpListenerResponse response, string sha) {
		string source;
		if (noFiles || !bySha.TryGetValue(sha, out source)) { Send(response, 404, new byte[0]); return; }
		byte[] data = File.ReadAllBytes(source);
		Match range = Regex.Match(request.Headers["Range"] ?? "", "^bytes=(\\d+)-$");
		Console.WriteLine("file " + sha + " " + (range.Success ? range.Value : "whole"));
		if (!range.Success) { Send(response, 200, data); return; }
		long start = long.Parse(range.Groups[1].Value);
		if (start >= data.Length) {
			response.AddHeader("Content-Range", "bytes */" + data.Length);
			Send(response, 416, new byte[0]);
			return;
		}
		response.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
		Send(response, 206, data.Skip((int)start).ToArray());
	}

	static Challenge Captcha() {
		string id = Guid.NewGuid().ToString("N"), code;
		lock (random) code = random.Next(100000).ToString("D5");
		challenges[id] = code;
		Console.WriteLine(id + " " + code);
		using (Bitmap bitmap = new Bitmap(113, 35))
		using (Graphics g = Graphics.FromImage(bitmap))
		using (Font font = new Font(FontFamily.GenericMonospace, 18, FontStyle.Bold))
		using (MemoryStream png = new MemoryStream()) {
			g.Clear(Color.FromArgb(230, 222, 200));
			g.DrawString(code, font, Brushes.Black, 8, 2);
			bitmap.Save(png, ImageFormat.Png);
			return new Challenge { id = id, image = Convert.ToBase64String(png.ToArray()) };
		}
	}

	static void Register(HttpListenerRequest request, HttpListenerResponse response) {
		Signup body;
		using (MemoryStream data = new MemoryStream()) {
			request.InputStream.CopyTo(data);
			body = Api.Parse<Signup>(data.ToArray());
		}
		string code;
		string refusal =
			body.challenge_id == null || !challenges.TryRemove(body.challenge_id, out code) || code != body.captcha ? "验证码错误或已过期，请重新输入。"
			: !Regex.IsMatch(body.username ?? "", "^[A-Za-z0-9_]{3,16}$") || !Regex.IsMatch(body.password ?? "", "^[!-~]{6,16}$") ? "账号或密码不符合规则。"
			: !accounts.TryAdd(body.username, true) ? "该账号已被注册。"
			: null;
		Send(response, refusal == null ? 200 : 400, Json(new Answer { ok = refusal == null, message = refusal ?? "注册成功" }));
	}

	static byte[] Json<T>(T value) {
		using (MemoryStream stream = new MemoryStream()) {
			new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
			return stream.ToArray();
		}
	}

	static void Send(HttpListenerResponse response, int status, byte[] body) {
		response.StatusCode = status;
		response.ContentLength64 = body.Length;
		response.OutputStream.Write(body, 0, body.Length);
		response.Close();
	}
}
