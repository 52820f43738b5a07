/*
 * Backs up local files to a remote endpoint by exchanging JSON over HTTP POST. Callers register
 * files or folders into a cBackupData list, then call Backup (or BackupAsync), which sends the
 * list with Check set to true. The server replies with the entries it wants, flagged Resend. Those
 * files are read, with configuration files stripped of underscore-prefixed XML values, and posted
 * again with Check false. Problems come back as a non-empty string rather than an exception.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Xml;
using AlnenexAddOns;

namespace TorteFen
{
    public class cBackup
    {
        internal string sDefaultAddress = "http://backup.example/backup.php";

        public cBackup()
        {
            Data = new cBackupData();
            Address = sDefaultAddress;
        }

        public cBackup(string AAddress)
        {
            Data = new cBackupData();
            Address = AAddress;
        }

        /// <summary>
        /// An empty AAddress falls back to sDefaultAddress, and Data carries AICO and AProgram so
        /// the server can tell senders apart.
        /// </summary>
        public cBackup(string AICO, string AProgram, Logger ALog = null, string AAddress = "")
        {
            Data = new cBackupData(AICO, AProgram);
            Log = ALog;
            Address = AAddress == "" ? sDefaultAddress : AAddress;
        }

        /// <summary>
        /// This constructor sets the FTP_* fields and Data. It leaves Address unassigned, so
        /// Address keeps its default value.
        /// </summary>
        public cBackup(string AProgram, string AURL, string ALogin, string APassword, string ADirectory = "", int APort = -1, bool AUsePassive = false)
        {
            Data = new cBackupData("", AProgram);

            FTP = true;
            FTP_URL = AURL;
            FTP_Port = APort;
            FTP_UsePassive = AUsePassive;
            FTP_Login = ALogin;
            FTP_Password = APassword;
            FTP_Directory = ADirectory;
        }

        internal string FTP_URL { get; set; } = "";
        internal int FTP_Port { get; set; } = -1;
        internal string FTP_Login { get; set; } = "";
        internal string FTP_Password { get; set; } = "";
        internal string FTP_Directory { get; set; } = "";

        public cBackupData Data { get; set; }
        public string Address { get; set; }
        public Logger Log { get; set; }
        internal bool FTP { get; set; }
        internal bool FTP_UsePassive { get; set; }

        /// <summary>
        /// Exceptions from Data.AddFileOrDir, for example a missing path making File.GetAttributes
        /// throw, are swallowed, so a bad path simply adds nothing.
        /// </summary>
        public void AddFileOrDir(string AFile, String AMask = "*.*", String ADirectory = "", bool ARecursive = true)
        {
            try
            {
                Data.AddFileOrDir(AFile, AMask, ADirectory, ARecursive);
            }
            catch { }
        }

        /// <summary>
        /// A single file registered here has RemovePasswords set to ARemovePasswords. If AFile is a
        /// directory, its files still get RemovePasswords false, because the directory branch of
        /// cBackupData.AddFileOrDir hardcodes it.
        /// </summary>
        public void AddMainConfiguration(string AFile, String ADirectory = "", bool ARemovePasswords = true)
        {
            try
            {
                Data.AddFileOrDir(AFile, "*.*", ADirectory, false, ARemovePasswords);
            }
            catch { }
        }

        /// <summary>
        /// Backup runs on a thread-pool thread, and its returned string becomes the task result,
        /// with "" meaning success.
        /// </summary>
        public Task<String> BackupAsync(bool AIgnoreDebugMode = false)
        {
            var tcs = new TaskCompletionSource<String>();
            System.Threading.ThreadPool.QueueUserWorkItem(o =>
            {
                tcs.SetResult(Backup(AIgnoreDebugMode));
            });
            return tcs.Task;

        }

        /// <summary>
        /// Walks the XML tree depth-first, recursing into every child, so an element whose name
        /// starts with "_" has its text blanked at any depth.
        /// </summary>
        private void RemovePasswords(XmlNodeList ANodes)
        {
            foreach (XmlNode item in ANodes)
            {
                if (item.Name.StartsWith("_"))
                    item.InnerText = "";
                RemovePasswords(item.ChildNodes);
            }
        }

        /// <summary>
        /// Unless AIgnoreDebugMode is set, a debug session returns a fixed message and sends
        /// nothing. Otherwise there are two round trips: first the file list without contents, then
        /// the contents of only the files the server requested.
        /// </summary>
        public string Backup(bool AIgnoreDebugMode = false)
        {
            if (!AIgnoreDebugMode && Tools.IsInDebugMode()) return "Debug mód!";
            String sData = JsonConvert.SerializeObject(Data);
            string sReceiveData = "";
            try
            {
                sReceiveData = SendData(sData);
                // An empty first reply is logged together with the JSON that was sent, and
                // reported as a message.
                if (sReceiveData.ToStringDef("") == "")
                {
                    if (Log != null)
                        Log.logEvent(2, "Odeslání souborů", "Data: ", sData);
                    return "Server nevrátil žádnou odpověď!";
                }

                cBackupData dResult = JsonConvert.DeserializeObject<cBackupData>(sReceiveData);
                // Keeps only entries flagged Resend that match a registered FullPath. For example,
                // if local files are A and B and the server answers A(Resend), B(no), C(Resend),
                // only A remains. After this, the count check below simply tests whether the list
                // is non-empty.
                dResult.Files.RemoveAll(x => x.Resend == false || !Data.Files.Any(f => f.FullPath == x.FullPath));

                if (dResult.Files.FindAll(x => x.Resend == true).Count != 0)//je neco k odeslani
                {
                    foreach (cBackupFile itm in dResult.Files.FindAll(x => x.Resend == true))
                    {
                        // First cannot fail here, because the filtering above guarantees a
                        // matching local entry. The RemovePasswords flag is taken from the local
                        // list, since the server's copy is not relied on for it.
                        itm.RemovePasswords = Data.Files.First(f => f.FullPath == itm.FullPath).RemovePasswords;
                        if (itm.RemovePasswords)
                        {
                            try
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.Load(itm.FullPath);
                                RemovePasswords(doc.ChildNodes);
                                // The cleaned document is re-serialized to a UTF-8 string and sent
                                // as bytes, so the original file on disk is never modified.
                                itm.FileContent = Encoding.UTF8.GetBytes(MyFuncs.SerializeToXmlString(doc, Encoding.UTF8));
                            }
                            catch { }
                        }
                        else
                            itm.FileContent = File.ReadAllBytes(itm.FullPath);
                    }

                    // Check false tells the server this payload carries file contents rather than
                    // a request for the list.
                    dResult.Check = false;
                    sData = JsonConvert.SerializeObject(dResult);

                    // A transport failure here is not caught by the inner try. It reaches the
                    // outer catch and is reported as a failure of the first stage.
                    sReceiveData = SendData(sData);
                    try
                    {
                        // A reply that is not valid JSON for cBackupData lands in the catch, which
                        // returns the exception report followed by the raw reply text.
                        cBackupData dRes = JsonConvert.DeserializeObject<cBackupData>(sReceiveData);
                        if ((dRes.Error ?? "") != "")
                        {
                            if (Log != null)
                                Log.logEvent(2, "Odeslání souborů", "Odeslání souborů", dRes.Error);
                            return dRes.Error;
                        }
                    }
                    catch (Exception e)
                    {
                        if (Log != null)
                            Log.logEvent(2, "Odeslání souborů", "Odeslání souborů", e);
                        return e.GetFullReport() + Environment.NewLine + sReceiveData;
                    }
                }
            }
            catch (Exception e)
            {
                if (Log != null)
                    Log.logEvent(2, "Odeslání Check", "Odeslání Check", e);
                return e.GetFullReport() + Environment.NewLine + sReceiveData;
            }
            // An empty string means success, including the case where the server asked for no
            // files.
            return "";
        }

        /// <summary>
        /// Posts AData as an application/json body to Address and returns the response body as
        /// text. HttpWebRequest.GetResponse throws WebException on error status codes, so such
        /// failures surface in Backup's catch blocks.
        /// </summary>
        private string SendData(string AData)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(Address);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(AData);
                streamWriter.Flush();
                streamWriter.Close();
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                return streamReader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Serves as both request and response body for the server exchange, since JsonConvert maps its
    /// public properties both ways.
    /// </summary>
    public class cBackupData
    {

        public cBackupData()
        {
            this.ICO = "";
            this.Program = "";
            this.Files = new List<cBackupFile>();
            this.Check = true;
        }

        public cBackupData(string AICO, string AProgram)
        {
            this.ICO = AICO;
            this.Program = AProgram;
            this.Files = new List<cBackupFile>();
            this.Check = true;
        }
        public string ICO { get; set; }
        public string Program { get; set; }

        public List<cBackupFile> Files { get; set; }

        public bool Check { get; set; }
        public string Error { get; set; }

        public string Description { get; set; }
        public string Email { get; set; }


        /// <summary>
        /// If AFile is missing, File.GetAttributes throws. Entries are deduplicated by exact
        /// FullPath string, so the first registration of a path wins, along with its
        /// RemovePasswords flag.
        /// </summary>
        public void AddFileOrDir(string AFile, String AMask = "*.*", String ADirectory = "", bool ARecursive = true, bool ARemovePasswords = false)
        {
            if ((File.GetAttributes(AFile) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                foreach (var item in Directory.GetFiles(AFile, AMask))
                {
                    cBackupFile Item = new cBackupFile();
                    Item.FileName = System.IO.Path.GetFileName(item);
                    // A non-empty ADirectory replaces the real folder with a logical one. For
                    // example, with AFile "C:\cfg" and ADirectory "conf", files in C:\cfg get
                    // "conf", and files in C:\cfg\sub get "conf/sub" via the recursive call below.
                    Item.Directory = ADirectory == "" ? System.IO.Path.GetDirectoryName(item) : ADirectory;
                    Item.Directory = Item.Directory.Replace("\\", "/");
                    Item.FullPath = item;
                    Item.DateChange = File.GetLastWriteTime(item);
                    Item.RemovePasswords = false;

                    if (!Files.Any(x => x.FullPath == Item.FullPath))
                        Files.Add(Item);
                }

                if (ARecursive)
                {
                    foreach (var item in Directory.GetDirectories(AFile))
                    {
                        // The recursive call does not forward ARemovePasswords, but directory
                        // files are fixed to false regardless.
                        AddFileOrDir(item, AMask, ADirectory == "" ? item : ADirectory + "\\" + System.IO.Path.GetFileName(item), ARecursive);
                    }
                }

            }
            else
            {
                cBackupFile Item = new cBackupFile();
                Item.FileName = System.IO.Path.GetFileName(AFile);
                Item.Directory = ADirectory == "" ? System.IO.Path.GetDirectoryName(AFile) : ADirectory;
                Item.Directory = Item.Directory.Replace("\\", "/");
                Item.FullPath = AFile;
                Item.DateChange = File.GetLastWriteTime(AFile);
                Item.RemovePasswords = ARemovePasswords;

                if (!Files.Any(x => x.FullPath == Item.FullPath))
                    Files.Add(Item);
            }
        }
    }

    public class cBackupFile
    {

        public cBackupFile()
        {
            this.FileName = "";
            this.Directory = "";
            this.FullPath = "";
            this.DateChange = DateTime.MinValue;
            this.Resend = false;
            this.RemovePasswords = false;
        }

        /// <summary>
        /// Unlike AddFileOrDir, this constructor keeps Directory with its original separators and
        /// leaves RemovePasswords at its default false.
        /// </summary>
        public cBackupFile(string AFileName, DateTime ADateChange)
        {
            this.FileName = Path.GetFileName(AFileName);
            this.Directory = Path.GetDirectoryName(AFileName);
            this.FullPath = AFileName;
            this.DateChange = ADateChange;
            this.Resend = false;
        }

        public string FileName { get; set; }
        public string Directory { get; set; }
        public string FullPath { get; set; }
        public DateTime DateChange { get; set; }

        public bool Resend { get; set; }
        public Byte[] FileContent { get; set; }

        public bool RemovePasswords { get; set; }
    }
}
