/*
 * A dialog collects an account name, a password and its confirmation, and a five-digit captcha,
 * checks them locally, and posts them through Api.Register. Captcha fetches a challenge when the
 * form is shown, when refresh is clicked and after a rejected signup. It stores the challenge id
 * in token, and submit requires that id. Network calls run on the thread pool through Task.Run,
 * and each await resumes on the UI thread to update controls. The same file adds custom-painted
 * panel, button and progress controls and declarations of two user32 functions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class Registration : Form {
	TextBox user = new TextBox();
	TextBox pass = new TextBox();
	TextBox confirm = new TextBox();
	TextBox code = new TextBox();
	PictureBox image = new PictureBox();
	Button submit = new Button();
	Button refresh = new Button();
	Label error = new Label();
	/// <summary>
	/// Id of the captcha now on screen. It is null before the first successful fetch and after a
	/// failed one, which blocks submit.
	/// </summary>
	string token;
	/// <summary>
	/// Set for the whole register request so that a repeated Enter through AcceptButton or another
	/// click cannot start a second one.
	/// </summary>
	bool busy;

	public Registration() {
		BackColor = Color.FromArgb(13, 22, 35);
		ForeColor = Color.FromArgb(218, 224, 232);
		Text = "注册账号 · 肝儿帝一区";
		ClientSize = new Size(470, 380);
		Font = new Font("Microsoft YaHei UI", 11f);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		StartPosition = FormStartPosition.CenterParent;

		string[] labels = { "游戏账号", "游戏密码", "确认密码", "验证码" };
		TextBox[] boxes = { user, pass, confirm, code };
		// Rows are 57 pixels apart. Each box sits 5 pixels above its label, so the captcha row (i
		// = 3) lands at top 196, level with the image.
		for (int i = 0; i < boxes.Length; i++) {
			Controls.Add(new Label {
				Text = labels[i], Left = 28, Top = 30 + i * 57, Width = 95
			});
			boxes[i].SetBounds(126, 25 + i * 57, 300, 30);
			// The limits match the upper bounds of the submit regexes: 5 for the captcha and 16
			// for the others.
			boxes[i].MaxLength = i == 3 ? 5 : 16;
			Controls.Add(boxes[i]);
		}
		foreach (TextBox box in boxes) {
			box.BackColor = Color.FromArgb(25, 38, 55);
			box.ForeColor = Color.FromArgb(237, 236, 224);
			box.BorderStyle = BorderStyle.FixedSingle;
		}
		pass.UseSystemPasswordChar =
			confirm.UseSystemPasswordChar = true;
		code.Width = 110;
		code.KeyPress +=
			delegate(object s, KeyPressEventArgs e) {
				// Control keys such as Backspace pass. Pasted text skips KeyPress, so submit still
				// checks the captcha with a regex.
				if (!char.IsDigit(e.KeyChar) &&
						!char.IsControl(e.KeyChar))
					e.Handled = true;
			};

		image.SetBounds(249, 196, 113, 35);
		image.SizeMode = PictureBoxSizeMode.Zoom;
		refresh.SetBounds(369, 195, 62, 36);
		refresh.Text = "换一张";
		refresh.Font = new Font(this.Font.FontFamily, 9f);
		refresh.Click += async delegate { await Captcha(); };
		Controls.Add(image);
		Controls.Add(refresh);

		error.SetBounds(28, 253, 404, 44);
		error.ForeColor = Color.FromArgb(237, 154, 126);
		Controls.Add(error);
		submit.SetBounds(126, 313, 300, 42);
		submit.Text = "注册账号";
		Controls.Add(submit);
		AcceptButton = submit;
		submit.Click += async delegate {
			if (busy) return;
			if (!Regex.IsMatch(user.Text, "^[A-Za-z0-9_]{3,16}$")) {
				error.Text = "账号须为3至16位字母、数字或下划线。";
				return;
			}
			// [!-~] covers printable ASCII from 0x21 to 0x7E, which leaves out space.
			if (!Regex.IsMatch(pass.Text, "^[!-~]{6,16}$")) {
				error.Text = "密码须为6至16位英文字符，不含空格。";
				return;
			}
			if (pass.Text != confirm.Text) {
				error.Text = "两次密码不一致。";
				return;
			}
			if (token == null ||
					!Regex.IsMatch(code.Text, "^\\d{5}$")) {
				error.Text = "请输入图片中的五位数字。";
				return;
			}
			// Built on the UI thread so the pool-thread delegate never reads the controls.
			Signup request = new Signup {
				username = user.Text, password = pass.Text,
				captcha = code.Text, challenge_id = token
			};
			busy = true;
			submit.Enabled = refresh.Enabled = false;
			try {
				Answer answer = await Task.Run(delegate {
					return Api.Register(request);
				});
				if (answer.ok) {
					pass.Clear(); confirm.Clear();
					DialogResult = DialogResult.OK;
					Close();
				} else {
					error.Text = answer.message;
					await Captcha();
				}
			} catch {
				error.Text = "注册服务暂时无法连接，请稍后再试。";
			} finally {
				busy = false;
				// Guards against the form being disposed while the request was awaited.
				if (!IsDisposed)
					submit.Enabled = refresh.Enabled = true;
			}
		};
		Shown += async delegate { await Captcha(); };
		FormClosed += delegate {
			if (image.Image != null) image.Image.Dispose();
			pass.Clear(); confirm.Clear();
		};
	}

	/// <summary>
	/// Uses its own refresh disable to avoid overlapping fetches. Any failure clears token, so a
	/// stale id is never submitted.
	/// </summary>
	async Task Captcha() {
		refresh.Enabled = false;
		try {
			Challenge item = await Task.Run(delegate {
				return Api.Parse<Challenge>(Api.Get("/captcha"));
			});
			// A reply without an id goes to the catch, the same as a network failure.
			if (item.id == null) throw new Exception();
			using (MemoryStream stream = new MemoryStream(
					Convert.FromBase64String(item.image)))
			using (Image source = Image.FromStream(stream)) {
				Image old = image.Image;
				// Copying into a new Bitmap lets the stream be disposed, because an image from
				// Image.FromStream depends on its stream staying open. The old image is disposed
				// only after the swap.
				image.Image = new Bitmap(source);
				if (old != null) old.Dispose();
			}
			// Set only after the image decodes, so token always matches the picture shown.
			token = item.id;
			code.Clear();
		} catch {
			token = null;
			error.Text = "验证码服务暂时无法连接，请点击换一张重试。";
		} finally { if (!IsDisposed) refresh.Enabled = true; }
	}
}

/// <summary>
/// Fills the client area with Shade, which has alpha 200, over a transparent background. Outline
/// draws its one-pixel border at Width - 1 so the border stays inside the bounds.
/// </summary>
internal class GlassPanel : Panel {
	public bool Outline;
	public Color Shade = Color.FromArgb(200, 8, 15, 25);
	public GlassPanel() {
		DoubleBuffered = true;
		BackColor = Color.Transparent;
	}
	protected override void OnPaint(PaintEventArgs e) {
		base.OnPaint(e);
		using (SolidBrush brush = new SolidBrush(Shade))
			e.Graphics.FillRectangle(brush, ClientRectangle);
		if (Outline)
			using (Pen pen = new Pen(Color.FromArgb(65, 190, 166, 113)))
				e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
	}
}

/// <summary>
/// hover is toggled by mouse enter and leave, and Invalidate repaints with the lighter colors.
/// </summary>
internal class RealmButton : Button {
	public bool Accent;
	bool hover;
	public RealmButton() {
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderSize = 0;
		BackColor = Color.Transparent;
		ForeColor = Color.FromArgb(228, 220, 199);
		Cursor = Cursors.Hand;
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer, true);
		MouseEnter += delegate { hover = true; Invalidate(); };
		MouseLeave += delegate { hover = false; Invalidate(); };
	}
	protected override void OnPaint(PaintEventArgs e) {
		Graphics g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		// The rectangle is inset so that the right and bottom edges of the one-pixel pen stay
		// inside the control.
		Rectangle rect = new Rectangle(1, 1, Width - 3, Height - 3);
		// Accent buttons use a gold gradient, the others dark blue-gray. Hover lightens only the
		// top color, and the angle of 90 runs the gradient top to bottom.
		Color start = Accent ? Color.FromArgb(hover ? 232 : 211, hover ? 203 : 180, hover ? 144 : 119) : Color.FromArgb(hover ? 48 : 22, hover ? 60 : 33, hover ? 74 : 47);
		Color end = Accent ? Color.FromArgb(165, 131, 75) : Color.FromArgb(13, 22, 35);
		using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, start, end, 90))
			g.FillRectangle(brush, rect);
		using (Pen pen = new Pen(Color.FromArgb(Accent ? 210 : 85, 192, 166, 109)))
			g.DrawRectangle(pen, rect);
		TextRenderer.DrawText(g, Text, Font, rect, Enabled ? (Accent ? Color.FromArgb(25,25,24) : ForeColor) : Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
	}
}

internal class RealmProgress : ProgressBar {
	Timer timer = new Timer();
	int offset;
	public RealmProgress() {
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer, true);
		timer.Interval = 35;
		timer.Tick += delegate {
			if (Style == ProgressBarStyle.Marquee) {
				// The block moves 12 pixels every 35 ms and wraps at Width + 150. For example,
				// with Width 300 it wraps at 450, so the 150-pixel block drawn at offset - 150
				// enters from the left and leaves fully at the right. Math.Max avoids a modulo by
				// zero.
				offset = (offset + 12) % Math.Max(1, Width + 150);
				Invalidate();
			}
		};
		timer.Start();
	}
	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.Clear(Color.FromArgb(30, 43, 59));
		using (SolidBrush brush = new SolidBrush(Color.FromArgb(201, 175, 115))) {
			if (Style == ProgressBarStyle.Marquee)
				e.Graphics.FillRectangle(brush, offset - 150, 0, 150, Height);
			else e.Graphics.FillRectangle(brush, 0, 0,
				Width * Math.Max(0, Value) / Math.Max(1, Maximum), Height);
		}
	}
	protected override void Dispose(bool disposing) {
		// The timer runs from construction on and must be disposed with the control.
		if (disposing) timer.Dispose();
		base.Dispose(disposing);
	}
}

/// <summary>
/// Declares user32 ReleaseCapture and SendMessage, with int wParam and lParam. They have no
/// behavior of their own here.
/// </summary>
internal static class NativeWindowDrag {
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	public static extern bool ReleaseCapture();
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	public static extern IntPtr SendMessage(
		IntPtr h, int m, int w, int l);
}
