// Stand-in for nopCommerce's schedule tasks (Nop.Services.ScheduleTasks): rows that name a task type and its period.
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task<ScheduleTask> GetTaskByIdAsync(int taskId);
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
        {
            _taskRepository = taskRepository;
        }

        public async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
            => await _taskRepository.Table.Where(t => showHidden || t.Enabled).OrderByDescending(t => t.Seconds).ToListAsync();

        public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => _taskRepository.GetByIdAsync(taskId);

        /// <summary>
        /// A blank type is queried as it is here, and when several rows share a type, the match
        /// follows no set order; nopCommerce returns null for a blank type and takes the row with
        /// the highest id.
        /// </summary>
        public Task<ScheduleTask> GetTaskByTypeAsync(string type)
            => _taskRepository.Table.FirstOrDefaultAsync(t => t.Type == type);

        public Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }
}
