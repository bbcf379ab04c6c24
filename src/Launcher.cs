/*
 * A borderless WinForms launcher that checks server health and, on start, fetches an RSA-signed
 * release manifest, brings the client folder's patch and add-on files up to date, rewrites the
 * realm address files and starts GanWoW.exe. Update compares each listed file's size and SHA-256
 * with what is on disk. It then either downloads only the changed files into a resumable cache, or
 * falls back to (or is given) a full zip package. Every target path passes through Allowed and
 * Target, and originals are backed up and restored if writing fails. A named mutex keyed on the
 * client folder serializes updates, while the busy flag blocks a second launch, a folder change or
 * closing the window during one. Main also offers command-line test and verify modes that run
 * these steps without user interaction.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.IO.Compression;

internal class Launcher : Form
{
    /// <summary>
    /// Only these add-on folder names may appear under Interface/AddOns/ in a manifest. Allowed
    /// matches them by ordinal, case-sensitive prefix with a trailing slash, so
    /// "Interface/AddOns/FastTrainingX/a.lua" is refused.
    /// </summary>
    static readonly string[] AllowedAddons=new[]{"BackpackArtifacts","CostumeUpgrade","Disassemble","FastTraining","GanClassMacros","GanWeapons","GossipPolish","HourlyEvents","MingYunSetBuffs","MingYunWeaponSetTooltip","PointsShop","ShirtGallery"};
    /// <summary>
    /// A process counts only if its executable path equals root plus its own process name plus
    /// ".exe", compared case-insensitively. If any candidate's path could not be read, it falls
    /// back to opening each executable in root exclusively; a sharing or access failure is taken to
    /// mean the file is in use.
    /// </summary>
    static bool GameRunning(string root)
    {
        // An unreadable path only sets the flag and scanning continues, so a readable match in
        // another process still returns true.
        bool unreadable=false;foreach(Process p in Process.GetProcesses().Where(x=>x.ProcessName=="Wow"||x.ProcessName=="GanWoW")){using(p){string path=ClientProcessPath.Read(p.Id);if(path==null){unreadable=true;continue;}
if(string.Equals(Path.GetFullPath(path),Path.Combine(root,p.ProcessName+".exe"),StringComparison.OrdinalIgnoreCase))return true;}}
if(unreadable)foreach(string executable in new[]{"Wow.exe","GanWoW.exe"}){string path=Path.Combine(root,executable);if(!File.Exists(path))continue;
    // The exclusive open is only a probe; the empty using block closes the handle at once.
    try{using(File.Open(path,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}catch(IOException){return true;}catch(UnauthorizedAccessException){return true;}}
return false;
    }

    /// <summary>
    /// The part file is named by the expected SHA-256, so a changed hash starts a new cache file.
    /// Going through Target gives the cache folder the same containment and link checks as client
    /// files.
    /// </summary>
    static string FileCache(string root,FileEntry file)
    {
        return Target(root,"肝儿帝更新缓存/"+file.sha256+".part");
    }

    /// <summary>
    /// Fetches one file into its cache part file, resuming from the part file's length with a Range
    /// request, and returns only when the cache matches size and hash. done and total are
    /// batch-wide byte counts used only for progress. Up to three attempts are made, sleeping 300
    /// ms then 600 ms between them. A 404 throws FileDownloadsUnavailable at once so Update can
    /// switch to the full package.
    /// </summary>
    void DownloadChangedFile(string root,FileEntry file,long done,long total)
    {
        string cache=FileCache(root,file);Directory.CreateDirectory(Path.GetDirectoryName(cache));Exception last=null;
        for(int attempt=0;attempt<3;attempt++)
        {try{
            // A cache completed by an earlier run counts as done without any request.
            if(Same(cache,file)){DownloadProgress(done+file.size,total);return;}
            long start=File.Exists(cache)?new FileInfo(cache).Length:0;
            // A part file at least as long as the expected size that did not match cannot be
            // resumed, so it restarts from 0. Example: size 1000, cache 1000 bytes with a wrong
            // hash, so it is deleted.
            if(start>=file.size&&File.Exists(cache)){File.Delete(cache);start=0;}
            // Redirects and transparent decompression are off, so the bytes counted are exactly
            // the bytes this host served.
            var request=(HttpWebRequest)WebRequest.Create(Api.Endpoint+"/files/by-sha256/"+file.sha256);request.AllowAutoRedirect=false;request.AutomaticDecompression=DecompressionMethods.None;
            request.Timeout=12000;request.ReadWriteTimeout=30000;if(start>0)request.AddRange(start);
            using(var response=(HttpWebResponse)request.GetResponse())
            {
                // A 206 must cover exactly start to size-1 of size. For example, start 4096 and
                // size 10000 need "bytes 4096-9999/10000". A 200 carries the whole file, so start
                // resets to 0 and the file is opened with Create instead of Append.
                if(response.StatusCode==HttpStatusCode.PartialContent)
                {var match=Regex.Match(response.Headers["Content-Range"]??"","^bytes (\\d+)-(\\d+)/(\\d+)$");
                    if(!match.Success||long.Parse(match.Groups[1].Value)!=start||long.Parse(match.Groups[2].Value)!=file.size-1||long.Parse(match.Groups[3].Value)!=file.size)throw new InvalidDataException("续传范围校验失败，已停止。");}
                else if(response.StatusCode==HttpStatusCode.OK)start=0;else throw new InvalidDataException("下载响应不正确。");
                // A negative ContentLength means the length is unknown and is not checked here;
                // the read loop below still caps the total at file.size.
                if(response.ContentLength>=0 && response.ContentLength!=file.size-start)throw new InvalidDataException("下载长度与签名清单不符。");
                using(var s=response.GetResponseStream())using(var output=new FileStream(cache,start>0?FileMode.Append:FileMode.Create,FileAccess.Write,FileShare.None))
                {byte[] b=new byte[65536];int read;long written=start;int percent=-1;
                    while((read=s.Read(b,0,b.Length))>0)
                    {written+=read;if(written>file.size)throw new InvalidDataException("下载大小超过签名清单。");
                        // Progress is pushed only when the integer percent changes, which keeps
                        // cross-thread Invoke calls to about 101 per file; a total of 0 reports
                        // 100.
                        output.Write(b,0,read);int p=total>0?(int)((done+written)*100/total):100;if(p!=percent){DownloadProgress(done+written,total);percent=p;}}
                    output.Flush();
                    // A short body throws a plain IOException, not InvalidDataException, so the
                    // part file is kept and the next attempt resumes from it.
                    if(written!=file.size)throw new IOException("连接中断，正在继续下载。");
                }
            }
            // A full-length file with the wrong hash is removed so the retry starts from zero.
            if(!Same(cache,file)){File.Delete(cache);throw new InvalidDataException("下载文件校验不符，正在重新下载。");}
            return;
            }catch(WebException e)
            {
                    // The error response is closed to free the connection before retrying. A 416
                    // means the saved offset is no longer valid, so the part file is dropped.
                    var resp=e.Response as HttpWebResponse; bool notFound=resp!=null&&resp.StatusCode==HttpStatusCode.NotFound,rangeInvalid=resp!=null&&resp.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable;if(resp!=null)resp.Close();
                if(notFound)throw new FileDownloadsUnavailable();
                    if(rangeInvalid&&File.Exists(cache))File.Delete(cache);
                    last=e;
            }catch(InvalidDataException e)
            {if(File.Exists(cache))File.Delete(cache);last=e;}catch(IOException e){last=e;}
            if(attempt<2)Thread.Sleep(300*(attempt+1));
        }
        // The last attempt's error travels as the inner exception; the part file may remain, so a
        // later click resumes it.
        throw new IOException("下载暂未完成，已保存进度，再次点击可继续。",last);
    }

    /// <summary>
    /// Thrown only for a 404 from the per-file endpoint and caught in Update to switch to the full
    /// package.
    /// </summary>
    sealed class FileDownloadsUnavailable:Exception{}
    /// <summary>
    /// busy is true while Launch runs an update, and it is checked by ChooseClient, Launch and
    /// FormClosing.
    /// </summary>
    TextBox log=new TextBox();Button start,signup;ComboBox realms=new ComboBox();ProgressBar progress;bool busy;
    Label downloadStatus;
    Label latest;
    Label connection;Label news;
    Panel announcement;
    /// <summary>
    /// Starts as the launcher's own folder; the constructor may replace it with a saved path, and
    /// ChooseClient can change it.
    /// </summary>
    string clientRoot=AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Builds the fixed 1120x720 window from absolute bounds and the embedded hero.png and
    /// launcher.ico resources. Main's test and preview modes also construct it, so nothing here
    /// waits for user input.
    /// </summary>
    public Launcher()
    {
        Text="mivilor · 巫妖王之怒";ClientSize=new Size(1120,720);Font=new Font("Microsoft YaHei UI",10);FormBorderStyle=FormBorderStyle.None;
        StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(8,13,21);DoubleBuffered=true;
        // The Bitmap copy lets both the resource stream and the decoded image be disposed, since
        // an image loaded from a stream otherwise needs its stream kept open.
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.png")){using(var source=Image.FromStream(stream))BackgroundImage=new Bitmap(source);}using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))Icon=new Icon(stream);
        BackgroundImageLayout=ImageLayout.Stretch;
        var bar=new GlassPanel{Bounds=new Rectangle(0,0,1120,91),Shade=Color.FromArgb(175,5,10,18)};Controls.Add(bar);
        var title=TextLabel("肝 儿 帝",42,19,275,46,29,Color.FromArgb(230,208,154));bar.Controls.Add(title);
        bar.Controls.Add(TextLabel("WRATH OF THE LICH KING  ·  3.3.5a",46,65,400,20,8,Color.FromArgb(146,157,173)));
        // With no system border, a left press on the bar or title hands the drag to Windows so the
        // window moves with the mouse.
        MouseEventHandler drag=(sender,e)=>{ if(e.Button==MouseButtons.Left){NativeWindowDrag.ReleaseCapture();NativeWindowDrag.SendMessage(Handle,0xA1,2,0);}};
        bar.MouseDown+=drag;title.MouseDown+=drag;
        var close=new RealmButton{Text="×",Bounds=new Rectangle(1066,20,34,32),Accent=false};close.Click+=delegate{Close();};bar.Controls.Add(close);
        var minimize=new RealmButton{Text="−",Bounds=new Rectangle(1025,20,34,32),Accent=false};minimize.Click+=delegate{WindowState=FormWindowState.Minimized;};bar.Controls.Add(minimize);
        var calendar=new RealmButton{Text="活动日历",Bounds=new Rectangle(790,24,100,34),Accent=false};calendar.Click+=delegate{MessageBox.Show(this,"每日活动（北京时间）\n\n天降神兵：每小时40分，持续30分钟\n特色战场：每小时15分\n隐藏首领：每小时20分\n六界首领：每半小时一场\n天下第一：19:50报名，20:01开战\n逐鹿中原：21:00—21:30\n无尽挑战：22:00—23:00\n昆仑山之剑：14:00、18:00、22:00\n达摩书院：03:05、07:05、11:05、15:05、19:05、23:05，每场60分钟\n海加尔山：13:30、18:30、20:30，每场60分钟\n\n实充RMB首领：\n1元：07:10 / 14:10 / 20:10\n2元：08:10 / 15:10 / 21:10\n3元：09:10 / 16:10 / 22:10\n4元：10:10 / 17:10 / 23:10\n5元：11:10 / 18:10 / 00:10\n6元：12:10 / 19:10 / 01:10","活动日历",MessageBoxButtons.OK,MessageBoxIcon.Information);};bar.Controls.Add(calendar);
        var folder=new RealmButton{Text="设置",Bounds=new Rectangle(904,24,85,34),Accent=false};
        folder.Click+=delegate{ChooseClient();};bar.Controls.Add(folder);
        var panel=new GlassPanel{Bounds=new Rectangle(32,126,560,432),Shade=Color.FromArgb(25,6,11,20)};Controls.Add(panel);
        panel.Controls.Add(TextLabel("全 能 肝 服  /  装 备 自 由 成 长",20,10,500,28,10,Color.FromArgb(214,187,130)));
        panel.Controls.Add(TextLabel("重返艾泽拉斯",15,46,530,65,36,Color.FromArgb(242,242,235)));
        panel.Controls.Add(TextLabel("熟悉的世界，全新的征程。",20,120,490,32,14,Color.FromArgb(176,189,205)));
        announcement=new GlassPanel{Bounds=new Rectangle(18,177,501,219),Shade=Color.FromArgb(210,9,16,27),Outline=true};panel.Controls.Add(announcement);
        announcement.Controls.Add(TextLabel("版本公告",20,15,200,29,13,Color.FromArgb(231,212,169)));
        news=TextLabel("335超变自创版本，自创机关枪技能（爽翻天）\n光武器、光装备、背包神器，护卫超帅超好玩儿\n全图加速，副本加速，不再慢慢悠悠\n所有顶级都能爆，活动多，长期更新，一直玩儿\n新手进服优先看技能栏机关枪介绍！！！",20,54,460,105,11,Color.FromArgb(183,198,214));announcement.Controls.Add(news);
        announcement.Controls.Add(TextLabel("交流讨论群：100000001",20,159,460,21,11,Color.FromArgb(255,85,85)));
        announcement.Controls.Add(TextLabel("客服专员QQ：100000002",20,180,460,21,11,Color.FromArgb(255,85,85)));
        var actions=new GlassPanel{Bounds=new Rectangle(0,574,1120,146),Shade=Color.FromArgb(246,7,13,23),Outline=true};Controls.Add(actions);
        actions.Controls.Add(TextLabel("选择服务器",48,16,200,22,9,Color.FromArgb(141,154,171)));
        // Owner-drawn so the dropdown items use the dark colors; only one realm entry is added.
        realms.DropDownStyle=ComboBoxStyle.DropDownList;realms.FlatStyle=FlatStyle.Flat;realms.DrawMode=DrawMode.OwnerDrawFixed;realms.ItemHeight=24;
        realms.DrawItem+=delegate(object sender,DrawItemEventArgs e){
            using(var background=new SolidBrush(Color.FromArgb(20,30,44)))e.Graphics.FillRectangle(background,e.Bounds);
            // e.Index is -1 when no item is drawn, in which case only the background is painted.
            if(e.Index>=0)TextRenderer.DrawText(e.Graphics,realms.Items[e.Index].ToString(),Font,e.Bounds,Color.FromArgb(233,220,188),TextFormatFlags.VerticalCenter);
        };
        realms.BackColor=Color.FromArgb(20,30,44);realms.ForeColor=Color.FromArgb(233,220,188);realms.Items.Add("肝儿帝一区");realms.SelectedIndex=0;realms.SetBounds(48,46,278,34);actions.Controls.Add(realms);
        connection=TextLabel("●  正在检测服务器",344,50,270,25,10,Color.FromArgb(186,170,135));actions.Controls.Add(connection);
        signup=new RealmButton{Text="注册账号",Bounds=new Rectangle(668,37,145,59),Accent=false};
        signup.Click+=delegate{using(var registration=new Registration()){
            if(registration.ShowDialog(this)==DialogResult.OK)Say("账号注册成功，可以开始游戏。");
        }};actions.Controls.Add(signup);
        start=new RealmButton{Text="开始游戏  ›",Bounds=new Rectangle(832,37,240,59),Accent=true};
        // The handler awaits Launch, whose own try/catch reports any failure from the click.
        start.Font=new Font(Font.FontFamily,18,FontStyle.Bold);start.Click+=async delegate{await Launch();};actions.Controls.Add(start);
        latest=TextLabel("自动同步补丁与插件 · 使用专用12340程序 · 保留原客户端",48,103,725,23,9,Color.FromArgb(136,153,175));actions.Controls.Add(latest);
        progress=new RealmProgress();progress.SetBounds(48,130,1024,8);actions.Controls.Add(progress);
        downloadStatus=TextLabel("",800,104,272,22,10,Color.FromArgb(231,212,169));downloadStatus.TextAlign=ContentAlignment.MiddleRight;actions.Controls.Add(downloadStatus);
        log.SetBounds(52,358,461,165);log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Vertical;log.BackColor=Color.FromArgb(12,22,35);log.ForeColor=Color.FromArgb(191,205,218);log.BorderStyle=BorderStyle.None;log.Font=new Font("Microsoft YaHei UI",9);log.Visible=false;Controls.Add(log);
        var logButton=new RealmButton{Text="更新日志",Bounds=new Rectangle(673,24,100,34),Accent=false};
        // The log box and the news text occupy the same area, so showing one hides the other.
        logButton.Click+=delegate{log.Visible=!log.Visible;news.Visible=!log.Visible;log.BringToFront();};bar.Controls.Add(logButton);
        // A saved folder is used only when the launcher's own folder lacks Wow.exe and the saved
        // folder still exists; Launch checks it for Wow.exe.
        var savedClient=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DrararexLauncher","client-path.txt");
        if(!File.Exists(Path.Combine(clientRoot,"Wow.exe"))&&File.Exists(savedClient))
        {var p=File.ReadAllText(savedClient).Trim();if(Directory.Exists(p))clientRoot=p;}
        // Closing during an update is cancelled so files are not left partly replaced.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;MessageBox.Show("正在更新文件，请等待完成后关闭。");}};
        Shown+=async delegate{
            // In preview mode the health check is skipped, so rendering needs no network.
            if(Environment.GetCommandLineArgs().Contains("--render-preview")){connection.Text="●  云端连接待检测";return;}
            // The request and parse run on a worker thread, and any failure there shows the
            // maintenance text.
            try{var health=await Task.Run(()=>Api.Parse<Answer>(Api.Get("/health")));
                connection.Text=health.ok?"●  服务器连接正常":"●  服务暂未就绪";
                connection.ForeColor=health.ok?Color.FromArgb(112,186,143):Color.FromArgb(208,156,105);
            }catch{connection.Text="●  云端维护中 / 暂未连接";connection.ForeColor=Color.FromArgb(208,156,105);}
        };
    }
    /// <summary>
    /// Every label has a transparent background so the glass panels and backdrop show through.
    /// </summary>
    static Label TextLabel(string text,int x,int y,int width,int height,float size,Color color)
    {
        return new Label{Text=text,Bounds=new Rectangle(x,y,width,height),Font=new Font("Microsoft YaHei UI",size),ForeColor=color,BackColor=Color.Transparent};
    }

    /// <summary>
    /// Ignored while busy. A folder is accepted only if it holds Wow.exe, and it is then saved
    /// under LocalApplicationData for the next start.
    /// </summary>
    void ChooseClient()
    {
        if(busy) return;using(FolderBrowserDialog d=new FolderBrowserDialog{Description="选择魔兽客户端目录（包含Wow.exe）",SelectedPath=clientRoot})
        {
            if(d.ShowDialog(this)!=DialogResult.OK)return;
            if(!File.Exists(Path.Combine(d.SelectedPath,"Wow.exe"))){MessageBox.Show("所选目录没有Wow.exe，请选择客户端主目录。");return;}
            clientRoot=d.SelectedPath;
            var saved=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DrararexLauncher","client-path.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(saved));File.WriteAllText(saved,clientRoot);
            Say("已选择客户端："+clientRoot);
        }
    }
    /// <summary>
    /// Invoke blocks the calling worker until the line is added. Launch's error dialog later reads
    /// the last non-empty log line, so the order of Say calls decides what the user sees.
    /// </summary>
    void Say(string text)
    {
        if(InvokeRequired){Invoke((Action)(()=>Say(text)));return;}
        log.AppendText(DateTime.Now.ToString("HH:mm:ss ")+text+Environment.NewLine);latest.Text=text;
    }
    /// <summary>
    /// Produces 64 lowercase hex characters without dashes, the same form the manifest regexes
    /// require, so plain string equality works.
    /// </summary>
    static string Hash(Stream s){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Paths must use forward slashes only, with no empty, "." or ".." segments and no colon. After
    /// that, only GanWoW.exe, the zhCN patch-9 file or files inside the listed add-on folders pass.
    /// Example: "Interface/AddOns/GanClassMacros/../../Wow.exe" has a ".." segment and is refused,
    /// which Main's --verify mode checks.
    /// </summary>
    static bool Allowed(string rel)
    {
        if(string.IsNullOrEmpty(rel)||rel.Contains('\\')||rel.Split('/').Any(x=>x==".."||x=="."||x.Length==0)||rel.Contains(':'))return false;
        if(rel=="GanWoW.exe"||rel=="Data/zhCN/patch-zhCN-9.MPQ")return true;
        return AllowedAddons.Any(x=>rel.StartsWith("Interface/AddOns/"+x+"/",StringComparison.Ordinal));
    }
    /// <summary>
    /// Resolves rel under root and throws if the result leaves root, or if the file or any existing
    /// folder between it and root is a reparse point such as a junction or symbolic link. The
    /// trailing separator on prefix stops "C:\Game2" from counting as inside "C:\Game".
    /// </summary>
    static string Target(string root,string rel)
    {
        var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;var path=Path.GetFullPath(Path.Combine(prefix,rel.Replace('/',Path.DirectorySeparatorChar)));
        if(!path.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new Exception("更新路径不正确。");
        // Walks up through parent folders and stops before root itself, whose path is one
        // character shorter than prefix.
        for(var p=Path.GetDirectoryName(path);p!=null&&p.Length>=prefix.Length;p=Path.GetDirectoryName(p))
            if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("更新目录包含链接，请使用普通客户端目录。");
        if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("更新文件不能为链接。");
        return path;
    }
    /// <summary>
    /// Picks the first existing Data subfolder in this order and falls back to zhCN when none
    /// exists.
    /// </summary>
    static string Locale(string root)
    {
        foreach(var name in new[]{"zhCN","zhTW","enUS","enGB"})if(Directory.Exists(Path.Combine(root,"Data",name)))return name;
        return "zhCN";
    }
    /// <summary>
    /// Only the patch-9 entry is renamed to the client's locale; for example, enUS gives
    /// "Data/enUS/patch-enUS-9.MPQ". Every other path is returned unchanged, and the manifest and
    /// zip keep the zhCN name.
    /// </summary>
    static string Mapped(string root,string rel)
    {
        if(rel!="Data/zhCN/patch-zhCN-9.MPQ")return rel;
        var locale=Locale(root);return "Data/"+locale+"/patch-"+locale+"-9.MPQ";
    }

    /// <summary>
    /// The signature is checked over the exact raw bytes with the embedded public.xml key before
    /// anything is parsed. Every failure throws, and the callers verify before touching any file.
    /// </summary>
    static ReleaseManifest VerifyManifest(byte[] raw,byte[] signature)
    {
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("public.xml"))
        using(var reader=new StreamReader(stream))
        using(var rsa=new RSACryptoServiceProvider())
        {rsa.PersistKeyInCsp=false;rsa.FromXmlString(reader.ReadToEnd());
            // The signature is over a SHA-256 digest of the raw bytes, so even a whitespace change
            // in the JSON fails.
            if(!rsa.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("更新清单签名不正确，已停止更新。");
        }
        var m=Api.Parse<ReleaseManifest>(raw);
        // The version must be 1.x.y and there must be 1 to 2000 files. The package path is tied to
        // the version, so "1.2.3" needs "/files/drararex-1.2.3.zip". The package may be at most
        // 201326592 bytes (192 MiB).
        if(!Regex.IsMatch(m.version??"","^1\\.\\d{1,3}\\.\\d{1,3}$")||m.files==null||m.files.Length>2000||m.files.Length==0||m.package!="/files/drararex-"+m.version+".zip"||m.package_size<=0||m.package_size>201326592||!Regex.IsMatch(m.package_sha256??"","^[a-f0-9]{64}$"))throw new Exception("更新清单格式不正确。");
        // Comparison is case-insensitive, so two entries differing only in case, which are the
        // same file on Windows, are refused. Each file may be at most 167772160 bytes (160 MiB).
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var f in m.files)if(!Allowed(f.path)||!paths.Add(f.path)||f.size<0||f.size>167772160||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$"))throw new Exception("更新文件清单不正确。");
        if(m.obsolete_files!=null)
        {
            if(m.obsolete_files.Length>500)throw new Exception("旧补丁清单过长。");
            // At most 500 obsolete entries are allowed. The same path may appear with several
            // hashes, but a repeated path and hash pair is refused.
            var seen=new HashSet<string>();
            foreach(var f in m.obsolete_files)if(!Regex.IsMatch(f.path??"","^Data/(?:zhCN/)?patch-zhCN-[AZ]\\.MPQ$")||f.size<1||f.size>167772160||!Regex.IsMatch(f.sha256??"","^[a-f0-9]{64}$")||!seen.Add(f.path+":"+f.sha256))throw new Exception("旧补丁清理清单不正确。");
        }
        return m;
    }
    /// <summary>
    /// The length is checked first so a wrong-sized file is rejected without hashing; a missing
    /// file never matches.
    /// </summary>
    static bool Same(string path,FileEntry f){if(!File.Exists(path)||new FileInfo(path).Length!=f.size)return false;using(var s=File.OpenRead(path))return Hash(s)==f.sha256;}
    /// <summary>
    /// Marshals to the UI thread. The percent is capped at 100 and is 0 when total is 0; for
    /// example, 3 MiB of 8 MiB gives 37.
    /// </summary>
    void DownloadProgress(long received,long total)
    {
        if(InvokeRequired){Invoke((Action)(()=>DownloadProgress(received,total)));return;}
        int percent=total>0?(int)Math.Min(100,received*100/total):0;
        progress.Style=ProgressBarStyle.Blocks;progress.Maximum=100;progress.Value=percent;
        downloadStatus.Text="下载进度 "+percent+"%";
    }

    /// <summary>
    /// Buffers the whole zip in memory and stops as soon as more than expected bytes arrive. A
    /// shorter download is returned as is and rejected by UpdateFullPackage's length check.
    /// </summary>
    byte[] DownloadPackage(string path,long expected)
    {
        DownloadProgress(0,expected);
        using(var http=new Downloader())using(var stream=http.OpenRead(Api.Endpoint+path))using(var memory=new MemoryStream())
        {
            byte[] buffer=new byte[65536];int read;
            int percent=-1;
            while((read=stream.Read(buffer,0,buffer.Length))>0)
            {
                memory.Write(buffer,0,read);
                if(memory.Length>expected)throw new Exception("下载大小超过签名清单，已停止。");
                int change=expected>0?(int)Math.Min(100,memory.Length*100/expected):0;
                if(change!=percent){DownloadProgress(memory.Length,expected);percent=change;}
            }
            return memory.ToArray();
        }
    }
    /// <summary>
    /// Decides which files differ and applies them, either from offlinePackage, through per-file
    /// downloads or through the full-package fallback. It then retires legacy patches. The mutex is
    /// held for the whole run and released in finally only if it was acquired.
    /// </summary>
    void Update(string root,ReleaseManifest m,byte[] offlinePackage=null)
    {
        // The mutex name hashes the lowercased full path, so launchers on the same folder share
        // one lock while different folders do not; Local\ limits it to the current session.
        var raw=Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant());string scope;using(var scopeHash=new MemoryStream(raw))scope=Hash(scopeHash);
        using(var gate=new Mutex(false,@"Local\DrararexUpdater-"+scope))
        {
            bool owned=false;
            // WaitOne(0) does not wait. An abandoned mutex, left by a holder that ended without
            // releasing it, is taken as owned.
            try { try{owned=gate.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
                if(!owned)throw new IOException("这个客户端正在另一个登录器中更新，请稍候。");
                if(offlinePackage!=null){UpdateFullPackage(root,m,offlinePackage);RetireLegacy(root,m);return;}
                // Change is judged against the locale-mapped target in the client; cached
                // downloads are not consulted here.
                var changed=m.files.Where(f=>!Same(Target(root,Mapped(root,f.path)),f)).ToList();
                if(changed.Count==0){RetireLegacy(root,m);DownloadProgress(100,100);Say("补丁和插件已是最新版本，可正常多开。");return;}
                // The game check comes after the up-to-date check, so a running game blocks
                // nothing when no file changed.
                if(GameRunning(root))throw new IOException("此客户端仍有游戏窗口，请全部退出后更新；更新完成可正常多开。");
                Say("仅更新 "+changed.Count+" 个变化文件，已更新内容无需重复下载。");
                // total counts only changed files. Example: files of 3 MB and 5 MB give a total of
                // 8 MB, and the second file starts at done = 3 MB.
                long total=changed.Sum(f=>f.size),done=0;
                try{foreach(var f in changed){DownloadChangedFile(root,f,done,total);done+=f.size;}}
                catch(FileDownloadsUnavailable)
                {
                    Say("服务器暂不支持按文件更新，正在使用完整校验包。");UpdateFullPackage(root,m);RetireLegacy(root,m);return;
                }
                // Checked again because downloading takes time; the completed caches stay for the
                // next click.
                if(GameRunning(root))throw new IOException("游戏窗口已打开，请退出后继续更新；下载进度已保留。");
                // Every cache is re-verified before any client file is touched.
                foreach(var f in changed)if(!Same(FileCache(root,f),f))throw new IOException("更新文件校验失败，原文件未修改。");
                // The millisecond stamp gives each run its own backup folder, so File.Copy into it
                // does not meet an existing file.
                var stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");var backup=Path.Combine(root,"肝儿帝登录器备份",stamp);
                var written=new List<string>();var hadOriginal=new HashSet<string>();
                // On any failure, each file in written is restored from backup if it existed or
                // deleted if it was new, and the error is rethrown; files not yet reached are left
                // as they were.
                try{foreach(var f in changed)
                {
                    var rel=Mapped(root,f.path);var path=Target(root,rel);
                    // Adding rel to written before the copy means a half-finished copy is still
                    // rolled back.
                    if(File.Exists(path)){var old=Target(backup,rel);Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(path,old);hadOriginal.Add(rel);}
                    Directory.CreateDirectory(Path.GetDirectoryName(path));written.Add(rel);File.Copy(FileCache(root,f),path,true);
                    if(!Same(path,f))throw new IOException("更新写入校验失败。");
                }}catch{foreach(var rel in written){var path=Target(root,rel);if(hadOriginal.Contains(rel))File.Copy(Target(backup,rel),path,true);else if(File.Exists(path))File.Delete(path);}throw;}
                // Legacy patches are retired only after every new file is in place.
                RetireLegacy(root,m);
                // The WDB cache files for the detected locale are deleted after the files change.
                foreach(var name in new[]{"itemcache.wdb","itemnamecache.wdb","questcache.wdb","creaturecache.wdb"})
                {var cache=Target(root,"Cache/WDB/"+Locale(root)+"/"+name);if(File.Exists(cache))File.Delete(cache);}
                // A cache file that cannot be deleted is ignored, since the client files are
                // already installed and verified.
                foreach(var f in changed)try{File.Delete(FileCache(root,f));}catch(IOException){}catch(UnauthorizedAccessException){}
                DownloadProgress(total,total);Say("变化文件更新完成，旧文件已备份，可开始游戏。");
            }
            finally{if(owned)gate.ReleaseMutex();}
        }
    }

    /// <summary>
    /// Only paths under Data/zhCN/ get the detected locale in both the folder and the file name; a
    /// path directly under Data keeps its name.
    /// </summary>
    static string LegacyPath(string root,string relative)
    {
        var locale=Locale(root);
        if(relative.StartsWith("Data/zhCN/",StringComparison.Ordinal))relative=relative.Replace("Data/zhCN/","Data/"+locale+"/").Replace("patch-zhCN-","patch-"+locale+"-");
        return Target(root,relative);
    }

    /// <summary>
    /// Moves obsolete patch files whose size and hash match a manifest entry into a timestamped
    /// backup folder and writes a record of the moves. Files matching no listed hash are left in
    /// place. When none are found, it returns before the game check, so a running game blocks
    /// nothing.
    /// </summary>
    static void RetireLegacy(string root,ReleaseManifest manifest)
    {
        if(manifest.obsolete_files==null)return;
        var found=new List<string>();
        foreach(var f in manifest.obsolete_files){var path=LegacyPath(root,f.path);if(File.Exists(path)&&Same(path,f)&&!found.Contains(path))found.Add(path);}
        if(found.Count==0)return;
        if(GameRunning(root))throw new IOException("发现旧项目补丁，请退出这个目录的全部游戏窗口，再点击更新清理。");
        var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var backup=Target(root,"肝儿帝登录器备份/旧补丁-"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        var record=Target(backup,"记录.txt");Directory.CreateDirectory(Path.GetDirectoryName(record));
        var moved=new Dictionary<string,string>();
        try
        {
            foreach(var path in found)
            {
                // Rechecked just before each move. The path must round-trip through Target and
                // still hash to a listed entry; otherwise the run aborts and rolls back.
                var rel=path.Substring(prefix.Length).Replace(Path.DirectorySeparatorChar,'/');if(Target(root,rel)!=path||!manifest.obsolete_files.Any(f=>LegacyPath(root,f.path)==path&&Same(path,f)))throw new IOException("旧补丁在清理前发生变化，请重试。");
                string old=Target(backup,rel);Directory.CreateDirectory(Path.GetDirectoryName(old));File.Move(path,old);moved.Add(path,old);
            }
            // The record is written only after every move; if writing it fails, the catch moves
            // the files back.
            File.WriteAllLines(record,moved.Select(x=>x.Key+" -> "+x.Value));
        }
        catch
        {
            // A file is moved back only when its original spot is empty and the backup still
            // exists, so nothing recreated in the meantime is overwritten.
            foreach(var x in moved)if(!File.Exists(x.Key)&&File.Exists(x.Value))File.Move(x.Value,x.Key);throw;
        }
        foreach(var name in new[]{"itemcache.wdb","itemnamecache.wdb","questcache.wdb","creaturecache.wdb"})
        {var cache=Target(root,"Cache/WDB/"+Locale(root)+"/"+name);if(File.Exists(cache))File.Delete(cache);}
    }
    /// <summary>
    /// Checks the package's total size and hash, then every manifest entry inside the zip by size
    /// and hash, before writing anything. Only files that differ on disk are written.
    /// </summary>
    void UpdateFullPackage(string root,ReleaseManifest m,byte[] offlinePackage=null)
    {
        var changed=m.files.Where(f=>!Same(Target(root,Mapped(root,f.path)),f)).ToList();
        if(changed.Count==0){DownloadProgress(100,100);Say("补丁和插件已是最新版本。");return;}
        if(GameRunning(root))throw new Exception("这个客户端有游戏窗口正在运行，请先退出，完成更新后可正常多开。");
        Say("正在下载补丁和插件…");
        byte[] data=offlinePackage??DownloadPackage(m.package,m.package_size);
        // The hash covers the exact bytes, so an offline package must be byte-identical to the
        // signed one.
        using(var memory=new MemoryStream(data))if(data.LongLength!=m.package_size||Hash(memory)!=m.package_sha256)throw new Exception("下载不完整或校验失败，原文件未修改。");
        DownloadProgress(data.LongLength,m.package_size);
        using(var archive=new ZipArchive(new MemoryStream(data),ZipArchiveMode.Read))
        {
            // Requiring the entry count to equal the file count means the zip cannot carry extra
            // entries. Entries are looked up by the unmapped manifest path.
            if(archive.Entries.Count!=m.files.Length)throw new Exception("更新包文件数量不正确。");
            foreach(var f in m.files){var e=archive.GetEntry(f.path);if(e==null||e.Length!=f.size)throw new Exception("更新包缺少文件。");
                using(var input=e.Open())if(Hash(input)!=f.sha256)throw new Exception("更新文件校验失败。");}
            var stamp=DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            var backup=Path.Combine(root,"肝儿帝登录器备份",stamp);
            var written=new List<string>();var hadOriginal=new HashSet<string>();
            try
            {
                foreach(var f in changed)
                {
                    var mapped=Mapped(root,f.path);
                    var path=Target(root,mapped);
                    if(File.Exists(path))
                    {
                        var old=Target(backup,mapped);Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(path,old);hadOriginal.Add(mapped);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The entry is fully extracted beside the target first, so the target is
                    // overwritten only from a finished copy.
                    var partial=path+".gan-download";
                    using(var input=archive.GetEntry(f.path).Open())using(var output=File.Create(partial))input.CopyTo(output);
                    written.Add(mapped);
                    File.Copy(partial,path,true);File.Delete(partial);
                    if(!Same(path,f))throw new Exception("更新写入校验失败。");
                }
            }
            catch
            {
                // Rollback works as in Update: originals are restored from backup, and new files
                // are deleted.
                foreach(var rel in written)
                {
                    var path=Target(root,rel);
                    if(hadOriginal.Contains(rel))File.Copy(Target(backup,rel),path,true);
                    else if(File.Exists(path))File.Delete(path);
                }
                throw;
            }
        }
        // Same WDB cache removal as after a per-file update.
        foreach(var name in new[]{"itemcache.wdb","itemnamecache.wdb","questcache.wdb","creaturecache.wdb"})
        {var cache=Target(root,"Cache/WDB/"+Locale(root)+"/"+name);if(File.Exists(cache))File.Delete(cache);}
        Say("补丁及插件更新完成，旧文件已在客户端内备份。");
    }
    /// <summary>
    /// Writes "set realmlist" with the host to both realmlist.wtf files and replaces four SET lines
    /// in WTF/Config.wtf. The host must start with a letter or digit and contain only letters,
    /// digits, dots and hyphens. Each file is copied to .gan-original only if no such copy exists,
    /// so the first original is kept across runs.
    /// </summary>
    static void Address(string root,ReleaseManifest m)
    {
        if(!Regex.IsMatch(m.realm_host??"","^[A-Za-z0-9][A-Za-z0-9.-]*$"))throw new Exception("游戏地址不正确。");
        foreach(var rel in new[]{"realmlist.wtf","Data/"+Locale(root)+"/realmlist.wtf"})
        {
            var path=Target(root,rel);var text="set realmlist "+m.realm_host+"\r\n";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if(File.Exists(path)&&!File.Exists(path+".gan-original"))File.Copy(path,path+".gan-original");
            File.WriteAllText(path,text,new UTF8Encoding(false));
        }
        var config=Target(root,"WTF/Config.wtf");
        var configText=File.Exists(config)?File.ReadAllText(config):"";
        if(File.Exists(config)&&!File.Exists(config+".gan-original"))File.Copy(config,config+".gan-original");
        // The (?im) flags make this case-insensitive and per-line. Every existing line for these
        // keys is emptied, and fresh lines are appended after.
        foreach(var key in new[]{"realmList","patchlist","realmName","checkAddonVersion"})configText=Regex.Replace(configText,"(?im)^SET "+key+"\\s+.*$","");
        configText+="\r\nSET realmList \""+m.realm_host+"\"\r\nSET patchlist \""+m.realm_host+"\"\r\nSET realmName \""+m.realm_name+"\"\r\nSET checkAddonVersion \"0\"\r\n";
        Directory.CreateDirectory(Path.GetDirectoryName(config));File.WriteAllText(config,configText,new UTF8Encoding(false));
    }
    /// <summary>
    /// Runs verification, update and address writing on a worker thread, then checks GanWoW.exe and
    /// starts it with root as the working directory. Any exception is logged and shown; a
    /// WebException gets a generic network message instead of its own text.
    /// </summary>
    async Task Launch()
    {
        if(busy)return;string root=clientRoot;
        if(!File.Exists(Path.Combine(root,"Wow.exe"))){MessageBox.Show("请把登录器放到客户端主目录，与Wow.exe放在一起。","选择客户端");return;}
        // busy is set before the first await, so a second click returns immediately.
        busy=true;start.Enabled=signup.Enabled=false;progress.Style=ProgressBarStyle.Marquee;
        try{
            await Task.Run(()=>{var version=FileVersionInfo.GetVersionInfo(Path.Combine(root,"Wow.exe")).FileVersion;
                Say("识别到客户端版本："+version+"；保留原Wow.exe。");
                // Update runs before Address, so a failed update leaves the realm files untouched.
                var m=VerifyManifest(Api.Get("/manifest.json"),Api.Get("/manifest.sig"));Update(root,m);Address(root,m);});
            // FilePrivatePart is the fourth part of the file version, which must equal 12340. A
            // missing GanWoW.exe makes GetVersionInfo throw, which is also reported as an error.
            if(FileVersionInfo.GetVersionInfo(Path.Combine(root,"GanWoW.exe")).FilePrivatePart!=12340)throw new Exception("专用客户端版本校验失败，需要12340程序。");
            var info=new ProcessStartInfo(Path.Combine(root,"GanWoW.exe"));info.WorkingDirectory=root;info.UseShellExecute=true;Process.Start(info);
            Say("已通过12340兼容程序启动肝儿帝一区，原Wow.exe保留，可多开。");
        }catch(Exception e){Say("未启动游戏："+(e is WebException ?"无法连接服务器，请检查网络或稍后重试。":e.Message));MessageBox.Show(log.Lines.LastOrDefault(x=>x.Length>0)??e.Message,"请检查后重试");}
        finally{busy=false;start.Enabled=signup.Enabled=true;progress.Style=ProgressBarStyle.Blocks;}
    }
    /// <summary>
    /// Sets TLS 1.2 and the certificate callback for every request, then handles the command-line
    /// modes. The exit codes are 0 success, 2 failed path self-check, 3 bad manifest, 4 error text
    /// written into the client folder and 5 rejected test address. With no mode it runs the window.
    /// </summary>
    [STAThread]static int Main(string[] args)
    {
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        // Any request whose host is not Api.Endpoint's host, or that is not an HttpWebRequest, is
        // refused. For that host, the certificate is accepted on its SHA-256 match alone, whatever
        // errors are reported.
        ServicePointManager.ServerCertificateValidationCallback=delegate(object sender,X509Certificate certificate,X509Chain chain,System.Net.Security.SslPolicyErrors errors)
        {var request=sender as HttpWebRequest;if(request==null||request.RequestUri.Host!=new Uri(Api.Endpoint).Host||certificate==null)return false;
            using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-","").ToLowerInvariant()=="9906fb9b4da4117ed8fe3bf0ded7d8652cf1a98a702ef636855c6b8f6fc5fbdd";
        };
        // Arguments are root, manifest, signature and base URI. Only a plain-http loopback base
        // with no path, user info, query or fragment is accepted, and the endpoint becomes scheme,
        // host and port.
        if(args.Length==5&&args[0]=="--test-file-update")
        {
            try{var baseUri=new Uri(args[4]);
                if(baseUri.Scheme!="http"||!baseUri.IsLoopback||baseUri.AbsolutePath!="/"||baseUri.UserInfo!=""||baseUri.Query!=""||baseUri.Fragment!="")return 5;
                Api.Endpoint=baseUri.GetLeftPart(UriPartial.Authority);
                using(var launcher=new Launcher()){var manifest=VerifyManifest(File.ReadAllBytes(args[2]),File.ReadAllBytes(args[3]));launcher.Update(args[1],manifest);}return 0;
            }catch(Exception e){File.WriteAllText(Path.Combine(args[1],"update-test-error.txt"),e.ToString());return 4;}
        }
        // Arguments are root, manifest and signature; only the legacy-patch cleanup runs.
        if(args.Length==4&&args[0]=="--test-retire")
        {
            try{var manifest=VerifyManifest(File.ReadAllBytes(args[2]),File.ReadAllBytes(args[3]));RetireLegacy(args[1],manifest);return 0;}
            catch(Exception e){File.WriteAllText(Path.Combine(args[1],"retire-test-error.txt"),e.ToString());return 4;}
        }
        // Arguments are manifest and signature; only the checks in VerifyManifest run.
        if(args.Length==3&&args[0]=="--verify-update"){try{VerifyManifest(File.ReadAllBytes(args[1]),File.ReadAllBytes(args[2]));return 0;}catch{return 3;}}
        if(args.Length==4&&args[0]=="--test-update")
        {
            try{using(var launcher=new Launcher()){var manifest=VerifyManifest(File.ReadAllBytes(args[2]),File.ReadAllBytes(args[3]));launcher.Update(args[1],manifest);}return 0;}
            catch(Exception e){File.WriteAllText(Path.Combine(args[1],"update-test-error.txt"),e.ToString());return 4;}
        }
        if(args.Length==5&&args[0]=="--test-offline-update")
        {
            try{using(var launcher=new Launcher()){var manifest=VerifyManifest(File.ReadAllBytes(args[2]),File.ReadAllBytes(args[3]));launcher.Update(args[1],manifest,File.ReadAllBytes(args[4]));}return 0;}
            catch(Exception e){File.WriteAllText(Path.Combine(args[1],"update-test-error.txt"),e.ToString());return 4;}
        }
        // Self-check of Allowed: both traversal paths must be refused, and an ordinary add-on path
        // must pass.
        if(args.Contains("--verify"))
        {
            if(Allowed("../Wow.exe")||Allowed("Interface/AddOns/GanClassMacros/../../Wow.exe"))return 2;
            if(!Allowed("Interface/AddOns/GanClassMacros/GanClassMacros.lua"))return 2;return 0;
        }
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        // Shows the window invisibly, lets it paint once and saves the result as a PNG to args[1];
        // the Shown handler skips the health check in this mode.
        if(args.Length==2&&args[0]=="--render-preview")
        {
            using(var preview=new Launcher())
            {
                preview.ShowInTaskbar=false;preview.Opacity=0;preview.Show();Application.DoEvents();
                using(var image=new Bitmap(preview.Width,preview.Height))
                {
                    preview.DrawToBitmap(image,new Rectangle(Point.Empty,preview.Size));
                    image.Save(args[1],System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
        Application.Run(new Launcher());
        return 0;
    }
}
