// Stand-in for the TPM vendor's management library (IFXSPMGTPRVLib / CypherAtlApi): there is no TPM chip here.
// Its state is read from tpm.txt in the working (program) folder, one "name=value" a line:
//   chip=1            0 = no chip: Connect throws
//   state1=2 ...      what GetState(id) returns (1 chip, 2 owner, 3 user, 8 PSD); 0 without a chip
//   password=...      the TPM user password that VerifyBasicUserKeyPassword accepts
//   drives=PSD0       the PSD drive id(s), comma separated, that GetDriveList returns
// RestoreUser and UnmountDrive append a line to tpm.log in the same folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using CypherAtlApi;

namespace IFXSPMGTPRVLib
{
    public class MgmtPrvBaseClass
    {
        private static string Setting(string name)
        {
            if (File.Exists("tpm.txt"))
            {
                foreach (string line in File.ReadAllLines("tpm.txt"))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == name)
                        return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }

        private static void Log(string line)
        {
            File.AppendAllText("tpm.log", line + Environment.NewLine);
        }

        public void Connect(string machine)
        {
            if (Setting("chip") != "1")
                throw new System.Runtime.InteropServices.COMException("No TPM chip found");
        }

        public int GetState(int id)
        {
            int state;
            if (Setting("chip") != "1")
                return 0;
            return int.TryParse(Setting("state" + id), out state) ? state : 0;
        }

        public bool VerifyBasicUserKeyPassword(string password)
        {
            return password == Setting("password");
        }

        public void RestoreUser(string file, string machineSid, string userSid, int flags)
        {
            if (!File.Exists(file))
                throw new FileNotFoundException("Backup archive not found", file);
            Log("RestoreUser " + file + " " + machineSid + " " + userSid);
        }

        public object GetInterface(int id)
        {
            return this;
        }

        public object GetDriveList(int flags)
        {
            List<object> drives = new List<object>();
            foreach (string id in Setting("drives").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                drives.Add(new Element_Array(id.Trim()));
            return new Collection(drives);
        }

        public void UnmountDrive(string driveId, int flags)
        {
            Log("UnmountDrive " + driveId + " " + flags);
        }

        private class Collection : IMPCollection
        {
            private readonly List<object> items;
            public Collection(List<object> items) { this.items = items; }
            public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        }

        private class Element_Array : IMPArray
        {
            private readonly object[] elements;
            public Element_Array(params object[] elements) { this.elements = elements; }
            public int GetLength() { return elements.Length; }
            public object GetElement(int index) { return elements[index]; }
        }
    }
}

namespace CypherAtlApi
{
    public interface IMPCollection : IEnumerable
    {
    }

    public interface IMPArray
    {
        int GetLength();
        object GetElement(int index);
    }
}
