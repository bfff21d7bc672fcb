using log4net;

namespace TaskManager
{
    /// <summary>
    /// Starts and shuts down the tasks of the service.
    /// </summary>
    public class TaskSupervisor
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TaskSupervisor));

        /// <summary>
        /// This is the one shared instance, and the private constructor keeps any other from being
        /// made.
        /// </summary>
        public static TaskSupervisor Instance { get; } = new TaskSupervisor();

        private TaskSupervisor()
        {
        }

        public void Init()
        {
            log.Info("Task supervisor started");
        }

        public void ShutdownAll()
        {
            log.Info("All tasks shut down");
        }
    }
}
