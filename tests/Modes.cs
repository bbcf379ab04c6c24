/*
 * Runs Launcher.exe as a separate mono process in each of its command-line modes and checks its
 * exit code and the files it leaves in temporary folders. Manifests are either written by hand in
 * Manifest and signed with the test key through Stand.Sign, or fetched from a StandServer that
 * computes them from a temporary release folder; either way they reach the launcher as file paths.
 * Tests that install files end with AssertHolds, comparing the client with the release byte for
 * byte.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The launcher's command-line modes, run as a caller runs them: mono Launcher.exe ...
public class Modes {
	const string Sha = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

	/// <summary>
	/// Builds the manifest JSON by concatenation, without addons or obsolete_files; paths are
	/// inserted unescaped, so they must hold no quote or backslash.
	/// </summary>
	static string Manifest(string version, params string[] paths) {
		return "{\"version\":\"" + version + "\",\"realm_name\":\"肝儿帝一区\",\"realm_host\":\"127.0.0.1\",\"package\":\"/files/drararex-" + version
			+ ".zip\",\"package_size\":1,\"package_sha256\":\"" + Sha + "\",\"files\":["
			+ string.Join(",", paths.Select(p => "{\"path\":\"" + p + "\",\"size\":1,\"sha256\":\"" + Sha + "\"}")) + "]}";
	}

	/// <summary>
	/// Writes both files to a fresh folder and runs --verify-update with no endpoint set, returning
	/// the launcher's exit code.
	/// </summary>
	static int VerifyUpdate(byte[] manifest, byte[] signature) {
		string folder = Stand.Folder();
		File.WriteAllBytes(Path.Combine(folder, "m.json"), manifest);
		File.WriteAllBytes(Path.Combine(folder, "m.sig"), signature);
		return Stand.Launcher(null, "--verify-update", Path.Combine(folder, "m.json"), Path.Combine(folder, "m.sig"));
	}

	/// <summary>
	/// Signs the exact bytes given, so with this overload the signature always matches and only the
	/// manifest's rules can cause a refusal.
	/// </summary>
	static int VerifyUpdate(string manifest) {
		byte[] raw = Encoding.UTF8.GetBytes(manifest);
		return VerifyUpdate(raw, Stand.Sign(raw));
	}

	/// <summary>Every file of the release stands in the client with the same bytes.</summary>
	internal static void AssertHolds(string client, string release) {
		// Each client path is built by cutting the release prefix off a release file's full path
		// and appending the rest to client; files present only in the client are not checked.
		foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(client + file.Substring(release.Length)));
	}

	[Fact]
	public void VerifyPassesThePathRules() {
		// --verify takes no files; exit code 0 means its built-in path rules passed.
		Assert.Equal(0, Stand.Launcher(null, "--verify"));
	}

	[Fact]
	public void VerifyUpdateAcceptsOnlyASignedManifestThatKeepsTheRules() {
		byte[] raw = Encoding.UTF8.GetBytes(Manifest("1.0.0", "GanWoW.exe"));
		byte[] signature = Stand.Sign(raw);
		Assert.Equal(0, VerifyUpdate(raw, signature));
		// Changes one bit after the signature was made, so the bytes no longer match it and the
		// launcher must answer 3, the refusal code.
		raw[raw.Length - 2] ^= 1;
		Assert.Equal(3, VerifyUpdate(raw, signature));
		// A correctly signed manifest whose path climbs out of the client folder is refused the
		// same way.
		Assert.Equal(3, VerifyUpdate(Manifest("1.0.0", "../Wow.exe")));
		// Two paths differing only in letter case are refused as well.
		Assert.Equal(3, VerifyUpdate(Manifest("1.0.0", "Interface/AddOns/GanClassMacros/a.lua", "Interface/AddOns/GanClassMacros/A.lua")));
		// A correctly signed manifest with version 2.0.0 is also refused with 3.
		Assert.Equal(3, VerifyUpdate(Manifest("2.0.0", "GanWoW.exe")));
	}

	[Fact]
	public void RenderPreviewWritesAPngOfTheFormsSize() {
		string png = Path.Combine(Stand.Folder(), "preview.png");
		Assert.Equal(0, Stand.Launcher(null, "--render-preview", png));
		// The preview must have the form's size, 1120 by 720 pixels.
		using (Image image = Image.FromFile(png)) Assert.Equal(new Size(1120, 720), image.Size);
	}

	[Fact]
	public void FileUpdateGetsEveryFileOfAFreshClient() {
		string release = Stand.Release(), client = Stand.Client();
		using (StandServer server = new StandServer(release)) {
			string[] manifest = server.Manifest(Stand.Folder());
			// The last argument is the base address, given with a trailing slash.
			Assert.Equal(0, Stand.Launcher(null, "--test-file-update", client, manifest[0], manifest[1], server.Endpoint + "/"));
		}
		AssertHolds(client, release);
	}

	[Fact]
	public void FileUpdateResumesFromAPartFile() {
		string release = Stand.Release(), client = Stand.Client();
		byte[] exe = File.ReadAllBytes(Path.Combine(release, "GanWoW.exe"));
		using (StandServer server = new StandServer(release)) {
			string[] manifest = server.Manifest(Stand.Folder());
			// Takes GanWoW.exe's hash from the served JSON, relying on sha256 being written
			// directly after path; Substring(0, 64) keeps just the hex digits.
			string sha = File.ReadAllText(manifest[0]).Split(new[] { "\"GanWoW.exe\",\"sha256\":\"" }, StringSplitOptions.None)[1].Substring(0, 64);
			// A part file named after the file's hash in the cache folder, holding the first 1000
			// bytes, stands for an interrupted download.
			string part = Path.Combine(client, "肝儿帝更新缓存", sha + ".part");
			Directory.CreateDirectory(Path.GetDirectoryName(part));
			File.WriteAllBytes(part, exe.Take(1000).ToArray());
			Assert.Equal(0, Stand.Launcher(null, "--test-file-update", client, manifest[0], manifest[1], server.Endpoint + "/"));
			// The server prints the Range header it answered, so this line shows the launcher
			// resumed from byte 1000 instead of fetching the whole file; without it Next throws
			// after 30 seconds.
			server.Next(line => line == "file " + sha + " bytes=1000-");
			// A finished download leaves no part file behind.
			Assert.False(File.Exists(part));
		}
		AssertHolds(client, release);
	}

	[Fact]
	public void FileUpdateFallsBackToThePackageOn404() {
		string release = Stand.Release(), client = Stand.Client();
		// With --no-files every by-sha256 request gets 404, so every file must come from the whole
		// package.
		using (StandServer server = new StandServer(release, "--no-files")) {
			string[] manifest = server.Manifest(Stand.Folder());
			Assert.Equal(0, Stand.Launcher(null, "--test-file-update", client, manifest[0], manifest[1], server.Endpoint + "/"));
		}
		AssertHolds(client, release);
	}

	[Fact]
	public void FileUpdateRefusesAnEndpointThatIsNotPlainLoopbackHttp() {
		string client = Stand.Client();
		// The manifest arguments name no existing files; an https address, an address with a path
		// and a host other than loopback must each give exit code 5.
		foreach (string endpoint in new[] { "https://127.0.0.1:1/", "http://127.0.0.1:1/files/", "http://example.invalid/" })
			Assert.Equal(5, Stand.Launcher(null, "--test-file-update", client, "m.json", "m.sig", endpoint));
	}

	[Fact]
	public void UpdateUsesTheEndpointSetting() {
		string release = Stand.Release(), client = Stand.Client();
		using (StandServer server = new StandServer(release)) {
			string[] manifest = server.Manifest(Stand.Folder());
			// The endpoint reaches the launcher only through the DRARAREX_ENDPOINT variable set by
			// Stand.Launcher, not as an argument.
			Assert.Equal(0, Stand.Launcher(server.Endpoint, "--test-update", client, manifest[0], manifest[1]));
		}
		AssertHolds(client, release);
	}

	[Fact]
	public void OfflineUpdateAppliesOnlyAPackageOfTheSignedHashAndBacksUpWhatItReplaces() {
		string release = Stand.Release(), client = Stand.Client(), folder = Stand.Folder();
		string patch = Path.Combine(client, "Data", "zhCN", "patch-zhCN-9.MPQ"), package = Path.Combine(folder, "package.zip");
		Directory.CreateDirectory(Path.GetDirectoryName(patch));
		File.WriteAllText(patch, "old patch");
		using (StandServer server = new StandServer(release)) {
			string[] manifest = server.Manifest(folder);
			byte[] data = server.Get("/files/drararex-1.0.0.zip");
			// One flipped bit in the package's middle makes its hash differ from the signed
			// package_sha256, so exit code 4 must come with nothing installed and the old patch
			// untouched.
			data[data.Length / 2] ^= 1;
			File.WriteAllBytes(package, data);
			Assert.Equal(4, Stand.Launcher(null, "--test-offline-update", client, manifest[0], manifest[1], package));
			Assert.Equal("old patch", File.ReadAllText(patch));
			Assert.False(File.Exists(Path.Combine(client, "GanWoW.exe")));
			// Flipping the same bit back restores the exact served bytes, which must now install.
			data[data.Length / 2] ^= 1;
			File.WriteAllBytes(package, data);
			Assert.Equal(0, Stand.Launcher(null, "--test-offline-update", client, manifest[0], manifest[1], package));
		}
		AssertHolds(client, release);
		// Single asserts there is exactly one backup folder, and it must hold the replaced patch.
		string backup = Directory.GetDirectories(Path.Combine(client, "肝儿帝登录器备份")).Single();
		Assert.Equal("old patch", File.ReadAllText(Path.Combine(backup, "Data", "zhCN", "patch-zhCN-9.MPQ")));
	}

	[Fact]
	public void RetireMovesOnlyAMatchingOldPatchAndRecordsIt() {
		string old = Stand.Folder(), client = Stand.Client();
		Directory.CreateDirectory(Path.Combine(old, "Data", "zhCN"));
		Directory.CreateDirectory(Path.Combine(client, "Data", "zhCN"));
		// The client's A has the same bytes as the old A and its Z has other bytes, so only A
		// matches what obsolete_files lists.
		File.WriteAllText(Path.Combine(old, "Data", "patch-zhCN-A.MPQ"), "old patch A");
		File.WriteAllText(Path.Combine(old, "Data", "zhCN", "patch-zhCN-Z.MPQ"), "old patch Z");
		File.WriteAllText(Path.Combine(client, "Data", "patch-zhCN-A.MPQ"), "old patch A");
		File.WriteAllText(Path.Combine(client, "Data", "zhCN", "patch-zhCN-Z.MPQ"), "another patch Z");
		using (StandServer server = new StandServer(Stand.Release(), old)) {
			string[] manifest = server.Manifest(Stand.Folder());
			Assert.Equal(0, Stand.Launcher(null, "--test-retire", client, manifest[0], manifest[1]));
		}
		// Retired patches go to exactly one backup folder whose name starts with 旧补丁-.
		string backup = Directory.GetDirectories(Path.Combine(client, "肝儿帝登录器备份"), "旧补丁-*").Single();
		Assert.False(File.Exists(Path.Combine(client, "Data", "patch-zhCN-A.MPQ")));
		Assert.Equal("old patch A", File.ReadAllText(Path.Combine(backup, "Data", "patch-zhCN-A.MPQ")));
		Assert.True(File.Exists(Path.Combine(backup, "记录.txt")));
		// Z stays where it was, since its bytes differ from the listed old patch.
		Assert.Equal("another patch Z", File.ReadAllText(Path.Combine(client, "Data", "zhCN", "patch-zhCN-Z.MPQ")));
	}
}
