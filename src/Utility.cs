/*
 * Builds and parses the header line of the cache file, in the form Counts=n,LastTime=yyyy/MM/dd
 * HH:mm:ss. Parsing returns 0 on success and -1 to -4 for a bad shape or wrong names.
 */
using System;
using System.Globalization;

namespace DorroVio
{
    public class Utility
    {
        public static string _Header01 = "Counts";
        public static string _Header02 = "LastTime";
        public static string GetMemHeaderStr(int Counts)
        {
            return string.Format("{0}={1},{2}={3}", _Header01, Counts, _Header02, GetNowDateTime());
        }
        /// <summary>
        /// 分析檔頭
        /// </summary>
        /// <param name="sHeader"></param>
        /// <param name="iCount"></param>
        /// <param name="dtSaveTime"></param>
        /// <returns></returns>
        public static int ParseMemHeaderStr(string sHeader, out int iCount, out DateTime dtSaveTime)
        {
            iCount = 0;
            dtSaveTime = new DateTime();
            // The timestamp format contains no commas, so a valid header splits into exactly two
            // parts.
            string[] Datas = sHeader.Split(',');
            if (Datas.Length != 2)
            {
                return -1;
            }

            string[] tmp1 = Datas[0].Split('=');
            if (tmp1.Length != 2)
            {
                return -2;
            }
            string[] tmp2 = Datas[1].Split('=');
            if (tmp2.Length != 2)
            {
                return -3;
            }

            if (tmp1[0] != _Header01 || tmp2[0] != _Header02)
            {
                return -4;
            }

            // A count that is not numeric throws here and gives no code.
            iCount = Convert.ToInt32(tmp1[1]);
            // An unreadable timestamp gives DateTime's default in year 1, so NeedReLoad treats the
            // file as stale.
            dtSaveTime = ParseDateTime(tmp2[1]);

            return 0;
        }
        public static string GetNowDateTime()
        {
            return (DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        public static DateTime ParseDateTime(string sDate)
        {
            DateTime dt;
            if (!DateTime.TryParseExact(sDate, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                dt = new DateTime();
            }
            return dt;
        }

    }
}
