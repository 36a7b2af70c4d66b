// Stand-in for the WibuKey COM library (WIBUKEYLib), which cannot be had here: the class Wibukey with
// the members that DalveNia calls, working on the emulated WIBU-BOX described in the text file named
// by the environment variable WIBUBOX (no such file: no WibuKey runtime, so no box is found).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WIBUKEYLib
{
    public class Wibukey
    {
        public Wibukey()
        {
            UsedSubsystem = new Subsystem();
            UsedWibuBox = new WibuBox(this);
            UsedRemoteProgramming = new RemoteProgramming(this);
        }

        public bool WkBoxSimUsed { get; set; }
        public int LastErrorCode { get; private set; }
        public string LastErrorText { get; private set; }
        public Subsystem UsedSubsystem { get; private set; }
        public WibuBox UsedWibuBox { get; private set; }
        public RemoteProgramming UsedRemoteProgramming { get; private set; }

        internal void SetError(int code, string text)
        {
            LastErrorCode = code;
            LastErrorText = text;
        }

        // The lines of the dongle file, when a box is plugged in; else null.
        internal List<string> FindBox()
        {
            string path = Environment.GetEnvironmentVariable("WIBUBOX");
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : null;
            if (lines == null || !lines.Any(line => line.StartsWith("box ")))
            {
                SetError(1, "No WIBU-BOX found");
                return null;
            }
            SetError(0, "");
            return lines;
        }
    }

    // There is only the local subsystem to pick.
    public class Subsystem
    {
        public int MoveType { get; set; }

        public void MoveFirst()
        {
        }

        public void Select()
        {
        }
    }

    public class WibuBox
    {
        private readonly Wibukey wibukey;

        internal WibuBox(Wibukey wibukey)
        {
            this.wibukey = wibukey;
        }

        public void MoveFirst()
        {
            wibukey.FindBox();
        }
    }

    public class RemoteProgramming
    {
        private readonly Wibukey wibukey;
        private List<string> attached;

        internal RemoteProgramming(Wibukey wibukey)
        {
            this.wibukey = wibukey;
        }

        public int ModifiedContextType { get; set; }
        public int ModifiedContextFormat { get; set; }
        public bool ModifiedContextComments { get; set; }
        public int ModifyUpdateType { get; set; }
        public int ModifyUpdateFormat { get; set; }
        public bool ModifyUpdateComments { get; set; }

        // An update in the context's line form: the box line, then the entry lines to set.
        public string ModifyUpdateData { get; set; }

        public string ModifiedContextData
        {
            get
            {
                if (attached == null)
                {
                    return "";
                }
                return "WIBU-BOX context:\r\n" + string.Join("\r\n", attached.Where(line => line.StartsWith("box ") || line.StartsWith("entry ")));
            }
        }

        public void AttachToWibuBox(int flags)
        {
            attached = wibukey.FindBox();
        }

        public void Modify()
        {
            if (attached == null)
            {
                wibukey.SetError(2, "No WIBU-BOX attached");
                return;
            }
            string serial = attached.First(line => line.StartsWith("box ")).Split(' ').Last();
            List<string> lines = new List<string>(attached);
            bool forThisBox = false;
            foreach (string line in ModifyUpdateData.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split(' ');
                if (fields[0] == "box" && fields.Length == 3)
                {
                    forThisBox = fields[2] == serial;
                }
                else if (fields[0] == "entry" && fields.Length == 6 && fields.Skip(1).All(field => uint.TryParse(field, out _)) && uint.Parse(fields[1]) < 10)
                {
                    int at = lines.FindIndex(old => old.StartsWith("entry " + uint.Parse(fields[1]) + " "));
                    if (at < 0)
                    {
                        lines.Add(line);
                    }
                    else
                    {
                        lines[at] = line;
                    }
                }
                else
                {
                    wibukey.SetError(3, "Cannot read the update line: " + line);
                    return;
                }
            }
            if (!forThisBox)
            {
                wibukey.SetError(4, "The update is not for WIBU-BOX " + serial);
                return;
            }
            File.WriteAllLines(Environment.GetEnvironmentVariable("WIBUBOX"), lines);
            wibukey.SetError(0, "");
        }

        public void Detach()
        {
            attached = null;
        }

        public void Destroy()
        {
            attached = null;
        }
    }
}
