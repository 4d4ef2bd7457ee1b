using Microsoft.Extensions.Logging;

namespace templates
{
    /// <summary>
    /// Базовый класс воркера
    /// </summary>
    public class Robot : IRobot
    {
        /// <summary> Имя воркера<br/> По умолчанию: Default </summary>
        public string Name { get; set; }
        /// <summary> ID </summary>
        public int ID { get; set; }
        /// <summary> Группа<br/> По умолчанию: Default </summary>
        public string Group { get; set; } = "Default";
        /// <summary> Была активность</summary>
        public DateTime LastActive { get; set; }
        /// <summary> Пауза между циклами Loop в милисекундах </summary>
        public int SleepTime { get; set; }
        /// <summary> Таймаут в милисекундах для ожидания завершения работы основного потока </summary>
        public int JoinTime { get; set; }
        /// <summary> Признак фонового потока </summary>
        public bool IsBackground { get; set; }
        public TimeSpan DeadSpan { get; set; }
        /// <summary> "Health" check </summary>
        public virtual bool Alive => thread != null && thread.IsAlive && Time.UtcNow - LastActive < DeadSpan;
        public virtual string Stats => LastActive.ToString("MM/dd-HH:mm:ss") + (thread == null ? "" : $" {thread.ThreadState.ToString().Replace("Background,", "")}");
        public virtual Dictionary<string, string> Bulletin => new Dictionary<string, string>();

        /// <summary> Основной поток </summary>
        protected Thread thread;
        /// <summary> Метод цикла воркера </summary>
        public RobotAction Loop { get; set; }
        /// <summary> Метод перед первым циклом воркера </summary>
        public RobotAction Before { get; set; }
        /// <summary> Метод после окончания работы воркера </summary>
        public RobotAction After { get; set; }
        /// <summary> Вызывается при прерывании потока при остановке </summary>
        public Action<ThreadInterruptedException> OnAbort { get; set; }
        /// <summary> Признак независимого цикла работы потока.</summary>
        protected volatile bool repeating;
        /// <summary> Объект приводит к блокровке для ожидания завершения цикла воркера </summary>
        protected object syncRoot = new object();
        public IRobots Owner { get; set; }
        /// <summary> Признак, что идет перезапуск, для исключения рекурсии </summary>
        protected bool restarting;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="debugLinesMaxCount"></param>
        /// <param name="sleepTime"></param>
        /// <param name="joinTime"></param>
        public Robot(int debugLinesMaxCount = 300, int sleepTime = 500, int joinTime = 2000, TimeSpan? deadSpan = null)
        {
            debugger = new StepDebugger();
            DebugLinesMaxCount = debugLinesMaxCount;
            IsBackground = true;
            SleepTime = sleepTime;
            JoinTime = joinTime;
            DeadSpan = deadSpan ?? new TimeSpan(0, 0, 30);
        }

        /// <summary>
        /// Сам цикл с счечениями
        /// </summary>
        protected void loop()
        {
            try
            {
                // The thread is captured once, before Before runs, so the check inside the loop
                // can tell whether this loop still owns the field.
                var threadInstance = thread;
                Before?.Invoke(this);
                if (Loop == null)
                {
                    log(Name + " Loop", "Thread action not set");
                    return;
                }
                // LastActive is refreshed before the first cycle so that time spent in Before is
                // not counted against DeadSpan.
                LastActive = Time.UtcNow;
                while (repeating)
                {
                    // Compares the thread captured at loop entry with the current field. If Start
                    // replaced the thread while this loop was still running, the old loop throws
                    // here and exits instead of running alongside the new one.
                    if (threadInstance?.ManagedThreadId != thread.ManagedThreadId)
                        throw new Exception($"Own thread id {threadInstance?.ManagedThreadId} saved {thread.ManagedThreadId}. Thread duplicate possible" );
                    debugger.Step++;
                    Loop(this);
                    LastActive = Time.UtcNow;
                    // repeating is re-checked so that a Stopping call made during Loop skips the
                    // sleep and lets Stop's Join return sooner.
                    if (repeating && SleepTime > 0)
                        Thread.Sleep(SleepTime);
                }
            }
            catch (ThreadInterruptedException ex)
            {
                log(Name + "Loop", "kill");
                OnAbort?.Invoke(ex);
            }
            catch (Exception ex)
            {
                log(Name + " Loop error: ", XException.MessageTrace(ex));
            }
            finally
            {
                // After runs on every exit path: normal stop, missing Loop, an interrupt or any
                // other exception.
                After?.Invoke(this);
            }
        }

