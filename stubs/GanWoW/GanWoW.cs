// Stand-in for the game client: the real GanWoW.exe / Wow.exe is a host program and is not rebuilt.
// Started, it appends one line to started.txt in its working folder, naming the realmlist it read
// from realmlist.wtf, then exits.
using System;
using System.IO;

static class GanWoW {
	static void Main() {
		string realmlist = File.Exists("realmlist.wtf") ? File.ReadAllText("realmlist.wtf").Trim() : "(no realmlist.wtf)";
		File.AppendAllText("started.txt", "GanWoW started, " + realmlist + Environment.NewLine);
	}
}
