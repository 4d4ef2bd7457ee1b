namespace templates
{
    /// <summary>
    /// What a robot showed when it was read, for reports; later changes to the robot are not seen.
    /// </summary>
    public class RobotInfo
    {
        public int ID { get; }
        public string Group { get; }
        public string Name { get; }
        public bool Alive { get; }
        public string Stats { get; }

        public RobotInfo(IRobot robot)
        {
            ID = robot.ID;
            Group = robot.Group;
            Name = robot.Name;
            Alive = robot.Alive;
            Stats = robot.Stats;
        }
    }
}