        /// <summary>
        /// Запустить воркер (start main worker thread)
        /// </summary>
        public virtual void Start()
        {
            // A new thread is created only when none is alive, so repeated Start calls on a
            // running robot do nothing.
            if (thread == null || !thread.IsAlive)
            {
                Debug("Starting...");
                thread = new Thread(loop);
                LastActive = Time.UtcNow;
                thread.IsBackground = IsBackground;
                // repeating is set before thread.Start so the new loop does not see false and exit
                // immediately.
                repeating = true;
                thread.Start();
            }
        }
        /// <summary>
        /// Признак, что воркер в стадии остановки  (Set repeating = false )
        /// </summary>
        public virtual void Stopping()
        {
            Debug("Stoping...");
            repeating = false;
        }


        /// <summary>
        /// Остановить воркер с таймаутом на ожидание, и в случае неудачи - с прерыванием потока и повторным ожиданием.<br/>
        /// Если поток не запущен или не завершился и после прерывания, thread будет установлен в null.
        /// </summary>
        /// <param name="Time"> Таймаут ожидания окончания работы основного потока, с последующим прерыванием потока, и снова ожиданием </param>
        /// <returns>true  - воркер остановлен нормально, либо принудительно</returns>
        public virtual bool Stop(int Time = 0)
        {
            Stopping();
            // A Time of 0 means use JoinTime, so Stop(0) with the default settings waits up to
            // 2000 ms per Join.
            Time = Time == 0 ? JoinTime : Time;
            if (thread != null && thread.IsAlive)
            {
                if (Join(Time))
                    return true;
                // если не уходит по таймауту LOOP - значит заметно блокировки основного цикла, в нормале 500 мсек
                Debug("Interrupting...");
                // Interrupt only takes effect when the thread blocks, for example in Sleep or
                // Join. The second Join waits the same Time again, so Stop can take up to twice
                // Time.
                thread.Interrupt();
                if (Join(Time))
                    return true;
            }
            // This is reached both when no thread was running and when the thread survived the
            // interrupt. In both cases the reference is dropped and true is returned, so callers
            // cannot tell a forced stop from a normal one.
            thread = null;
            return true;
        }
        /// <summary>
        /// Simple Join wrapper return true if thread is null or join success 
        /// </summary>
        public virtual bool Join(int Time = 0)
        {
            if (thread != null && thread.IsAlive)
            {
                // Time of -1 waits without limit and then falls through to return true. Time of 0
                // uses JoinTime.
                if (Time == -1) thread.Join(); else return thread.Join(Time == 0 ? JoinTime : Time);
            }
            return true;
        }
        /// <summary>
        /// Вывод информации
        /// </summary>
        /// <param name="context"></param>
        /// <param name="message"></param>
        protected virtual void log(string context, string message)
        {
            Debug(context + " " + message);
            Owner?.Log(context, message);
        }
        /// <summary>
        /// Перезапусить воркер
        /// </summary>
        public virtual void Restart()
        {
            // The restarting flag is read outside the lock. It stops re-entry, for example from
            // Before or After calling Restart on the same thread, since Monitor would let that
            // thread enter again.
            if (restarting)
                return;
            Debug("Restarting...");
            // If the lock is not taken within 2 s, the restart is skipped silently.
            if (Monitor.TryEnter(syncRoot, 2 * 1000))
            {
                restarting = true;
                try
                {
                    // Stop always returns true, so Start always follows unless an exception is
                    // thrown.
                    var result = Stop(JoinTime);
                    Debug("Stopping: " + (result ? "success" : "failed"));
                    if (result)
                        Start();
                }
                catch (Exception ex)
                {
                    log(this.Name + "Restart error", XException.MessageTrace(ex));
                }
                finally
                {
                    if (Monitor.IsEntered(syncRoot)) Monitor.Exit(syncRoot);
                    restarting = false;
                    Debug("Restarting finish");
                }
            }
        }

        #region debug
        protected StepDebugger debugger;
        /// <summary>
        /// Текущие события работы воркера
        /// </summary>
        public IEnumerable<RobotDebugLine> Lines => debugger.Lines;
        /// <summary>
        /// Максимальное количество событий
        /// </summary>
        public int DebugLinesMaxCount
        {
            get => debugger.DebugLinesMaxCount;
            set => debugger.DebugLinesMaxCount = value;
        }
        public virtual RobotDebugLine Debug(string text, LogLevel level = LogLevel.Information, string scope = null) => debugger.Debug(text, level, scope);
        /// <summary>
        /// Основной цикл работы
        /// </summary>
        public bool Repeating => repeating;
        #endregion debug

        public virtual void Dispose()
        {
            // Stop is only called when a thread is alive. Stop(0) waits JoinTime, then interrupts,
            // then waits again.
            if (thread?.IsAlive == true)
                Stop(0);
        }
    }
}
