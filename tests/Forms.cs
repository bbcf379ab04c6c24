/*
 * Exercises the launcher's main window and its registration dialog in this process against a
 * StandServer child process. The static Api.Endpoint is pointed at that server before any form is
 * shown, so every test sets it first. Private controls and state are reached through Stand.Field,
 * and every wait goes through Stand.Until so the forms' pending UI work can run.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// The real forms driven in-process: clicks through PerformClick, results pumped with DoEvents.
public class Forms {
	[Fact]
	public void StatusReadsWhetherTheServerAnswers() {
		using (StandServer server = new StandServer(Stand.Release())) {
			Api.Endpoint = server.Endpoint;
			Assert.Equal("●  服务器连接正常", Status());
		}
		// The server is gone by now, and a port from Stand.FreePort has just been released, so
		// nothing listens there and the label must fall to the unreachable text.
		Api.Endpoint = "http://127.0.0.1:" + Stand.FreePort();
		Assert.Equal("●  云端维护中 / 暂未连接", Status());
	}

	static string Status() {
		using (Launcher launcher = new Launcher()) {
			Label connection = Stand.Field<Label>(launcher, "connection");
			launcher.Show();
			// The label holds a checking text until the connection check ends; waiting for that
			// text to go covers both outcomes.
			Stand.Until(() => !connection.Text.Contains("正在检测"));
			return connection.Text;
		}
	}

	[Fact]
	public void RegistrationRefusesAMismatchOrAWrongCodeAndAcceptsTheRightOne() {
		using (StandServer server = new StandServer(Stand.Release()))
		using (Registration registration = new Registration()) {
			Api.Endpoint = server.Endpoint;
			Label error = Stand.Field<Label>(registration, "error");
			Button submit = Stand.Field<Button>(registration, "submit");
			Func<string> token = () => Stand.Field<string>(registration, "token");
			registration.Show();
			// token holds the current challenge id and is non-null once the dialog has fetched a
			// captcha.
			Stand.Until(() => token() != null);
			// The server prints each challenge as the 32-hex-digit id, a space and the five-digit
			// code, so Substring(33) below is the code and Substring(0, 32) is the id.
			string challenge = server.Next(line => Regex.IsMatch(line, "^[0-9a-f]{32} \\d{5}$"));
			// The random suffix keeps each run's name within the server's 3 to 16 word-character
			// rule and unlikely to collide with an earlier registration.
			Stand.Field<TextBox>(registration, "user").Text = "tester_" + new Random().Next(100000);
			Stand.Field<TextBox>(registration, "pass").Text = "secret1";
			Stand.Field<TextBox>(registration, "confirm").Text = "secret2";
			// The message is asserted with no wait, so the dialog must refuse mismatched passwords
			// locally, before any request.
			submit.PerformClick();
			Assert.Equal("两次密码不一致。", error.Text);
			Stand.Field<TextBox>(registration, "confirm").Text = "secret1";
			string code = challenge.Substring(33);
			// Picks a code that surely differs from the real one: "00001" when the real code is
			// "00000", otherwise "00000".
			Stand.Field<TextBox>(registration, "code").Text = code == "00000" ? "00001" : "00000";
			submit.PerformClick();
			// The server drops a challenge on its first use even when the code is wrong, so the
			// dialog has to fetch a fresh one; the wait needs a token that differs from the first
			// id.
			Stand.Until(() => error.Text == "验证码错误或已过期，请重新输入。" && token() != null && token() != challenge.Substring(0, 32));
			// The new challenge's line is found by its id prefix, which skips any other printed
			// lines.
			challenge = server.Next(line => line.StartsWith(token()));
			Stand.Field<TextBox>(registration, "code").Text = challenge.Substring(33);
			submit.PerformClick();
			Stand.Until(() => registration.DialogResult == DialogResult.OK);
		}
	}

	[Fact]
	public void StartGameUpdatesTheClientWritesTheRealmlistAndStartsGanWoW() {
		string release = Stand.Release(), client = Stand.Client(), started = Path.Combine(client, "started.txt");
		using (StandServer server = new StandServer(release))
		using (Launcher launcher = new Launcher()) {
			Api.Endpoint = server.Endpoint;
			// Pointing clientRoot at a fresh temporary client keeps the update and the realmlist
			// writes inside that folder.
			launcher.GetType().GetField("clientRoot", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(launcher, client);
			Button start = Stand.Field<Button>(launcher, "start");
			launcher.Show();
			start.PerformClick();
			// started.txt appears in the client folder once the game has been started, and busy
			// going false means the launcher finished its run.
			Stand.Until(() => !Stand.Field<bool>(launcher, "busy") && File.Exists(started));
			Modes.AssertHolds(client, release);
			Assert.Equal("set realmlist 127.0.0.1\r\n", File.ReadAllText(Path.Combine(client, "realmlist.wtf")));
			Assert.Equal("set realmlist 127.0.0.1\r\n", File.ReadAllText(Path.Combine(client, "Data", "zhCN", "realmlist.wtf")));
			Assert.Contains("SET realmList \"127.0.0.1\"", File.ReadAllText(Path.Combine(client, "WTF", "Config.wtf")));
			// Polled rather than read once, since the file's content may not be complete yet when
			// it first exists.
			Stand.Until(() => File.ReadAllText(started).Contains("set realmlist 127.0.0.1"));
			start.PerformClick();
			// The second click must start the game again, giving a second line, while the log
			// reports that there is nothing new to install.
			Stand.Until(() => !Stand.Field<bool>(launcher, "busy") && File.ReadAllLines(started).Length == 2);
			Assert.Contains("补丁和插件已是最新版本", Stand.Field<TextBox>(launcher, "log").Text);
		}
	}
}
