/*
 * Holds one agent run as bindable state: the requirement text, an overall status, an ordered list
 * of steps, the index of the step in progress, and created and completed times. Steps use the same
 * AgentTaskStatus values, so one enum marks both the task and each step. CurrentStep, TotalSteps
 * and CompletedSteps are worked out from Steps on every read.
 */
using System;
using System.Collections.ObjectModel;

namespace WordOllama.Models
{
    /// <summary>
    /// Agent 任务状态枚举
    /// </summary>
    public enum AgentTaskStatus
    {
        Pending,
        Analyzing,
        Executing,
        Completed,
        Failed,
        Cancelled,
        Paused
    }

    /// <summary>
    /// Agent 任务模型
    /// </summary>
    public class AgentTask : ObservableModel
    {
        /// <summary>
        /// The id is the first 8 of the 32 hex digits that the "N" format gives a GUID, with no
        /// hyphens.
        /// </summary>
        private string _taskId = Guid.NewGuid().ToString("N").Substring(0, 8);
        private string _userRequirement = "";
        private AgentTaskStatus _status = AgentTaskStatus.Pending;
        private ObservableCollection<AgentStep> _steps = new ObservableCollection<AgentStep>();
        /// <summary>
        /// -1 means no step is in progress. CurrentStep turns any index outside 0..Steps.Count-1
        /// into null instead of throwing.
        /// </summary>
        private int _currentStepIndex = -1;

        public string TaskId
        {
            get => _taskId;
            set => SetProperty(ref _taskId, value);
        }

        public string UserRequirement
        {
            get => _userRequirement;
            set => SetProperty(ref _userRequirement, value);
        }

        public AgentTaskStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public ObservableCollection<AgentStep> Steps
        {
            get => _steps;
            set => SetProperty(ref _steps, value);
        }

        public int CurrentStepIndex
        {
            get => _currentStepIndex;
            set => SetProperty(ref _currentStepIndex, value);
        }

        /// <summary>
        /// Local time from DateTime.Now, taken when the object is built.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? CompletedAt { get; set; }

        public AgentStep CurrentStep
        {
            get
            {
                if (CurrentStepIndex < 0 || CurrentStepIndex >= Steps.Count)
                    return null;
                return Steps[CurrentStepIndex];
            }
        }

        public int TotalSteps => Steps.Count;
        public int CompletedSteps
        {
            get
            {
                int count = 0;
                foreach (var step in Steps)
                {
                    // A step counts only when its status is Completed. Failed or Cancelled steps
                    // are left out, so CompletedSteps can stay below TotalSteps after the task
                    // ends.
                    if (step.Status == AgentTaskStatus.Completed)
                        count++;
                }
                return count;
            }
        }
    }
}
