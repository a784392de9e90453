/*
 * Converts a string to pinyin: each character found in a character-to-syllable table is replaced
 * by its syllable, and all other characters are kept. The table is read from an embedded resource
 * on first use and cached, so later calls reuse it.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Elrerio.Soft.Tools.DataOptimizer
{
    /// <summary>
    /// 汉字拼音帮助器
    /// </summary>
    /// <remarks>读音表PinYin.txt：GB2312的汉字按Unihan的kMandarin首选读音，去掉声调，ü写作v，每行“拼音 汉字...”</remarks>
    internal static class PinYinHelper
    {
        /// <summary>
        /// Stays null until a full read of the resource succeeds.
        /// </summary>
        private static Dictionary<char, string> s_pinYins;

        /// <summary>
        /// 获取名称的全拼：小写、无声调、无分隔符，非汉字原样保留
        /// </summary>
        public static string GetPinYinFull(string name)
        {
            if (name == null)
            {
                return null;
            }

            Dictionary<char, string> pinYins = LoadPinYins();
            StringBuilder pinYinFull = new StringBuilder();
            foreach (char character in name)
            {
                string pinYin;
                // For example, if the table maps 张 to "zhang", "张3" becomes "zhang3".
                pinYinFull.Append(pinYins.TryGetValue(character, out pinYin) ? pinYin : character.ToString());
            }
            return pinYinFull.ToString();
        }

        private static Dictionary<char, string> LoadPinYins()
        {
            if (s_pinYins != null)
            {
                return s_pinYins;
            }

            var pinYins = new Dictionary<char, string>();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PinYin.txt"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The first field is the syllable and the second holds the characters that
                    // share it.
                    string[] fields = line.Split(' ');
                    foreach (char character in fields[1])
                    {
                        // Indexer assignment lets a character that appears on a later line
                        // override its earlier syllable.
                        pinYins[character] = fields[0];
                    }
                }
            }
            s_pinYins = pinYins;
            return s_pinYins;
        }
    }
}
