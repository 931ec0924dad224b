/*
 * Runs one shared HTTP client for the game's login services and game servers. Create builds the
 * single instance and, when asked, runs Connect, ArcLogin and EKLogin in order; EKLogin picks a
 * game server and logs in to it through ConnectToServer and ServerLogin. Every game request goes
 * through GetRequest or PostRequest, which prefix the selected server address and append query
 * parameters whose counters advance on each call. Many JSON responses are written under cache/
 * before JsonLoader is called. Card and rune images are looked up in cache/resources, and a
 * missing one is downloaded from the CDN, extracted with disunity.exe and converted from DDS or
 * TGA to PNG.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing;
using System.Text;
using ElementalKingdoms.Properties;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using log4net;
using Paloma;
using Newtonsoft.Json;
using ElementalKingdoms.util;
using System.Reflection;

namespace ElementalKingdoms.server
{
    class ServerCommunicator
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const String ARK_URL = "http://mobile.arcgames.com/";
        private const String EK_MASTER_URL = "http://master.ek.ifreeteam.com/";

        private const String GamePlatform = "ANDROID_ARC";
        private const String GameLang = "EN";
        private const String GameVersion = "1.6.0";
        private const String GameBuildDate = "2014-11-06+10%3a25";

        /// <summary>
        /// The integer value of this member is what Connect, PlayAsGuest and ArcLogin send as the
        /// gameid field.
        /// </summary>
        private enum GameId
        {
            ElementalKingdoms = 51
        }

        /// <summary>
        /// Replaced by the server list from the master login in EKLogin, so it stays empty until
        /// that call.
        /// </summary>
        public List<ServerInfo> Servers = new List<ServerInfo>();
        /// <summary>
        /// Keyed by server Ip and shared by all uses of the class. It is created on the first
        /// Create call and set to true only in ServerLogin; no shown code sets an entry back to
        /// false.
        /// </summary>
        private static Dictionary<string, bool> ServerConnections = null;

        /// <summary>
        /// The single instance handed out by Create, which is the only way in because the
        /// constructor is private.
        /// </summary>
        private static ServerCommunicator com = null;
        /// <summary>
        /// Maps a package name to its registry entry. It is filled by DownloadResourceList and by
        /// the numbered fallback in GetImageFromFileOrPackage, and lives for the whole process.
        /// </summary>
        private static Dictionary<string, PackageInfo> packages = new Dictionary<string, PackageInfo>();

        private ServerHashGenerator HashGenerator;

        /// <summary>
        /// A registry entry deserialized from a JSON array whose element 0 is the package name and
        /// element 1 its number. For example, the entry ["package_12","3"] gives the path
        /// "android/package_12_3.patch". An array shorter than two elements throws when either
        /// property is read.
        /// </summary>
        private class PackageInfo : List<String>
        {
            public String PackageName { get { return this[0]; } }
            public String Num { get { return this[1]; } }

            public String GetPackageUrl()
            {
                return String.Format("android/{0}_{1}.patch", PackageName, Num);
            }
        }

        /// <summary>
        /// Empty until GetCdnUrl fills it. DownloadResource treats the empty string as the sign
        /// that it has not been fetched yet.
        /// </summary>
        private string cdn_url;

        /// <summary>
        /// Uin and DeviceToken come from the loginstatus field in PlayAsGuest or ArcLogin and are
        /// sent on by EKLogin and ServerLogin.
        /// </summary>
        private String Uin;
        private String DeviceToken;
        /// <summary>
        /// Tutorial progress as last read by GetUserInfo. EditLostPoint compares against it but
        /// never updates it.
        /// </summary>
        private int LostPoint;

        private CookieAwareWebClient wc;

        /// <summary>
        /// Sent as the v parameter and raised by one on every game request. It starts at a random
        /// value from 1000 to 9999.
        /// </summary>
        private int counter;

        /// <summary>
        /// The AuthSerial from ServerLogin. It is zero before that login, and while it is zero
        /// GetUrlParameters sends it without advancing it.
        /// </summary>
        private int serial;
        /// <summary>
        /// These fields are filled from the master login response in EKLogin; MUid, sign, ppsign
        /// and time are echoed back in ServerLogin.
        /// </summary>
        private bool isNew;
        private String MUid;
        private String sign;
        private String ppsign;
        private String time;

        /// <summary>
        /// The first call builds the instance and a fresh connection map. When connectToServer is
        /// true and the instance is not yet connected, the three logins run in a fixed order:
        /// ArcLogin supplies Uin and DeviceToken, and EKLogin needs both to pick and log in to a
        /// server. With false, no network call is made.
        /// </summary>
        public static ServerCommunicator Create(bool connectToServer)
        {
            if (com == null) {
                com = new ServerCommunicator();
                ServerConnections = new Dictionary<string, bool>();
            }

            if (connectToServer && !com.Connected) {
                com.Connect();
                com.ArcLogin();
                com.EKLogin();
            }

            return com;
        }


        public ServerInfo Server { get; private set; }

        private string server { get { return Server.Ip; } }

        public string DeviceId { get; set; }

        /// <summary>
        /// The DeviceId is generated only once, as the MD5 of a random integer, and saved in the
        /// settings so later runs reuse it. The cache folders are created here because later file
        /// writes and downloads assume they exist.
        /// </summary>
        private ServerCommunicator()
        {
            if (string.IsNullOrEmpty(Settings.Default.DeviceId)) {
                Settings.Default.DeviceId = ServerHashGenerator.GetMd5(ThreadSafeRandom.ThisThreadsRandom.Next().ToString());
                Settings.Default.Save();
                log.Info("Generated new DeviceId");
            }
            DeviceId = Settings.Default.DeviceId;
            log.InfoFormat("Using DeviceId {0}", DeviceId);

            cdn_url = "";

            wc = new CookieAwareWebClient();

            Directory.CreateDirectory("cache");
            Directory.CreateDirectory("cache/resources/android");

            Servers = new List<ServerInfo>();

            HashGenerator = new ServerHashGenerator();

            counter = ThreadSafeRandom.ThisThreadsRandom.Next(1000, 9999);

            serial = 0;
        }

        /// <summary>
        /// Returns false until a server is chosen, then true only after ServerLogin has marked that
        /// server's Ip in the shared map.
        /// </summary>
        public bool Connected
        {
            get {
                if (Server == null) return false;

                return ServerConnections.ContainsKey(com.server) && ServerConnections[com.server];
            }
        }

        /// <summary>
        /// With no server selected, a guest login runs first: Connect, then PlayAsGuest, then
        /// EKLogin. EKLogin sets Server and calls ServerLogin, whose own PostRequest comes back
        /// here with Server already set. The result joins the server Ip, the path and the
        /// parameters. Because every path already contains "?do=", the parameters start with
        /// "&amp;".
        /// </summary>
        private String GetServerURL(String url)
        {
            if (Server == null) {
                Connect();
                PlayAsGuest();
                EKLogin();
            }
            return String.Format("{0}{1}{2}", this.server, url, GetUrlParameters());
        }

        /// <summary>
        /// Copies serial into ServerHashGenerator.Common.AuthSerial before Md5Sum is called, so
        /// anything the hash reads from Common sees the same serial that is sent as phps. For
        /// example, with counter 4321 and serial 17 the request carries v=4321 and phps=17, and the
        /// next request carries 4322 and 18.
        /// </summary>
        private String GetUrlParameters()
        {
            ServerHashGenerator.Common.AuthSerial = serial;

            String parameters = String.Format("&v={0}&phpp={1}&phpl={2}&pvc={3}&phpk={4}&phps={5}&pvb={6}",
                counter, GamePlatform, GameLang, GameVersion, HashGenerator.Md5Sum(), serial, GameBuildDate);

            counter++;
            if (serial != 0) {
                serial++;
            }

            return parameters;
        }

        /// <summary>
        /// GetRequest and PostRequest differ only in the client method used. Both return null when
        /// the body is empty, which GetLeagueInfo checks for.
        /// </summary>
        private JObject GetRequest(String url, NameValueCollection data = null)
        {
            String response = wc.GetRequest(GetServerURL(url), data);

            return ParseResponse(response);
        }

        private JObject PostRequest(String url, NameValueCollection data = null)
        {
            String response = wc.PostRequest(GetServerURL(url), data);

            return ParseResponse(response);
        }

        /// <summary>
        /// A non-empty body that is not a JSON object makes JObject.Parse throw.
        /// </summary>
        private JObject ParseResponse(String response)
        {
            if (String.IsNullOrEmpty(response)) {
                log.WarnFormat("Empty response");
                return null;
            }
            return JObject.Parse(response);
        }

        /// <summary>
        /// The response is discarded and the method always returns true.
        /// </summary>
        public bool Connect()
        {
            String url = ARK_URL + "user/login";
            var data = new NameValueCollection();
            data["gameid"] = ((int)GameId.ElementalKingdoms).ToString();
            data["deviceid"] = DeviceId;
            data["platform"] = "android";
            data["sdkvcode"] = "2.0";
            data["androidos"] = "15";

            wc.GetRequest(url, data);

            return true;
        }

        /// <summary>
        /// loginstatus is split on ':' and tokens 1 and 3 are kept, so "a:b:c:d" gives Uin "b" and
        /// DeviceToken "d"; fewer than four tokens throws IndexOutOfRangeException. The request is
        /// then sent again with the device fields added, and the notice request reuses the same
        /// collection.
        /// </summary>
        public void PlayAsGuest() {
            string url = ARK_URL + "user/playasguest";
            var data = new NameValueCollection();
            data["gameid"] = ((int)GameId.ElementalKingdoms).ToString();
            
            string response = wc.GetRequest(url, data);

            JObject json = JObject.Parse(response);
            log.Debug("Received guest login response");
            
            string loginstatus = json.GetValue("loginstatus").ToString();
            string[] tokens = loginstatus.Split(':');
            Uin = tokens[1];
            DeviceToken = tokens[3];

            data["deviceid"] = DeviceId;
            data["platform"] = "android";
            data["sdkvcode"] = "2.0";

            wc.GetRequest(url, data);

            url = ARK_URL + "index/getnotice";
            wc.GetRequest(url, data);
        }

        /// <summary>
        /// The form field names are read from the page by input id (un, pw, captcha_login) and are
        /// not fixed. A page without one of these inputs makes SelectSingleNode return null and the
        /// lookup throw. The login answer is parsed the same way as in PlayAsGuest.
        /// </summary>
        public void ArcLogin()
        {
            var url = ARK_URL + "user/login";
            NameValueCollection data = new NameValueCollection();
            data["gameid"] = ((int)GameId.ElementalKingdoms).ToString();

            var response = wc.GetRequest(url, data);
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(response);

            var unKey = doc.DocumentNode.SelectSingleNode("//input[@id='un']").Attributes["name"].Value;
            var pwKey = doc.DocumentNode.SelectSingleNode("//input[@id='pw']").Attributes["name"].Value;
            var captchaKey = doc.DocumentNode.SelectSingleNode("//input[@id='captcha_login']").Attributes["name"].Value;

            data[unKey] = "player@mail.example";
            data[pwKey] = "PASSWORD_PLACEHOLDER";
            data[captchaKey] = "";

            response = wc.PostRequest(url, data);

            JObject json = JObject.Parse(response);
            log.Debug("Received login response");
            String loginstatus = json["loginstatus"].Value<string>();
            String[] tokens = loginstatus.Split(':');
            Uin = tokens[1];
            DeviceToken = tokens[3];
        }

        /// <summary>
        /// Posts Uin and DeviceToken to the master service and keeps the signing fields for
        /// ServerLogin. A saved selectedServerId of 0 means none was chosen, so the master's
        /// current GS_ID is used instead. If neither id is in the list, Server becomes null and
        /// ConnectToServer throws when it reads server.Id.
        /// </summary>
        public void EKLogin()
        {
            String url = EK_MASTER_URL + "mpassport.php?do=plogin";
            NameValueCollection data = new NameValueCollection();
            data["plat"] = "pwe";
            data["uin"] = this.Uin;
            data["nickName"] = this.Uin;
            data["Devicetoken"] = DeviceToken;
            data["userType"] = "2";

            String response = wc.PostRequest(url, data);

            JObject json = JObject.Parse(response);
            log.Debug("Received master login response");
            JToken loginData = json.GetValue("data");
            isNew = loginData["new"].Value<bool>();
            JToken uinfo = loginData["uinfo"];
            MUid = uinfo["MUid"].ToString();
            sign = uinfo["sign"].ToString();
            ppsign = uinfo["ppsign"].ToString();
            time = uinfo["time"].ToString();
            
            var currentServerId = Settings.Default.selectedServerId;
            if (currentServerId == 0) {
                currentServerId = loginData["current"]["GS_ID"].Value<int>();
            }
            log.DebugFormat("currentServerId: {0}", currentServerId);
            Servers = loginData["list"].ToObject<List<ServerInfo>>();
            // A saved server that is no longer listed gives way to the master's current one.
            Server = Servers.Find(x => x.Id == currentServerId) ?? Servers.Find(x => x.Id == loginData["current"]["GS_ID"].Value<int>());
            ConnectToServer(Server);
        }

        /// <summary>
        /// The id is stored in the settings before the early return, so choosing the current server
        /// still records it. Server must be assigned before ServerLogin, because PostRequest builds
        /// its URL from it.
        /// </summary>
        public void ConnectToServer(ServerInfo server)
        {
            Settings.Default.selectedServerId = server.Id;
            if (Server == server && Connected) {
                log.DebugFormat("Already connected to {0}", server.Name);
                return;
            }

            Server = server;
            ServerLogin();
        }

        /// <summary>
        /// Sends the master login fields to the selected server, then takes AuthType and AuthSerial
        /// from the reply. For an account that still needs a nickname, it registers a random one
        /// and raises LostPoint to 2. GetUserInfo runs last so that UID and LostPoint are current
        /// for later calls.
        /// </summary>
        public void ServerLogin()
        {
            NameValueCollection data = new NameValueCollection();
            data["plat"] = "pwe";
            data["username"] = this.Uin;
            data["MUid"] = this.MUid;
            data["ppsign"] = this.ppsign;
            data["sign"] = this.sign;
            data["uin"] = this.Uin;
            data["nick"] = this.Uin;
            data["nickName"] = this.Uin;
            data["Devicetoken"] = DeviceToken;
            data["time"] = this.time;
            data["userType"] = "2";
            data["Udid"] = "00-C0-7B-EF-00-F5";
            data["Origin"] = "IOS_PW";

            JObject json = PostRequest("login.php?do=mpLogin", data);
            log.Debug(json.ToString());
            // The server is marked connected right after the post, before the reply is read.
            // Connected therefore stays true even if a later step in this method throws.
            ServerConnections[this.server] = true;
            
            ServerHashGenerator.Common.AuthType = json["data"]["AuthType"].Value<int>();
            if (ServerHashGenerator.Common.AuthType != 1) {
                log.ErrorFormat("AuthType {0} is not supported yet! Proceed at own risk!!!", ServerHashGenerator.Common.AuthType);
            }
            // From the next request onward, GetUrlParameters sends this serial and raises it by
            // one each time.
            serial = json["data"]["AuthSerial"].Value<int>();

            var isSetNick = json["data"]["isSetNick"].Value<int>();
            if (isSetNick != 0) {
                // register a nickname
                var errors = 0;
                var status = 0;
                // Each attempt posts a newly generated name. A status of 0 means a failure, and
                // the eleventh failure (errors reaches 11) throws.
                do {
                    data.Clear();
                    data["NickName"] = Util.GenerateName();
                    data["InviteCode"] = "INVITE_CODE";
                    data["Sex"] = "0";
                    log.InfoFormat("Registering nickname {0}", data["NickName"]);
                    json = PostRequest("user.php?do=EditNickName", data);
                    log.Debug(json.ToString());
                    status = json["status"].Value<int>();

                    if (status == 0) {
                        log.WarnFormat("EditNickName failed: {0}", json["message"].ToString());
                        errors++;
                        if (errors > 10) {
                            log.ErrorFormat("Failed to generate nickname!");
                            throw new Exception("Failed to generate a nickname!");
                        }
                    }
                } while (status == 0);
                // Compared against the LostPoint from the previous GetUserInfo. On the first login
                // of this instance that value is still 0, so the request is sent.
                EditLostPoint(2);
            }

            GetUserInfo();
        }

        /// <summary>
        /// A request is sent only when the target is higher than the cached LostPoint. With
        /// LostPoint 3, EditLostPoint(2) sends nothing and EditLostPoint(5) posts 5. The cache is
        /// not updated here, so it only changes on the next GetUserInfo.
        /// </summary>
        private void EditLostPoint(int lostPoint)
        {
            if (this.LostPoint >= lostPoint) return;
            var data = new NameValueCollection();
            data["LostPoint"] = lostPoint.ToString();
            JObject json = PostRequest("user.php?do=EditLostPoint", data);
            log.Debug(json.ToString());
        }

        private void EditFresh(String freshStep)
        {
            var data = new NameValueCollection();
            data["FreshStep"] = freshStep;
            JObject json = PostRequest("user.php?do=EditFresh", data);
            log.Debug(json.ToString());
        }

        /// <summary>
        /// Refreshes LostPoint and hands the Uid to ServerHashGenerator.User, then writes the whole
        /// reply to userinfo.json.
        /// </summary>
        public void GetUserInfo()
        {
            JObject json = GetRequest("user.php?do=GetUserinfo", null);
            String uid = json["data"]["Uid"].Value<string>();
            LostPoint = json["data"]["LostPoint"].Value<int>();
            ServerHashGenerator.User.UID = uid;
            File.WriteAllText("cache/userinfo.json", json.ToString());
        }

        /// <summary>
        /// The card group and user card replies are both saved and returned, because Tutorial reads
        /// group and card ids from them.
        /// </summary>
        public JObject GetCardGroups()
        {
            JObject json = GetRequest("card.php?do=GetCardGroup", null);
            File.WriteAllText("cache/cardgroup.json", json.ToString());
            return json;
        }

        public void GetUserLegion()
        {
            JObject json = GetRequest("legion.php?do=GetUserLegion", null);
            File.WriteAllText("cache/userlegion.json", json.ToString());
        }

        public void GetThieves()
        {
            JObject json = GetRequest("arena.php?do=GetThieves", null);
            File.WriteAllText("cache/thieves.json", json.ToString());
        }

        public void GetBackground()
        {
            JObject json = GetRequest("user.php?do=GetBackGround", null);
            File.WriteAllText("cache/background.json", json.ToString());
        }

        public void GetActivityInfo()
        {
            JObject json = GetRequest("activity.php?do=ActivityInfo", null);
            File.WriteAllText("cache/activityinfo.json", json.ToString());
        }

        public void GetUserRunes()
        {
            JObject json = GetRequest("rune.php?do=GetUserRunes", null);
            File.WriteAllText("cache/userrunes.json", json.ToString());
        }

        public JObject GetUserCards()
        {
            JObject json = GetRequest("card.php?do=GetUserCards", null);
            File.WriteAllText("cache/usercards.json", json.ToString());
            return json;
        }

        public void GetUserMapStages()
        {
            JObject json = GetRequest("mapstage.php?do=GetUserMapStages", null);
            File.WriteAllText("cache/usermapstages.json", json.ToString());
        }

        /// <summary>
        /// Each of these four methods writes its JSON file first and only then calls the matching
        /// JsonLoader method.
        /// </summary>
        public void GetAllCard()
        {
            JObject json = GetRequest("card.php?do=GetAllCard", null);
            File.WriteAllText("cache/cards.json", json.ToString());
            JsonLoader.LoadCards();
        }

        public void GetAllSkill()
        {
            JObject json = GetRequest("card.php?do=GetAllSkill", null);
            File.WriteAllText("cache/skills.json", json.ToString());
            JsonLoader.LoadSkills();
        }

        public void GetMapStages()
        {
            JObject json = GetRequest("mapstage.php?do=GetMapStageALL", null);
            File.WriteAllText("cache/mapstages.json", json.ToString());
            JsonLoader.LoadMapstages();
        }

        public void GetAllRunes()
        {
            JObject json = GetRequest("rune.php?do=GetAllRune", null);
            File.WriteAllText("cache/allrunes.json", json.ToString());
            JsonLoader.LoadRunes();
        }

        /// <summary>
        /// When the reply is null or has status 0, the method returns early: any earlier
        /// leagueinfo.json is kept and LoadLeague is not called.
        /// </summary>
        public void GetLeagueInfo()
        {
            JObject json = GetRequest("league.php?do=getLeagueInfo", null);
            if (json == null) return;

            if (json["status"].Value<int>() == 0) {
                log.WarnFormat("Could not get league info: {0}", json["message"].Value<string>());
                return;
            }

            File.WriteAllText("cache/leagueinfo.json", json.ToString());
            JsonLoader.LoadLeague();
        }

        /// <summary>
        /// Appends a fixed sub-path to the returned base. DownloadResource then adds the package
        /// path, such as "android/…patch".
        /// </summary>
        public void GetCdnUrl()
        {
            JObject json = GetRequest("login.php?do=cdnurl", null);
            cdn_url = json["data"]["cdnurl"].ToString() + "public/wp8/";
        }

        public void GetResources()
        {
            DownloadResourceList();
        }

        /// <summary>
        /// Uses cache/resources/packages.json if it exists. Otherwise it downloads the registry
        /// patch, searches the extracted tree for registry.txt, and copies the first match to
        /// packages.json for later runs. Each entry is added with Dictionary.Add, which throws
        /// ArgumentException for a name already in packages.
        /// </summary>
        private void DownloadResourceList()
        {
            var registry = "cache/resources/packages.json";
            FileInfo registryFile = null;
            if (File.Exists(registry)) {
                registryFile = new FileInfo(registry);
            } else {
                DownloadResource("registry_android.patch");
                var dir = new DirectoryInfo("cache/resources/");
                var files = dir.GetFiles("registry.txt", SearchOption.AllDirectories);
                if (files.Length == 0) {
                    throw new FileNotFoundException(String.Format("No registry.txt in {0}", dir.FullName));
                }
                if (files.Length > 1) {
                    log.WarnFormat("Multiple matches for registry.txt in {0}, using first", dir.FullName);
                }
                registryFile = files[0];
                registryFile.CopyTo(registry);
            }

            log.Debug(registryFile.FullName);
            log.Debug(registryFile.Name);

            String text = File.ReadAllText(registryFile.FullName);

            JObject json = JObject.Parse(text);
            var packagelist = json["packages"].ToObject<List<PackageInfo>>();
            foreach (var package in packagelist) {
               packages.Add(package.PackageName, package);
            }
        }

        /// <summary>
        /// Ids from 7000 to 7999 are mapped down by 7000: 7123 becomes 123. It then looks for
        /// img_photoCard_123.PNG when head is true, or img_maxCard_123.PNG otherwise, both in
        /// package_123.
        /// </summary>
        public Image DownloadCardImage(int cardId, Boolean head)
        {
            if (cardId >= 7000 && cardId < 8000) {
                log.DebugFormat("Card with id in elite range, obtaining base card instead...");
                cardId -= 7000;
            }
            String fileName;
            if (head) {
                fileName = String.Format("img_photoCard_{0}.PNG", cardId);
            } else {
                fileName = String.Format("img_maxCard_{0}.PNG", cardId);
            }
            var packageName = String.Format("package_{0}", cardId);

            return GetImageFromFileOrPackage(fileName, packageName);
        }

        public Image DownloadRuneImage(int runeId)
        {
            String fileName = String.Format("rune_{0}.png", runeId);
            var packageName = String.Format("package_shadeRunes_rune_{0}", runeId);

            return GetImageFromFileOrPackage(fileName, packageName);
        }
        
        /// <summary>
        /// Searches at most twice. One match is loaded and returned, and more than one match
        /// returns null. With no match on the first pass, it loads the registry if needed,
        /// downloads the package and searches again. With no match on the second pass, it returns
        /// null.
        /// </summary>
        private Image GetImageFromFileOrPackage(String fileName, String packageName)
        {
            log.DebugFormat("Obtaining image {0} (package {1})", fileName, packageName);
            var firstTry = true;
            while (true) {
                var files = Directory.GetFiles("cache/resources", fileName, SearchOption.AllDirectories);
                if (files.Length > 1) {
                    log.DebugFormat("Found multiple files matching pattern {0}??? {1}", fileName, String.Join("\r\n", files));
                    return null;
                }
                if (files.Length == 1) {
                    return Image.FromFile(files[0]);
                }
                if (files.Length == 0) {
                    log.ErrorFormat("Could not find image {0}", fileName);
                    if (!firstTry) {
                        // second run already...
                        log.ErrorFormat("Could not download resources");
                        return null;
                    }
                    if (packages.Count == 0) {
                        DownloadResourceList();
                    }
                    if (!packages.ContainsKey(packageName)) {
                        log.WarnFormat("Could not find package {0} - trying to download it manually...", packageName);
                        // Tries package numbers 1 to 4 and keeps the first that DownloadResource
                        // fetches without throwing. If all four fail, nothing is recorded and the
                        // second search normally returns null.
                        for (var i = 1; i <= 4; i++) {
                            try {
                                var packageInfo = new PackageInfo() { packageName, i.ToString() };
                                DownloadResource(packageInfo.GetPackageUrl());
                                packages.Add(packageName, packageInfo);
                                break;
                            } catch (Exception) {
                                log.DebugFormat("Not found with package number {0}...", i);
                            }
                        }
                    } else {
                        var packageInfo = packages[packageName];
                        DownloadResource(packageInfo.GetPackageUrl());
                    }
                    firstTry = false;
                }
            }
        }

        /// <summary>
        /// The CDN base is fetched only once. The file is saved under cache/resources with the same
        /// relative path, so "android/package_12_3.patch" lands in cache/resources/android, which
        /// the constructor created.
        /// </summary>
        private void DownloadResource(String resource_file)
        {
            if (cdn_url.Length == 0) {
                GetCdnUrl();
            }

            String url = String.Format("{0}{1}", cdn_url, resource_file);
            String file = String.Format("{0}{1}", "cache/resources/", resource_file);
            wc.DownloadFile(url, file);

            ExtractResource(file);
        }

        /// <summary>
        /// Unpacks the bundled disunity archive only when disunity.exe is missing, then runs it
        /// hidden and waits for it to finish. Quotes are removed from the path so it stays a single
        /// argument. The exit code is logged but not checked.
        /// </summary>
        private void ExtractResource(String file)
        {
            if (!File.Exists("disunity.exe")) {
                File.WriteAllBytes("disunity.zip", Resources.disunity_v0_3_4);
                ZipFile.ExtractToDirectory("disunity.zip", ".");
                File.Delete("disunity.zip");
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("disunity.exe", String.Format("extract \"{0}\"", file.Replace("\"", "")));
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process p = Process.Start(startInfo);
            p.WaitForExit();
            log.DebugFormat("disunity exited with code {0}", p.ExitCode);
            p.Dispose();

            String extracted = file; // cache/resources/android/file.patch, cache/resources/android/file
            // Removing the six characters of ".patch" gives the folder disunity writes to:
            // cache/resources/android/package_12_3.patch becomes
            // cache/resources/android/package_12_3. If that folder does not exist, GetFiles throws
            // DirectoryNotFoundException.
            if (extracted.EndsWith(".patch")) {
                extracted = extracted.Remove(extracted.Length - 6);
            }
            log.DebugFormat("Resources extracted to {0}", extracted);
            var dir = new DirectoryInfo(extracted);

            foreach (var f in dir.GetFiles("*.dds", SearchOption.AllDirectories)) {
                log.Debug(f.FullName);
                log.Debug(f.Name);
                ConvertDDSFile(f);
            }

            foreach (var f in dir.GetFiles("*.tga", SearchOption.AllDirectories)) {
                log.Debug(f.FullName);
                log.Debug(f.Name);
                ConvertTGAFile(f);
            }
        }

        /// <summary>
        /// Writes the bundled texconv.exe only when it is missing, and runs it hidden. It converts
        /// one DDS file to a vertically flipped PNG in cache/resources, where the image search
        /// looks.
        /// </summary>
        private void ConvertDDSFile(FileInfo f)
        {
            if (!File.Exists("texconv.exe")) {
                File.WriteAllBytes("texconv.exe", Resources.texconv);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("texconv.exe", 
                String.Format("-nologo -ft png -vflip -o {1} \"{0}\"", f.FullName, "cache/resources"));
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Process p = Process.Start(startInfo);
            p.WaitForExit();
            log.DebugFormat("texconv exited with code {0}", p.ExitCode);
            p.Dispose();
        }

        /// <summary>
        /// TargaImage decodes the file, and its image is drawn onto a new bitmap of the same size
        /// and pixel format before saving. The name is lowercased before ".tga" is replaced, so
        /// "Rune_5.TGA" becomes "rune_5.png" in cache/resources. Graphics, bitmap and source image
        /// are disposed in turn.
        /// </summary>
        private void ConvertTGAFile(FileInfo f)
        {
            var img = new TargaImage(f.FullName);

            var dupImage = new Bitmap(img.Image.Width, img.Image.Height, img.Image.PixelFormat);
            Graphics g = Graphics.FromImage(dupImage);
            g.DrawImage(img.Image, 0, 0, new System.Drawing.Rectangle(0, 0, dupImage.Width, dupImage.Height), GraphicsUnit.Pixel);
            g.Dispose();

            var newFile = "cache/resources/" + f.Name.ToLower().Replace(".tga", ".png");
            dupImage.Save(newFile);
            dupImage.Dispose();
            img.Image.Dispose();
        }

        /// <summary>
        /// isManual is sent as 1 or 0. The reply is saved under a timestamped name with the stage
        /// id, and Tutorial reads data.BattleId from it to pass to MapStageBattle.
        /// </summary>
        public JObject UserMapBattle(int mapStageDetailId, bool isManual)
        {
            var data = new NameValueCollection();
            data["MapStageDetailId"] = mapStageDetailId.ToString();
            data["isManual"] = Convert.ToInt32(isManual).ToString();
            JObject json = PostRequest("mapstage.php?do=EditUserMapStages", data);

            var filename = String.Format("cache/{0}_{1}_userMapBattle.json", Util.GetFilenameFriendlyCurrentTime(), mapStageDetailId);
            File.WriteAllText(filename, json.ToString());
            
            return json;
        }

        public JObject MapStageBattle(int mapStageDetailId, bool isManual, String battleId, params String[] selectedCards)
        {
            var data = new NameValueCollection();
            data["MapStageDetailId"] = mapStageDetailId.ToString();
            data["isManual"] = Convert.ToInt32(isManual).ToString();
            data["battleid"] = battleId;
            // A comma is appended after every card, so "atk_1" is sent as "atk_1,". With no cards,
            // Cards is an empty string.
            var sb = new StringBuilder();
            foreach (var card in selectedCards) {
                sb.Append(card);
                sb.Append(",");
            }
            data["Cards"] = sb.ToString();
            JObject json = PostRequest("mapstage.php?do=Battle", data);

            var filename = String.Format("cache/{0}_{1}_userMapBattle.json", Util.GetFilenameFriendlyCurrentTime(), mapStageDetailId);
            File.WriteAllText(filename, json.ToString());

            return json;
        }

        /// <summary>
        /// SelectTower, ResetTower, EnterTowerFloor and FightTowerBattle each post the stage id
        /// and, where given, the layer and item index. FightTowerBattle always sends manual as 0.
        /// </summary>
        public JObject SelectTower(int mapStageId)
        {
            var data = new NameValueCollection();
            data["MapStageId"] = mapStageId.ToString();
            return PostRequest("maze.php?do=Show", data);
        }

        public void ResetTower(int mapStageId)
        {
            var data = new NameValueCollection();
            data["MapStageId"] = mapStageId.ToString();
            PostRequest("maze.php?do=Reset", data);
        }

        public JObject EnterTowerFloor(int mapStageId, int layer)
        {
            var data = new NameValueCollection();
            data["MapStageId"] = mapStageId.ToString();
            data["Layer"] = layer.ToString();
            return PostRequest("maze.php?do=Info", data);
        }

        public JObject FightTowerBattle(int mapStageId, int layer, int targetIndex)
        {
            var data = new NameValueCollection();
            data["MapStageId"] = mapStageId.ToString();
            data["Layer"] = layer.ToString();
            data["ItemIndex"] = targetIndex.ToString();
            data["manual"] = "0";
            return PostRequest("maze.php?do=Battle", data);
        }

        public void SetDefaultCardGroup(int groupId)
        {
            var data = new NameValueCollection();
            data["GroupId"] = groupId.ToString();
            PostRequest("card.php?do=SetDefalutGroup", data);
        }

        /// <summary>
        /// Throws ArgumentException if any id appears twice or any id is 0. An empty list passes
        /// both checks.
        /// </summary>
        private void checkIds(List<int> ids)
        {
            var duplicates = from x in ids
                             group x by x into g
                             where g.Count() > 1
                             select g.Key;
            if (duplicates.Count() > 0) {
                throw new ArgumentException("Duplicate ids found");
            }
            var zeroes = ids.Where(x => x == 0);
            if (zeroes.Count() > 0) {
                throw new ArgumentException("Invalid id found");
            }
        }

        /// <summary>
        /// Ids are joined with underscores, so [11,12,13] is sent as "11_12_13" and an empty list
        /// as "".
        /// </summary>
        public void SetCardGroup(int groupId, List<int> userCardIds, List<int> userRuneIds)
        {
            checkIds(userCardIds);
            checkIds(userRuneIds);

            var data = new NameValueCollection();
            data["GroupId"] = groupId.ToString();
            data["Cards"] = String.Join("_", userCardIds);
            data["Runes"] = String.Join("_", userRuneIds);
            PostRequest("card.php?do=SetCardGroup", data);
        }

        public JObject GetShopGoods()
        {
            return GetRequest("shopnew.php?do=GetGoods", null);
        }

        /// <summary>
        /// A RemainTime of 0 on old good "3" triggers a free buy of GoodsId 1, and on old good "2"
        /// a free buy of GoodsId 7. The same collection is reused, so the second assignment
        /// replaces the first GoodsId.
        /// </summary>
        public void GetFreeCards()
        {
            var json = GetShopGoods();
            var data = new NameValueCollection();
            if (json["data"]["oldgood"]["3"]["RemainTime"].Value<int>() == 0) {
                data["GoodsId"] = "1";
                PostRequest("shopnew.php?do=FreeBuy", data);
            }
            if (json["data"]["oldgood"]["2"]["RemainTime"].Value<int>() == 0) {
                data["GoodsId"] = "7";
                PostRequest("shopnew.php?do=FreeBuy", data);
            }
        }


        public void GetSalary()
        {
            GetRequest("user.php?do=GetUserSalary", null);
        }

        public void GetRewards()
        {
            GetRequest("user.php?do=AwardSalary", null);
        }

        public void GetWelfare()
        {
            JObject json = GetRequest("shop.php?do=GetWelfare", null);
            File.WriteAllText("cache/welfare.json", json.ToString());
        }

        public void GetFriendlyMatchPlayers()
        {
            GetRequest("arena.php?do=GetCompetitors", null);
        }

        /// <summary>
        /// Replays a fixed sequence: fetch the newbie goods, send FreshStep markers, buy GoodsId 4,
        /// then send three more markers.
        /// </summary>
        public void TutorialStore()
        {
            GetRequest("shopnew.php?do=GetGoodsNewbie", null);
            EditFresh("11_5");
            var data = new NameValueCollection();
            data["GoodsId"] = "4";
            PostRequest("shopnew.php?do=BuyNewbie", data);
            EditFresh("14_3");
            EditFresh("12_5");
            EditFresh("13_8");
        }

        /// <summary>
        /// Each block is gated on the cached LostPoint, so a partly finished tutorial resumes where
        /// it stopped. EditLostPoint(5) runs every time but posts nothing once LostPoint is 5 or
        /// more.
        /// </summary>
        public void Tutorial()
        {
            if (LostPoint < 4) {
                GetUserMapStages();
                EditLostPoint(4);
            }
            EditLostPoint(5);
            if (LostPoint < 7) {
                // The first battle is opened manually, fought once with the card "atk_1", then
                // sent again with no cards under the same BattleId. GetUserInfo then refreshes
                // LostPoint for the next check.
                JObject json = UserMapBattle(1, true);
                var battleId = json["data"]["BattleId"].Value<String>();
                EditLostPoint(6);
                MapStageBattle(1, true, battleId, "atk_1");
                EditFresh("1_21");
                MapStageBattle(1, false, battleId);
                EditLostPoint(7);

                GetUserInfo();
            }
            if (LostPoint < 8) {
                EditFresh("2_10");
                JObject json = GetCardGroups();
                // Takes the first card group as the default. It then fills that group with every
                // card the user owns and no runes, which passes checkIds because the rune list is
                // empty.
                int groupId = json["data"]["Groups"][0]["GroupId"].Value<int>();
                EditLostPoint(8);
                SetDefaultCardGroup(groupId);

                JObject cardsJson = GetUserCards();
                var userCards = cardsJson["data"]["Cards"].ToList();
                var userCardIds = new List<int>();
                foreach (var card in userCards) {
                    userCardIds.Add(card["UserCardId"].Value<int>());
                }
                var userRuneIds = new List<int>();

                // These calls compare against the LostPoint read by the GetUserInfo just above
                // when that block ran, so an already higher value skips the requests.
                EditLostPoint(9);
                SetCardGroup(groupId, userCardIds, userRuneIds);
                EditLostPoint(10);
                EditLostPoint(12);

                EditFresh("2_17");
                // The second stage is fought with the new group, and GetUserInfo runs before the
                // store steps of the tutorial.
                JObject battleJson = UserMapBattle(2, true);
                var battleId = battleJson["data"]["BattleId"].Value<String>();
                MapStageBattle(2, false, battleId);

                GetUserInfo();

                EditFresh("15_2");
                TutorialStore();
            }
        }
    }
}
