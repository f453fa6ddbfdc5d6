/*
 * Keeps an in-memory list of records current on a schedule. Schedule stores the last load as
 * yyyyMMdd and HHmmss integers and decides whether a reload is due, either once a fixed span has
 * passed or once a daily time of day is reached. MemFile loads lazily on each lookup: it reads a
 * cache file that starts with a count-and-timestamp header, or falls back to the OnReload handler
 * and rewrites the file. MemFile needs OnClassToString and OnStringToClass to turn records into
 * lines and back. Memory reloads only from a background thread that checks once a second after
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace DorroVio
{
    /// <summary>
    /// SetTime ties reloads to a time of day, Cycle to a span measured from the last load.
    /// </summary>
    public enum MemResetTypes
    {
        SetTime,
        Cycle
    }

    public abstract class Schedule
    {
        /// <summary>
        /// An HHmmss integer: the daily reload time in SetTime mode, decoded into _ResetCycle for
        /// Cycle mode.
        /// </summary>
        protected int _ResetTime;
        protected TimeSpan _ResetCycle;
        protected MemResetTypes _MemResetTypes = MemResetTypes.Cycle;
        /// <summary>
        /// The last-load stamp is kept as integers, so the staleness checks compare numbers, not
        /// DateTime values.
        /// </summary>
        protected int _OkDate = 0;
        protected int _OkTime = 0;
        protected TimeSpan _ResetCycle24;
        public Schedule(MemResetTypes type, int ResetTime)
        {
            _MemResetTypes = type;
            _ResetTime = ResetTime;
            // Decodes HHmmss, e.g. 13000 gives 13000/10000=1 hour, 13000%10000/100=30 minutes and
            // 13000%100=0 seconds.
            _ResetCycle = new TimeSpan(_ResetTime / 10000, _ResetTime % 10000 / 100, _ResetTime % 100);
            _ResetCycle24 = new TimeSpan(24, 0, 0);
            // A new instance counts as loaded at construction time, so the schedule runs from that
            // moment.
            SetReLoadTime();
        }
        protected void GetDateTime(out int iDate, out int iTime)
        {
            DateTime dt = DateTime.Now;
            iDate = Convert.ToInt32(dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            iTime = Convert.ToInt32(dt.ToString("HHmmss", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// NeedCycleReLoad passes a negative span to get the stamp of "now minus one cycle".
        /// </summary>
        protected void GetDateTime(TimeSpan ts, out int iDate, out int iTime)
        {
            DateTime dt = DateTime.Now.Add(ts);
            iDate = Convert.ToInt32(dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            iTime = Convert.ToInt32(dt.ToString("HHmmss", CultureInfo.InvariantCulture));
        }
        protected void SetReLoadTime()
        {
            GetDateTime(out _OkDate, out _OkTime);
        }
        /// <summary>
        /// Lets FileLoad take the file's save time as the load time, so an old file is judged
        /// stale.
        /// </summary>
        protected void SetReLoadTime_F(DateTime dt)
        {
            _OkDate = Convert.ToInt32(dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            _OkTime = Convert.ToInt32(dt.ToString("HHmmss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Any other enum value means no reload.
        /// </summary>
        protected virtual bool NeedReLoad()
        {
            switch (_MemResetTypes)
            {
                case MemResetTypes.Cycle:
                    return NeedCycleReLoad();
                case MemResetTypes.SetTime:
                    return NeedSetTimeReLoad();
            }
            return false;
        }

        private bool NeedSetTimeReLoad()
        {
            //已經讀過
            int iNowDate, iNowTime;
            GetDateTime(out iNowDate, out iNowTime);
            // E.g. with _ResetTime 60000, a stamp of 050000 and now 061500 on the same day,
            // 06:00:00 fell after the last load and is now past, so a reload is due.
            if (_OkDate == iNowDate && _ResetTime > _OkTime && _ResetTime <= iNowTime)
            {
                return true;
            }

            //日期新了
            if (_OkDate < iNowDate)
            {
                return true;
            }

            //判斷時間
            string sOrd = string.Format("{0}{1}", _OkDate, _OkTime.ToString("D6"));
            // The time was padded to six digits, so 93000 becomes 093000 and parses as 09:30:00.
            DateTime dtOrd = DateTime.ParseExact(sOrd, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None);

            DateTime dtNow = DateTime.Now.Add(-_ResetCycle24);
            // A last load more than 24 hours before now also forces a reload.
            if (dtOrd < dtNow)
            {
                return true;
            }
            return false;
        }

        private bool NeedCycleReLoad()
        {
            int iNextDate, iNextTime;
            GetDateTime(-_ResetCycle, out iNextDate, out iNextTime);
            // E.g. with a one-hour cycle, a load at 100000 and now 110001, now minus the cycle is
            // 100001, so a reload is due. Comparing the date first handles cycles that cross
            // midnight.
            if (iNextDate > _OkDate || (iNextDate == _OkDate && iNextTime > _OkTime))
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Records live in _data and are replaced as a whole on each load. The cache file lets a
    /// restarted process skip the handler until the file's stamp goes stale.
    /// </summary>
    public class MemFile<T> : Schedule
    {
        public delegate void OnReload_EventHandler(List<T> Data);
        public event OnReload_EventHandler OnReload;

        public delegate string OnClassToString_EventHandler(T ClsData);
        public event OnClassToString_EventHandler OnClassToString;

        public delegate T OnStringToClass_EventHandler(string StrData);
        public event OnStringToClass_EventHandler OnStringToClass;

        protected List<T> _data;
        /// <summary>
        /// Guards only the _ActionDateTime throttle, not the loading itself.
        /// </summary>
        protected object lockObject = new object();

        protected string _TmpFile = "";
        /// <summary>
        /// _ActionSecs is the least number of seconds between load attempts. DateTime(0) means the
        /// first attempt is never throttled.
        /// </summary>
        protected int _ActionSecs;
        protected DateTime _ActionDateTime = new DateTime(0);
        public MemFile(MemResetTypes type, int ResetTime, string TmpFile, int DelaySecs)
            : base(type, ResetTime)
        {
            _TmpFile = TmpFile;
            _ActionSecs = DelaySecs;
            _data = new List<T>();
        }
        ~MemFile()
        {
        }

        public void ReloadNow()
        {
            if (OnReload != null)
            {
                // The stamp is set before the handler runs. If OnReload throws, the stamp stays
                // while _data and the file keep their old contents, so NeedReLoad treats the
                // failed attempt as a load.
                SetReLoadTime();
                List<T> Data = new List<T>();
                OnReload(Data);
                _data = Data;  //原子判斷
                FileSave(_TmpFile);
            }
        }

        protected bool FileSave(string sFile)
        {
            // Holds one extra slot for the header line.
            string[] Datas = new string[_data.Count + 1];

            //Header
            Datas[0] = Utility.GetMemHeaderStr(_data.Count);
            //內容
            if (OnClassToString == null)
            {
                // With no converter the header is discarded and nothing is written.
                return false;
            }
            for (int i = 0; i < _data.Count; i++)
            {
                Datas[i + 1] = OnClassToString(_data[i]);
            }

            // FileLoad reads the file back with the same encoding.
            System.IO.File.WriteAllLines(sFile, Datas, Encoding.Default);

            return true;
        }
        protected bool FileLoad(string sFile)
        {
            string[] Datas = System.IO.File.ReadAllLines(sFile, Encoding.Default);
            // An empty file returns false, and LoadData turns that into a reload.
            if (Datas.Length < 1)
            {
                return false;
            }

            //Header
            int iCount = 0;
            DateTime dtSaveTime;
            int iParseHeadResult = Utility.ParseMemHeaderStr(Datas[0], out iCount, out dtSaveTime);
            if (iParseHeadResult < 0 || iCount <= 0)//可能是空檔
            {
                return false;
            }

            // A line count that does not match the header is treated as a broken file. It raises
            // an error and removes the file, so the next load falls back to a reload.
            if (iCount != Datas.Length - 1)
            {
                System.IO.File.Delete(sFile);
                throw new Exception(string.Format("讀取失敗:檔案筆數錯誤:{0}/{1}", Datas.Length - 1, iCount));
            }

            SetReLoadTime_F(dtSaveTime);
            if (NeedReLoad())//檔案超過期限，要重新讀資料庫
            {
                return false;
            }

            List<T> Data = new List<T>();
            // Starts at 1 to skip the header.
            for (int i = 1; i < Datas.Length; i++)
            {
                // A null result deletes the file and throws, and the partly built list is dropped.
                T Cls = OnStringToClass(Datas[i]);
                Data.Add(Cls);
                if (Cls == null)
                {
                    System.IO.File.Delete(sFile);
                    throw new Exception(string.Format("讀取失敗:檔案格式錯誤:[{0}]", Datas[i]));
                }
            }

            //原子判斷
            _data = Data;
            return true;
        }
        /// <summary>
        /// 載入資料到陣列中，於現有有效期限內不做任何讀取
        /// </summary>
        /// <param name="ErrMessage"></param>
        public void LoadData(out string ErrMessage)
        {
            // Errors come back in ErrMessage and are not thrown, so callers go on with whatever
            // _data already holds.
            ErrMessage = "";
            try
            {
                if (_data == null)
                {
                    _data = new List<T>();
                }
                // The fast path runs without the lock. An empty list always goes on to load, so a
                // reload that returns no rows is tried again on every call, subject to the
                // throttle.
                if (_data.Count > 0 && !NeedReLoad())
                {
                    return;
                }

                lock (lockObject)
                {
                    TimeSpan dt1 = DateTime.Now - _ActionDateTime;
                    // E.g. with _ActionSecs 30 and the last attempt 10 seconds ago, the call
                    // returns and keeps the current data.
                    if (dt1.TotalSeconds < _ActionSecs)
                    {
                        return;
                    }
                    _ActionDateTime = DateTime.Now;
                }

                // Loads from the file first, and calls the handler if the file is stale, empty or
                // has a bad header.
                if (System.IO.File.Exists(_TmpFile))
                {
                    if (!FileLoad(_TmpFile))
                    {
                        ReloadNow();
                    }
                }
                else
                {
                    ReloadNow();
                }
            }
            catch (Exception e)
            {
                ErrMessage = e.Message;
            }
        }
        /// <summary>
        /// The search still runs on the current list when LoadData reports an error.
        /// </summary>
        public virtual List<T> FindAll(Predicate<T> match, out string ErrMessage)
        {
            LoadData(out ErrMessage);
            return _data.FindAll(match);
        }
        public virtual T Find(Predicate<T> match, out string ErrMessage)
        {
            LoadData(out ErrMessage);
            return _data.Find(match);
        }
    }

    /// <summary>
    /// Data stays empty until the thread's first due check, and lookups never load. Start can be
    /// called only once, because a Thread cannot be restarted.
    /// </summary>
    public class Memory<T> : Schedule
    {
        public delegate void OnReload_EventHandler(List<T> Data);
        public event OnReload_EventHandler OnReload;

        protected List<T> _data;
        private bool IsRun = true;
        protected Thread UpdateThread;
        public Memory(MemResetTypes type, int ResetTime)
            : base(type, ResetTime)
        {
            _data = new List<T>();
            UpdateThread = new Thread(update);
            // A background thread does not keep the process alive.
            UpdateThread.IsBackground = true;
        }
        ~Memory()
        {
            Stop();
        }
        public void Start()
        {
            IsRun = true;
            UpdateThread.Start();
        }
        public void Stop()
        {
            try
            {
                IsRun = false;
                // Exceptions are swallowed, which lets the finalizer call Stop safely.
                UpdateThread.Abort();
            }
            catch
            {
            }
        }

        public void ReloadNow()
        {
            if (OnReload != null)
            {
                SetReLoadTime();
                List<T> Data = new List<T>();
                OnReload(Data);
                _data = Data;  //原子判斷
            }
        }
        protected void update()
        {
            while (IsRun)
            {
                // Reload errors are swallowed so the loop keeps running. Since ReloadNow sets the
                // stamp before the handler, a failed reload waits out a full period.
                Thread.Sleep(1000);
                if (NeedReLoad())
                {
                    try
                    {
                        ReloadNow();
                    }
                    catch
                    {
                    }
                }
            }
        }
        public virtual List<T> FindAll(Predicate<T> match)
        {
            return _data.FindAll(match);
        }
        public virtual T Find(Predicate<T> match)
        {
            return _data.Find(match);
        }
    }
}
