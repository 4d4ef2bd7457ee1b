namespace templates;

/// <summary>
/// Контейнер воркеров
/// </summary>
public class Robots : IRobots, IDisposable
{
    /// <summary>Встроенный список воркеров</summary>
    protected Dictionary<(string, string), IRobot> list;
    protected int idx;

    /// <summary>
    /// Конструктор
    /// </summary>
    public Robots()
    {
        list = new Dictionary<(string, string), IRobot>();
        idx = 0;
    }

    /// <summary>
    /// Старт всех воркеров
    /// </summary>
    public void Start()
    {
        lock (syncRoot)
        {
            foreach (var item in list)
                item.Value?.Start();
        }
    }
    /// <summary>
    /// Принудительная остановка всех воркеров
    /// </summary>
    public void Stop()
    {
        lock (syncRoot)
        {
            // Every robot is told to stop first so they all wind down in parallel. The second pass
            // then joins them one by one.
            foreach (var item in list)
                item.Value?.Stopping();
            foreach (var item in list)
                item.Value?.Stop(0);
        }
    }
    /// <summary>
    /// Перезапуск всех воркеров
    /// </summary>
    public void Restart()
    {
        Stop();
        Start();
    }
    public event RobotLogDelegate OnLog;
    public virtual void Log(string context, string message)
    {
        OnLog?.Invoke(context, message);
    }


    /// <summary>
    /// Добавить воркера
    /// </summary>
    /// <param name="robot"></param>
    public void Add(IRobot robot)
    {
        lock (syncRoot)
        {
            // The key is (Group, Name). Adding a second robot with the same pair throws and leaves
            // the existing one in place.
            list.Add((robot.Group, robot.Name), robot);
            robot.Owner = this;
            // IDs only increase and are never reused after Remove, so Get(int) finds at most one
            // match per container.
            idx++;
            robot.ID = idx;
        }
    }
    /// <summary>
    /// Удалить воркера
    /// </summary>
    /// <param name="robot"></param>
    public void Remove(IRobot robot) => Remove(robot.Name, robot.Group);
    /// <summary>
    /// Удалить воркера
    /// </summary>
    /// <param name="Name"></param>
    /// <param name="Group"></param>
    public void Remove(string Name, string Group = "Default")
    {
        lock (syncRoot)
        {
            list.Remove((Group, Name));
        }
    }
    /// <summary>
    /// Список всех воркеров<br/>
    /// Вернет только воркеров из группы, если указана
    /// </summary>
    /// <param name="group"></param>
    /// <returns></returns>
    public IEnumerable<IRobot> GetList(string group = null)
    {
        lock (syncRoot)
        {
            // The list is copied under the lock, so a later Add or Remove cannot break its reading.
            return ReadList(group).ToList();
        }
    }
    public IEnumerable<IRobot> ReadList(string group = null)
    {
        if (group == null)
            return list.Values;
        return list.Values.Where(l => l.Group == group);
    }
    /// <summary> Список воркеров </summary>
    public IEnumerable<RobotInfo> List => GetList().Select(r => new RobotInfo(r));
    /// <summary>Воркер по имени и группе</summary>
    public IRobot Get(string Name, string Group = "Default") => list.TryGetValue((Group, Name), out var rob) ? rob : null;
    /// <summary>Воркер по ID</summary>
    public IRobot Get(int id) => list.Values.SingleOrDefault(l => l.ID == id);
    /// <summary>
    /// Each Dispose runs on a pool thread so the robots' Stop joins overlap instead of adding up.
    /// </summary>
    protected Task disposeRobot(IRobot robot) => Task.Run(() => robot.Dispose());

    protected object syncRoot = new object();
    public void Dispose()
    {
        try
        {
            // The values are copied first so that the Remove calls made while disposing cannot
            // change the collection being iterated.
            var objects = list.Values.ToList();
            foreach (var item in objects)
                item?.Stopping();
            var tasks = new Task[objects.Count];
            for (var i = 0; i < objects.Count; i++)
            {
                var item = objects[i];
                if (item != null)
                    tasks[i] = disposeRobot(item);
            }
            // Slots stay null when the robot is null. Task.WaitAll throws on a null task, and that
            // is caught and logged below.
            Task.WaitAll(tasks);
        }
        catch (Exception ex)
        {
            Log("dispose", XException.MessageTrace(ex));
        }
    }
}
