using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace templates
{
    /// <summary>
    /// Управление роботами
    /// </summary>
    public interface IRobots : IDisposable
    {
        event RobotLogDelegate OnLog;
        void Log(string context, string message);
        void Restart();
        void Start();
        void Stop();
        void Add(IRobot robot);
        void Remove(IRobot robot);
        /// <summary>
        /// Name and Group together identify a robot; Group defaults to "Default".
        /// </summary>
        void Remove(string Name, string Group = "Default");
        IEnumerable<IRobot> GetList(string group = null);
        IEnumerable<IRobot> ReadList(string group = null);
        IRobot Get(string Name, string Group = "Default");
        IRobot Get(int id);

        IEnumerable<RobotInfo> List { get; }
    }

    public delegate void RobotLogDelegate(string context, string message);

    /// <summary>
    /// Управление 
    /// </summary>
    public interface IRobot : IStepDebugger, IDisposable
    {
        /// <summary>
        /// Позволяет управлять и различать роботов и выводить в отчеты
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Позволяет объединять роботов в группы (например, по какому признаку - dataFeed)
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Позволяет быстрее оперировать роботами и их контролировать
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Проверил ли робот в последнее время
        /// </summary>
        public bool Alive { get; }

        /// <summary>
        /// Время последней проверки живой или нет
        /// </summary>
        public DateTime LastActive { get; set; }

        /// <summary>
        /// Статистика робота
        /// </summary>
        public string Stats { get; }

        /// <summary>
        /// Ссылка на хозяина
        /// </summary>
        public IRobots Owner { get; set; }

        /// <summary>
        /// между событиями ожидания от ОС
        /// </summary>
        public int SleepTime { get; set; }

        /// <summary>
        /// При присоединении 
        /// </summary>
        public int JoinTime { get; set; }

        /// <summary>
        /// Через какое время считать "мертвым"
        /// </summary>
        public TimeSpan DeadSpan { get; set; }

        /// <summary>
        /// Робот работает в фоне или нет
        /// </summary>
        public bool IsBackground { get; set; }

        /// <summary>
        /// Делегат - выполняемый без условий
        /// </summary>
        public RobotAction Loop { get; set; }

        /// <summary>
        /// для звена перед основной процедурой вопрос стоит ли обрабатывать дальше цепочку или нет
        /// если запрос не нужно выполнять то false 
        /// если можно идти дальше  - true
        /// Делегат - выполняемый перед Лупом
        /// </summary>
        public RobotAction Before { get; set; }

        /// <summary>
        /// Делегат выполняемый после неудачного выполнения Loop
        /// </summary>
        public RobotAction After { get; set; }

        /// <summary>
        /// Правда если робот будет выполняться циклически.
        /// </summary>
        bool Repeating { get; }

        /// <summary>
        /// Shared key-value notes published by a robot.
        /// </summary>
        public Dictionary<string, string> Bulletin { get; }

        /// <summary>
        /// Time is a wait in units the implementation defines; 0 means the default.
        /// </summary>
        bool Stop(int Time = 0);
        bool Join(int Time = 0);
        void Restart();
        void Start();
        void Stopping();
    }

    public interface IDataCloneable<T> where T : class, new()
    {
        public T CloneData(T other = null);
    }

    /// <summary>
    /// Pool of connections grouped by id.
    /// </summary>
    public interface IConnects
    {
        public void Dispose();
        public int Free(int groupid);
        /// <summary>
        /// A waitms of 0 means the default wait; requestPeriod can throttle reuse of the same
        /// connection.
        /// </summary>
        public Task<Connect> Get(int groupid, int waitms = 0, TimeSpan? requestPeriod = null);
    }

    /// <summary>
    /// Callback that receives the robot it runs for, used by Loop, Before and After.
    /// </summary>
    public delegate void RobotAction(IRobot robot);
}
