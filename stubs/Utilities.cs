// 替身（stand-in）：代替厂商类库 Utilities 中程序调用到的 Encrypt 和 ServiceUtil。
// 替身的加密就是 UTF-8 文本的 Base64；服务结果就是 SyncServiceAgent 替身返回的带架构的 DataTable XML。
using System;
using System.Data;
using System.IO;
using System.Text;

namespace Utilities
{
    /// <summary>
    /// 加密解密
    /// </summary>
    public static class Encrypt
    {
        /// <summary>
        /// 解密字符串（Base64编码的UTF-8文本）
        /// </summary>
        public static string DecodeString(string encodedText)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encodedText.Trim()));
        }
    }

    /// <summary>
    /// 服务调用工具
    /// </summary>
    public static class ServiceUtil
    {
        /// <summary>
        /// 每次调用服务时发送的密钥
        /// </summary>
        public static string GetServiceKey(Guid pkUser, int keyType, long ticks)
        {
            return string.Format("{0}|{1}|{2}", pkUser, keyType, ticks);
        }

        /// <summary>
        /// 从服务结果中读出DataTable，列类型与服务器给出的一致
        /// </summary>
        public static DataTable GetDataTableFromUnifiedServiceResult(string result)
        {
            var table = new DataTable();
            table.ReadXml(new StringReader(result));
            return table;
        }
    }
}
