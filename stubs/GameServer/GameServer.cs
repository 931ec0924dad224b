// Stand-in for the game's servers, which can't be reached from here: the account host, the
// master, two game servers and the CDN, answered as the HTTP proxy that the program reaches
// through http_proxy. It listens on 127.0.0.1 only, serves the invented game data in data/ and
// keeps each player's state in memory. `mono GameServer.exe [PORT]`, 8787 by default.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// Keeps every player's state in a Player, which the GameServer's handlers read and change. An
    /// accept thread starts one thread per connection; Serve reads a single request, runs Route
    /// under a lock on the server so handlers never overlap, and closes the connection after
    /// writing the reply. Route sends the CDN host to Cdn, the account paths to Account, the master
    /// path to Master and each gs host to Game, and answers 404 to anything else. The login chain
    /// runs in order: Account's uin and token open Master, Master's sign opens mpLogin, and
    /// mpLogin's session cookie and AuthSerial open the other game calls, each of which must send
    /// the current serial in phps and moves it up by one. Map stage and tower battles are decided
    /// by comparing the summed HP and attack of the two decks.
    /// </summary>
    public class Player
    {
        public int Uid, ServerId, LostPoint, Level = 1, Coins = 1000, Serial, DefaultGroup = 1, NextId = 1;
        public string Uin, NickName, FreshStep = "", Session, SalaryDay;
        public bool NewbieBought;
        public List<JObject> Cards = new List<JObject>(), Runes = new List<JObject>();
        public Dictionary<int, string[]> Groups = new Dictionary<int, string[]>();
        public Dictionary<int, int> MapStages = new Dictionary<int, int>();
        public Dictionary<int, bool> Battles = new Dictionary<int, bool>();
        public Dictionary<string, DateTime> FreeBuyAt = new Dictionary<string, DateTime>();
        public Dictionary<int, int> MazeLayer = new Dictionary<int, int>();
        public HashSet<string> MazeCleared = new HashSet<string>();
    }

    public class GameServer
    {
        public const string GameHost = "gs{0}.standin.test", CdnHost = "cdn.standin.test";
        private static readonly string[] ServerNames = { "Stand-in One", "Stand-in Two" };
        private static readonly int[] MazeItems = { 2, 3, 2, 0, 2 };   // 2 = enemy, 3 = chest, 0 = empty

        private readonly TcpListener listener;
        private readonly Random random = new Random();
        private readonly Dictionary<string, JObject> data = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string[]> accounts = new Dictionary<string, string[]>();   // key: uin, password, token
        private readonly Dictionary<string, string> accountSessions = new Dictionary<string, string>();   // session -> device id
        private readonly Dictionary<string, string> masterSigns = new Dictionary<string, string>();   // MUid -> sign
        private readonly List<Player> players = new List<Player>();

        /// <summary>Nicknames in use; EditNickName refuses these.</summary>
        public HashSet<string> TakenNames { get; private set; }
        public int Port { get; private set; }

        public static void Main(string[] args)
        {
            GameServer server = new GameServer(args.Length > 0 ? int.Parse(args[0]) : 8787);
            Console.WriteLine("Game server stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one.</summary>
        public GameServer(int port)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            foreach (string name in new[] { "cards", "skills", "runes", "mapstages", "league" })
            {
                data[name] = JObject.Parse(File.ReadAllText(Path.Combine(dir, name + ".json")));
            }
            TakenNames = new HashSet<string>(data["league"]["data"]["Players"].Select(x => (string)x["NickName"]));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private class Request
        {
            public string Method, Host, Path, Do;
            public NameValueCollection Query, Form, Cookies = new NameValueCollection();
            public string Param(string key) { return Form[key] ?? Query[key]; }
        }

        private class Response
        {
            public int Status = 200;
            public string ContentType = "application/json";
            public byte[] Body;
            public List<string> Cookies = new List<string>();
        }

        /// <summary>
        /// Answers one request a connection. Through a proxy, Mono's client keeps a connection
        /// alive unless Proxy-Connection says close, so both headers say so.
        /// </summary>
        private void Serve(TcpClient client)
        {
            client.NoDelay = true;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    Request request = Read(stream);
                    if (request == null)
                    {
                        return;
                    }
                    Response response;
                    try
                    {
                        lock (this)
                        {
                            response = Route(request);
                        }
                    }
                    catch (Exception e)
                    {
                        response = new Response() { Status = 500, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes(e.Message) };
                    }
                    StringBuilder head = new StringBuilder();
                    head.AppendFormat("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\nProxy-Connection: close\r\n",
                        response.Status, response.Status == 200 ? "OK" : "Error", response.ContentType, response.Body.Length);
                    response.Cookies.ForEach(c => head.AppendFormat("Set-Cookie: {0}; path=/\r\n", c));
                    byte[] bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()).Concat(response.Body).ToArray();
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r') line.Add((byte)b);
            }
            return Encoding.ASCII.GetString(line.ToArray());
        }

        /// <summary>The next request, or null when the client has closed the connection.</summary>
        private static Request Read(Stream stream)
        {
            string[] requestLine = ReadLine(stream).Split(' ');
            if (requestLine.Length < 3)
            {
                return null;
            }
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            Uri uri = requestLine[1].StartsWith("http") ? new Uri(requestLine[1]) : new Uri("http://" + headers["Host"] + requestLine[1]);
            string body = "";
            if (headers.ContainsKey("Content-Length"))
            {
                if (headers.ContainsKey("Expect"))
                {
                    byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(proceed, 0, proceed.Length);
                }
                byte[] buffer = new byte[int.Parse(headers["Content-Length"])];
                for (int read = 0; read < buffer.Length; )
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                body = Encoding.UTF8.GetString(buffer);
            }
            Request request = new Request()
            {
                Method = requestLine[0], Host = uri.Host, Path = uri.AbsolutePath,
                Query = HttpUtility.ParseQueryString(uri.Query), Form = HttpUtility.ParseQueryString(body)
            };
            request.Do = request.Query["do"];
            string cookies;
            if (headers.TryGetValue("Cookie", out cookies))
            {
                foreach (string cookie in cookies.Split(';').Where(c => c.Contains("=")))
                {
                    request.Cookies[cookie.Split('=')[0].Trim()] = cookie.Split('=')[1].Trim();
                }
            }
            return request;
        }

        private static Response Json(object data, int status = 1, string message = "")
        {
            JObject json = new JObject() { { "status", status }, { "message", message } };
            if (data != null) json["data"] = JToken.FromObject(data);
            return new Response() { Body = Encoding.UTF8.GetBytes(json.ToString()) };
        }

        private static Response Fail(string message)
        {
            return Json(null, 0, message);
        }

        private string NewToken()
        {
            byte[] bytes = new byte[12];
            random.NextBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        private Response Route(Request r)
        {
            if (r.Host == CdnHost) return Cdn(r.Path);
            if (r.Path == "/user/login" || r.Path == "/user/playasguest" || r.Path == "/index/getnotice") return Account(r);
            if (r.Path == "/mpassport.php") return Master(r);
            for (int id = 1; id <= ServerNames.Length; id++)
            {
                if (r.Host == string.Format(GameHost, id)) return Game(r, id);
            }
            return new Response() { Status = 404, Body = Encoding.UTF8.GetBytes("unknown host " + r.Host) };
        }

        private string[] AccountFor(string key)
        {
            if (!accounts.ContainsKey(key))
            {
                accounts[key] = new[] { (100000 + accounts.Count).ToString(), null, NewToken() };
            }
            return accounts[key];
        }

        /// <summary>
        /// The account host, for game 51 only: the login form sets a session cookie that the login
        /// POST must bring back, and a guest without a device id plays as the device its session
        /// came from; the password of an account's first login is kept for the next ones.
        /// </summary>
        private Response Account(Request r)
        {
            if (r.Path == "/index/getnotice") return Json(new { notice = "Welcome to the stand-in server" });
            if (r.Param("gameid") != "51") return Fail("unknown game " + r.Param("gameid"));
            string[] account;
            string device;
            if (r.Path == "/user/playasguest")
            {
                accountSessions.TryGetValue(r.Cookies["arc_session"] ?? "", out device);
                account = AccountFor("guest:" + (r.Param("deviceid") ?? device ?? NewToken()));
            }
            else if (r.Method == "GET")
            {
                Response form = new Response() { ContentType = "text/html", Body = Encoding.UTF8.GetBytes(
                    "<html><body><form method=\"post\"><input id=\"un\" name=\"un\"/><input id=\"pw\" name=\"pw\" type=\"password\"/>" +
                    "<input id=\"captcha_login\" name=\"captcha_login\"/></form></body></html>") };
                string session = NewToken();
                accountSessions[session] = r.Param("deviceid");
                form.Cookies.Add("arc_session=" + session);
                return form;
            }
            else
            {
                if (!accountSessions.ContainsKey(r.Cookies["arc_session"] ?? "")) return new Response() { Status = 403, Body = Encoding.UTF8.GetBytes("no session") };
                if (string.IsNullOrEmpty(r.Form["un"]) || string.IsNullOrEmpty(r.Form["pw"])) return Json(null, 0, "missing user name or password");
                account = AccountFor(r.Form["un"]);
                if (account[1] == null) account[1] = r.Form["pw"];
                if (account[1] != r.Form["pw"]) return Json(null, 0, "wrong password");
            }
            JObject reply = new JObject() { { "loginstatus", string.Format("1:{0}:0:{1}", account[0], account[2]) } };
            return new Response() { Body = Encoding.UTF8.GetBytes(reply.ToString()) };
        }

        private static JObject ServerEntry(int id)
        {
            return new JObject() { { "GS_ID", id }, { "GS_NAME", ServerNames[id - 1] }, { "GS_IP", string.Format("http://" + GameHost + "/", id) } };
        }

        private Response Master(Request r)
        {
            string[] account = accounts.Values.FirstOrDefault(x => x[0] == r.Param("uin"));
            if (account == null || account[2] != r.Param("Devicetoken")) return Fail("unknown uin or device token");
            string time = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            string muid = "M" + account[0];
            masterSigns[muid] = NewToken();
            return Json(new
            {
                @new = !players.Any(p => p.Uin == account[0]),
                uinfo = new { MUid = muid, sign = masterSigns[muid], ppsign = NewToken(), time = time },
                current = ServerEntry(1),
                list = Enumerable.Range(1, ServerNames.Length).Select(ServerEntry)
            });
        }

        private Response Game(Request r, int serverId)
        {
            if (r.Do == "mpLogin") return Login(r, serverId);
            if (r.Do == "cdnurl") return Json(new { cdnurl = "http://" + CdnHost + "/" });
            Player p = players.Find(x => x.ServerId == serverId && x.Session != null && x.Session == r.Cookies["gs_session"]);
            if (p == null) return Fail("not logged in");
            // Each signed request carries the next AuthSerial, counting up from the one given at login.
            if (r.Query["phps"] != p.Serial.ToString()) return Fail(string.Format("bad serial {0}, expected {1}", r.Query["phps"], p.Serial));
            p.Serial++;
            string page = r.Path.Trim('/');
            switch (page + "?" + r.Do)
            {
                case "card.php?GetAllCard": return new Response() { Body = Encoding.UTF8.GetBytes(data["cards"].ToString()) };
                case "card.php?GetAllSkill": return new Response() { Body = Encoding.UTF8.GetBytes(data["skills"].ToString()) };
                case "rune.php?GetAllRune": return new Response() { Body = Encoding.UTF8.GetBytes(data["runes"].ToString()) };
                case "mapstage.php?GetMapStageALL": return new Response() { Body = Encoding.UTF8.GetBytes(data["mapstages"].ToString()) };
                case "league.php?getLeagueInfo": return new Response() { Body = Encoding.UTF8.GetBytes(data["league"].ToString()) };
                case "user.php?GetUserinfo":
                    return Json(new { p.Uid, p.NickName, p.Level, p.Coins, p.LostPoint, p.FreshStep });
                case "user.php?EditNickName":
                    string name = r.Param("NickName");
                    if (p.NickName != null) return Fail("nickname already set");
                    if (string.IsNullOrEmpty(name) || TakenNames.Contains(name)) return Fail("nickname taken: " + name);
                    TakenNames.Add(name);
                    p.NickName = name;
                    return Json(null);
                case "user.php?EditLostPoint":
                    p.LostPoint = Math.Max(p.LostPoint, int.Parse(r.Param("LostPoint")));
                    return Json(null);
                case "user.php?EditFresh":
                    p.FreshStep = r.Param("FreshStep");
                    return Json(null);
                case "user.php?GetBackGround": return Json(new { BackgroundId = 1 });
                case "user.php?GetUserSalary": return Json(new { Salary = 500, Collected = p.SalaryDay == Today() });
                case "user.php?AwardSalary":
                    if (p.SalaryDay == Today()) return Fail("salary already collected today");
                    p.SalaryDay = Today();
                    p.Coins += 500;
                    return Json(new { p.Coins });
                case "card.php?GetUserCards": return Json(new { Cards = p.Cards });
                case "rune.php?GetUserRunes": return Json(new { Runes = p.Runes });
                case "card.php?GetCardGroup":
                    return Json(new { Groups = p.Groups.Select(g => new { GroupId = g.Key, UserCardIds = g.Value[0], UserRuneIds = g.Value[1], IsDefault = g.Key == p.DefaultGroup ? 1 : 0 }) });
                case "card.php?SetCardGroup": return SetCardGroup(p, int.Parse(r.Param("GroupId")), r.Param("Cards") ?? "", r.Param("Runes") ?? "");
                case "card.php?SetDefalutGroup":
                    int groupId = int.Parse(r.Param("GroupId"));
                    if (!p.Groups.ContainsKey(groupId)) return Fail("no card group " + groupId);
                    p.DefaultGroup = groupId;
                    return Json(null);
                case "mapstage.php?GetUserMapStages":
                    return Json(p.MapStages.ToDictionary(x => x.Key.ToString(), x => new { MapStageDetailId = x.Key, FinishedStage = x.Value }));
                case "mapstage.php?EditUserMapStages": return MapBattle(p, int.Parse(r.Param("MapStageDetailId")));
                case "mapstage.php?Battle":
                    int battleId = int.Parse(r.Param("battleid") ?? "0");
                    if (!p.Battles.ContainsKey(battleId)) return Fail("no battle " + battleId);
                    if (r.Param("isManual") == "1" && string.IsNullOrEmpty(r.Param("Cards"))) return Fail("a manual battle needs selected cards");
                    return Json(new { BattleId = battleId, Win = p.Battles[battleId] ? 1 : 0 });
                case "maze.php?Show":
                case "maze.php?Info":
                case "maze.php?Battle":
                case "maze.php?Reset": return Maze(p, r);
                case "shopnew.php?GetGoods":
                    return Json(new { oldgood = new Dictionary<string, object>() { { "2", new { GoodsId = 7, RemainTime = RemainTime(p, "7") } }, { "3", new { GoodsId = 1, RemainTime = RemainTime(p, "1") } } } });
                case "shopnew.php?FreeBuy":
                    string goods = r.Param("GoodsId");
                    if ((goods != "1" && goods != "7") || RemainTime(p, goods) > 0) return Fail("no free buy for goods " + goods);
                    p.FreeBuyAt[goods] = DateTime.UtcNow;
                    return Json(new { CardIds = GiveCard(p, goods == "1" ? 1 : 6, 0) });
                case "shopnew.php?GetGoodsNewbie": return Json(new { Goods = new[] { new { GoodsId = 4, Bought = p.NewbieBought } } });
                case "shopnew.php?BuyNewbie":
                    if (r.Param("GoodsId") != "4" || p.NewbieBought) return Fail("newbie goods already bought");
                    p.NewbieBought = true;
                    return Json(new { CardIds = GiveCard(p, 7, 1) });
                case "shop.php?GetWelfare": return Json(new { Welfare = new object[0], p.Coins });
                case "arena.php?GetCompetitors":
                    return Json(new { Competitors = players.Where(x => x != p && x.ServerId == serverId).Select(x => new { x.Uid, x.NickName, x.Level }) });
                case "arena.php?GetThieves": return Json(new { Thieves = new object[0] });
                case "legion.php?GetUserLegion": return Json(new { Legion = (object)null });
                case "activity.php?ActivityInfo": return Json(new { Activities = new object[0] });
            }
            return Fail("unknown call " + page + "?do=" + r.Do);
        }

        private static string Today()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd");
        }

        /// <summary>A free buy can be made again a day after the last one.</summary>
        private static int RemainTime(Player p, string goods)
        {
            DateTime at;
            return p.FreeBuyAt.TryGetValue(goods, out at) ? Math.Max(0, (int)(at.AddDays(1) - DateTime.UtcNow).TotalSeconds) : 0;
        }

        private int GiveCard(Player p, int cardId, int level)
        {
            int id = p.NextId++;
            p.Cards.Add(new JObject() { { "UserCardId", id }, { "CardId", cardId }, { "Level", level } });
            return id;
        }

        /// <summary>
        /// mpLogin checks the master's sign, then finds or creates the player on this server and
        /// starts its session, handing out a fresh AuthSerial.
        /// </summary>
        private Response Login(Request r, int serverId)
        {
            string muid = r.Param("MUid");
            if (muid == null || !masterSigns.ContainsKey(muid) || masterSigns[muid] != r.Param("sign")) return Fail("bad master sign");
            string uin = muid.Substring(1);
            Player p = players.Find(x => x.Uin == uin && x.ServerId == serverId);
            if (p == null)
            {
                p = new Player() { Uin = uin, ServerId = serverId, Uid = 5000 + players.Count };
                foreach (int cardId in new[] { 1, 5, 6 })
                {
                    GiveCard(p, cardId, 5);
                }
                p.Groups[1] = new[] { string.Join("_", p.Cards.Select(c => c["UserCardId"])), "" };
                players.Add(p);
            }
            p.Session = NewToken();
            p.Serial = random.Next(1000, 9999);
            Response response = Json(new { AuthType = 1, AuthSerial = p.Serial, isSetNick = p.NickName == null ? 1 : 0, p.Uid });
            response.Cookies.Add("gs_session=" + p.Session);
            return response;
        }

        private Response SetCardGroup(Player p, int groupId, string cards, string runes)
        {
            string[] cardIds = cards.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            string[] runeIds = runes.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (!p.Groups.ContainsKey(groupId)) return Fail("no card group " + groupId);
            if (cardIds.Length == 0 || cardIds.Distinct().Count() != cardIds.Length || runeIds.Distinct().Count() != runeIds.Length) return Fail("a card group needs distinct cards");
            if (cardIds.Any(id => !p.Cards.Any(c => (string)c["UserCardId"] == id)) || runeIds.Any(id => !p.Runes.Any(x => (string)x["UserRuneId"] == id)))
            {
                return Fail("the player does not own these cards or runes");
            }
            p.Groups[groupId] = new[] { cards, runes };
            return Json(null);
        }

        /// <summary>The power of a deck: its cards' attack and HP at their levels, added up.</summary>
        private int Power(IEnumerable<int[]> cardsAndLevels)
        {
            JToken all = data["cards"]["data"]["Cards"];
            return cardsAndLevels.Sum(x => all.Where(c => (int)c["Id"] == x[0]).Sum(c => (int)c["HpArray"][x[1]] + (int)c["AttackArray"][x[1]]));
        }

        private JToken StageLevel(int detailId, int level)
        {
            return data["mapstages"].SelectTokens("data[*].MapStageDetails[*].Levels[*]")
                .FirstOrDefault(x => (int)x["MapStageDetailId"] == detailId && (int)x["Level"] == level);
        }

        /// <summary>
        /// The player's default group fights the enemy's cards: the stronger deck wins. A draw
        /// goes to the player.
        /// </summary>
        private bool Fight(Player p, JToken enemy, out int battleId)
        {
            var own = p.Groups[p.DefaultGroup][0].Split('_').Select(id => p.Cards.First(c => (string)c["UserCardId"] == id))
                .Select(c => new[] { (int)c["CardId"], (int)c["Level"] });
            var theirs = ((string)enemy["CardList"]).Split(',').Select(x => x.Split('_').Select(int.Parse).ToArray());
            bool win = Power(own) >= Power(theirs);
            battleId = 1000 + p.Battles.Count;
            p.Battles[battleId] = win;
            return win;
        }

        /// <summary>A map stage battle fights the next level the player hasn't finished.</summary>
        private Response MapBattle(Player p, int detailId)
        {
            int finished = p.MapStages.ContainsKey(detailId) ? p.MapStages[detailId] : 0;
            JToken level = StageLevel(detailId, Math.Min(finished + 1, 3));
            if (level == null) return Fail("unknown map stage " + detailId);
            int battleId;
            bool win = Fight(p, level, out battleId);
            if (win) p.MapStages[detailId] = Math.Min(finished + 1, 3);
            return Json(new { BattleId = battleId, Win = win ? 1 : 0, Level = (int)level["Level"] });
        }

        /// <summary>
        /// A tower of MazeLayers layers. Beating every enemy of the highest layer reached opens
        /// the next one; Reset starts over.
        /// </summary>
        private Response Maze(Player p, Request r)
        {
            int stageId = int.Parse(r.Param("MapStageId") ?? "0");
            JToken stage = data["mapstages"]["data"].FirstOrDefault(x => (int)x["MapStageId"] == stageId);
            if (stage == null || (int)stage["MazeLayers"] == 0) return Fail("no tower on map stage " + stageId);
            int layers = (int)stage["MazeLayers"];
            if (!p.MazeLayer.ContainsKey(stageId) || r.Do == "Reset")
            {
                p.MazeLayer[stageId] = 1;
                p.MazeCleared.RemoveWhere(x => x.StartsWith(stageId + "_"));
            }
            int reached = p.MazeLayer[stageId];
            if (r.Do == "Show" || r.Do == "Reset") return Json(new { Name = (string)stage["Name"], Layer = reached, TotalLayer = layers });
            int layer = int.Parse(r.Param("Layer") ?? "0");
            if (layer < 1 || layer > reached) return Fail(string.Format("layer {0} is not open; reached {1}", layer, reached));
            Func<int, bool> cleared = i => p.MazeCleared.Contains(string.Format("{0}_{1}_{2}", stageId, layer, i));
            if (r.Do == "Info") return Json(new { Layer = layer, Items = MazeItems, Cleared = Enumerable.Range(0, MazeItems.Length).Where(cleared) });
            int index = int.Parse(r.Param("ItemIndex") ?? "-1");
            if (index < 0 || index >= MazeItems.Length || MazeItems[index] != 2 || cleared(index)) return Fail("no enemy at item " + index);
            JToken enemy = stage.SelectTokens("MapStageDetails[0].Levels[*]").ElementAt(Math.Min(layer, 3) - 1);
            int battleId;
            bool win = Fight(p, enemy, out battleId);
            if (win)
            {
                p.MazeCleared.Add(string.Format("{0}_{1}_{2}", stageId, layer, index));
                if (layer == reached && layer < layers && Enumerable.Range(0, MazeItems.Length).All(i => MazeItems[i] != 2 || cleared(i)))
                {
                    p.MazeLayer[stageId] = layer + 1;
                }
            }
            return Json(new { BattleId = battleId, Win = win ? 1 : 0, Layer = p.MazeLayer[stageId] });
        }

        /// <summary>
        /// The CDN: the resource registry and a package for each card and rune, built as zip
        /// files with blank placeholder pictures; anything else is 404.
        /// </summary>
        private Response Cdn(string path)
        {
            const string prefix = "/public/wp8/";
            string file = path.StartsWith(prefix) ? path.Substring(prefix.Length) : "";
            var entries = new Dictionary<string, byte[]>();
            var cardIds = data["cards"]["data"]["Cards"].Select(x => (int)x["Id"]).ToList();
            var runeIds = data["runes"]["data"]["Runes"].Select(x => (int)x["Id"]).ToList();
            if (file == "registry_android.patch")
            {
                var packages = cardIds.Select(id => new[] { "package_" + id, "1" })
                    .Concat(runeIds.Select(id => new[] { "package_shadeRunes_rune_" + id, "1" }));
                entries["registry.txt"] = Encoding.UTF8.GetBytes(new JObject() { { "packages", JToken.FromObject(packages) } }.ToString());
            }
            else
            {
                int id;
                string name = file.StartsWith("android/") && file.EndsWith("_1.patch") ? file.Substring(8, file.Length - 16) : "";
                if (name.StartsWith("package_shadeRunes_rune_") && int.TryParse(name.Substring(24), out id) && runeIds.Contains(id))
                {
                    entries["rune_" + id + ".tga"] = Picture(48, 48, true);
                }
                else if (name.StartsWith("package_") && int.TryParse(name.Substring(8), out id) && cardIds.Contains(id))
                {
                    entries["img_photoCard_" + id + ".dds"] = Picture(64, 64, false);
                    entries["img_maxCard_" + id + ".dds"] = Picture(128, 160, false);
                }
                else
                {
                    return new Response() { Status = 404, ContentType = "text/plain", Body = Encoding.UTF8.GetBytes("not found: " + path) };
                }
            }
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (Stream s = archive.CreateEntry(entry.Key).Open())
                        {
                            s.Write(entry.Value, 0, entry.Value.Length);
                        }
                    }
                }
                return new Response() { ContentType = "application/octet-stream", Body = zip.ToArray() };
            }
        }

        /// <summary>
        /// A blank grey 32-bit picture, as an uncompressed TGA or DDS file.
        /// </summary>
        private static byte[] Picture(int width, int height, bool tga)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            if (tga)
            {
                w.Write(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
                w.Write((short)width);
                w.Write((short)height);
                w.Write(new byte[] { 32, 0x28 });
            }
            else
            {
                w.Write(Encoding.ASCII.GetBytes("DDS "));
                foreach (int v in new[] { 124, 0x100F, height, width, width * 4, 0, 0 }) w.Write(v);
                w.Write(new byte[44]);
                foreach (int v in new[] { 32, 0x41, 0, 32, 0xFF0000, 0xFF00, 0xFF, unchecked((int)0xFF000000), 0x1000, 0, 0, 0, 0 }) w.Write(v);
            }
            for (int i = 0; i < width * height; i++)
            {
                w.Write(new byte[] { 128, 128, 128, 255 });
            }
            return ms.ToArray();
        }
    }
}
