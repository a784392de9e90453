// 替身（stand-in）：代替厂商类库 Elrerio.Soft.CityTool.DataModel 中的城市数据服务。
// 城市数据从同步服务器地址指向的服务器数据库读出（见 Evtania.cs）。只有程序读到的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Evtania.Service.Agents;

namespace Elrerio.Soft.CityTool.DataModel
{
    /// <summary>
    /// 城市数据服务
    /// </summary>
    public static class CityDataService
    {
        /// <summary>
        /// 从同步服务器获取城市的区域、板块和小区
        /// </summary>
        public static CitySuiteModel GetCityData(Guid pkCity, string syncServer)
        {
            using (IDbConnection connection = SyncServiceAgent.OpenServerDatabase(syncServer))
            {
                string districts = string.Format("SELECT PKDistrict FROM Districts WHERE PKCity='{0}'", pkCity);
                string blocks = string.Format("SELECT PKBlock FROM Blocks WHERE PKDistrict IN ({0})", districts);
                return new CitySuiteModel
                {
                    Districts = connection.Query<DistrictModel>(string.Format("SELECT * FROM Districts WHERE PKCity='{0}'", pkCity)).ToList(),
                    Blocks = connection.Query<BlockModel>(string.Format("SELECT * FROM Blocks WHERE PKDistrict IN ({0})", districts)).ToList(),
                    Communities = connection.Query<CommunityModel>(string.Format("SELECT * FROM Communities WHERE PKBlock IN ({0})", blocks)).ToList()
                };
            }
        }
    }

    /// <summary>
    /// 城市数据集合
    /// </summary>
    public class CitySuiteModel
    {
        public List<DistrictModel> Districts { get; set; }
        public List<BlockModel> Blocks { get; set; }
        public List<CommunityModel> Communities { get; set; }
    }

    /// <summary>
    /// 区域
    /// </summary>
    public class DistrictModel
    {
        public Guid PKDistrict { get; set; }
        public int DistrictID { get; set; }
        public Guid PKCity { get; set; }
        public string District { get; set; }
        public bool IsChecked { get; set; }
        public Guid? PKUser { get; set; }
    }

    /// <summary>
    /// 板块
    /// </summary>
    public class BlockModel
    {
        public Guid PKBlock { get; set; }
        public int BlockID { get; set; }
        public Guid PKDistrict { get; set; }
        public string Block { get; set; }
        public bool IsChecked { get; set; }
        public Guid? PKUser { get; set; }
        public string BlockPinyin { get; set; }
        public string BlockPinyinAbbr { get; set; }
    }

    /// <summary>
    /// 小区
    /// </summary>
    public class CommunityModel
    {
        public Guid PKCommunity { get; set; }
        public int CommunityID { get; set; }
        public string Community { get; set; }
        public Guid? PKUser { get; set; }
        public Guid PKBlock { get; set; }
        public bool IsChecked { get; set; }
        public string Address { get; set; }
        public string CommunityPinyin { get; set; }
        public string CommunityPinyinAbbr { get; set; }
    }
}
