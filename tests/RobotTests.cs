/*
 * Tests the robot lifecycle and the Robots registry on real threads. A Robot runs Before once,
 * Loop repeatedly and After once, and reports problems through the OnLog of the Robots it was
 * added to. Each test starts a robot, polls with Wait.Until for something its thread did, then
 * stops, restarts or disposes it. The registry tests check ids, lookup by name, group and id,
 * removal, and that lists are fixed at the moment they are read.
 */
using System.Collections.Concurrent;

namespace templates.Tests
{
    public class RobotTests
    {
        [Fact]
        public void Start_RunsBeforeOnceThenLoopUntilStop_ThenAfter()
        {
            int before = 0, loops = 0, after = 0;
            // Before, Loop and After each raise their own counter, so the counts show how often
            // each one ran.
            var robot = new Robot(sleepTime: 5) { Name = "r", Before = r => before++, Loop = r => loops++, After = r => after++ };

            robot.Start();
            Wait.Until(() => loops >= 3);
            Assert.True(robot.Alive);
            Assert.True(robot.Stop());

            Assert.False(robot.Alive);
            Assert.Equal(1, before);
            Assert.Equal(1, after);
            Assert.True(loops >= 3);
        }

        [Fact]
        public void NoLoop_LogsToOwner_AndAfterStillRuns()
        {
            var robots = new Robots();
            var logs = new ConcurrentQueue<string>();
            robots.OnLog += (context, message) => logs.Enqueue(message);
            var afterRan = false;
            var robot = new Robot { Name = "idle", After = r => afterRan = true };
            // Adding the robot makes robots its Owner, and its log messages go through that owner.
            robots.Add(robot);

            robot.Start();

            Wait.Until(() => afterRan);
            // A robot with no Loop logs "Thread action not set" and still runs After.
            Assert.Contains("Thread action not set", logs);
        }

        [Fact]
        public void LoopException_ReachesOwnerOnLog_AndAfterRuns()
        {
            var robots = new Robots();
            var logs = new ConcurrentQueue<string>();
            // Context and message are joined, so the match finds "Loop error" in either one.
            robots.OnLog += (context, message) => logs.Enqueue(context + message);
            var afterRan = false;
            var robot = new Robot { Name = "faulty", Loop = r => throw new InvalidOperationException("boom"), After = r => afterRan = true };
            robots.Add(robot);

            robot.Start();

            Wait.Until(() => afterRan);
            Assert.Contains(logs, l => l.Contains("Loop error") && l.Contains("boom"));
        }

        [Fact]
        public void Stop_InterruptsLoopBlockedInSleep_AndOnAbortGetsTheException()
        {
            var entered = new ManualResetEventSlim();
            ThreadInterruptedException aborted = null;
            var robot = new Robot { Name = "sleeper", Loop = r => { entered.Set(); Thread.Sleep(120000); }, OnAbort = ex => aborted = ex };
            robot.Start();
            // Waiting on entered makes sure Stop arrives while Loop is inside the long sleep, not
            // before it.
            Assert.True(entered.Wait(15000));

            // Stop(300) returns true because the sleep is interrupted instead of waited out;
            // OnAbort then receives the ThreadInterruptedException.
            Assert.True(robot.Stop(300));

            Wait.Until(() => aborted != null);
            Assert.False(robot.Alive);
        }

        [Fact]
        public void Restart_LeavesItRunningAgain()
        {
            int before = 0, loops = 0;
            var robot = new Robot(sleepTime: 5) { Name = "r", Before = r => before++, Loop = r => loops++ };
            robot.Start();
            Wait.Until(() => loops >= 1);

            robot.Restart();

            // A second Before call shows the thread started again; a later rise in loops shows
            // that Loop runs on the new thread.
            Wait.Until(() => before == 2);
            var seen = loops;
            Wait.Until(() => loops > seen);
            Assert.True(robot.Alive);
            robot.Dispose();
        }
    }

    public class RobotsTests
    {
        [Fact]
        public void Add_SetsOwnerAndRisingIds_GetFindsThem_RemoveDropsThem()
        {
            var robots = new Robots();
            var a = new Robot { Name = "a" };
            var b = new Robot { Name = "b", Group = "feed" };
            var c = new Robot { Name = "c", Group = "feed" };
            robots.Add(a);
            robots.Add(b);
            robots.Add(c);

            Assert.Same(robots, a.Owner);
            // Ids start at 1 and follow the order of Add; another robot with the same name and
            // group is rejected.
            Assert.Equal(new[] { 1, 2, 3 }, new[] { a.ID, b.ID, c.ID });
            Assert.Throws<ArgumentException>(() => robots.Add(new Robot { Name = "b", Group = "feed" }));
            Assert.Same(a, robots.Get("a"));
            Assert.Same(b, robots.Get("b", "feed"));
            // Without a group, Get finds a, which has no group set, but not b, which is in feed.
            Assert.Null(robots.Get("b"));
            Assert.Same(c, robots.Get(3));
            // GetList for a group returns its robots in the order they were added.
            Assert.Equal(new[] { b, c }, robots.GetList("feed"));
            Assert.Equal(3, robots.GetList().Count());

            robots.Remove(b);
            robots.Remove("a");

            Assert.Null(robots.Get("b", "feed"));
            Assert.Equal(new IRobot[] { c }, robots.GetList());
        }

        [Fact]
        public void List_GivesOneInfoPerRobot()
        {
            var robots = new Robots();
            robots.Add(new Robot { Name = "a" });
            robots.Add(new Robot { Name = "b", Group = "feed" });

            var infos = robots.List.ToList();

            // A robot with no Group set is listed under "Default"; no robot is alive before Start.
            Assert.Equal(new[] { "Default/a/1", "feed/b/2" }, infos.Select(i => $"{i.Group}/{i.Name}/{i.ID}"));
            Assert.All(infos, i => Assert.False(i.Alive));
        }

        [Fact]
        public void GetListAndList_AreTakenWhenCalled_AnAddBeforeTheReadDoesNotBreakThem()
        {
            var robots = new Robots();
            robots.Add(new Robot { Name = "a" });
            var list = robots.GetList();
            var infos = robots.List;

            // This robot is added after both reads, so a single item in each shows that list and
            // infos were fixed when taken.
            robots.Add(new Robot { Name = "b" });

            Assert.Equal("a", Assert.Single(list).Name);
            Assert.Equal("a", Assert.Single(infos).Name);
        }

        [Fact]
        public void StartAndStop_StartAndStopThemAll_DisposeStopsEveryRunningRobot()
        {
            var robots = new Robots();
            var all = new[] { new Robot(sleepTime: 5) { Name = "a" }, new Robot(sleepTime: 5) { Name = "b" } };
            foreach (var robot in all)
            {
                robot.Loop = r => { };
                robots.Add(robot);
            }

            robots.Start();
            Wait.Until(() => all.All(r => r.Alive));
            robots.Stop();
            Assert.All(all, r => Assert.False(r.Alive));

            robots.Start();
            Wait.Until(() => all.All(r => r.Alive));
            // Dispose stops every running robot, just as Stop did above.
            robots.Dispose();
            Assert.All(all, r => Assert.False(r.Alive));
        }
    }
}
