using System.Security.Cryptography;
using System.Text;

namespace ElementalKingdoms.util
{
    /// <summary>
    /// The request signature the game server checks, sent as phpk.
    /// </summary>
    public class ServerHashGenerator
    {
        public static class Common
        {
            public static int AuthType;
            public static int AuthSerial;
        }

        public static class User
        {
            public static string UID;
        }

        /// <summary>The lower-case hex MD5 of the UTF-8 string.</summary>
        public static string GetMd5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(input)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// MD5 over the user's UID, the request's AuthSerial and the AuthType, joined by '_'.
        /// </summary>
        public string Md5Sum()
        {
            return GetMd5(string.Format("{0}_{1}_{2}", User.UID, Common.AuthSerial, Common.AuthType));
        }
    }
}
