using System.Linq;
using System.Text;

namespace Hobbyist_Core
{
    public static class CryptHelper
    {
        /// <summary>
        /// MD5 of the UTF-8 text as lowercase hex.
        /// </summary>
        public static string MD5(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
