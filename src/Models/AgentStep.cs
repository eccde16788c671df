/*
 * Holds one step of an agent task: its number, description, prompt, result, status, error text and
 * timestamps. The values other than the timestamps notify bound views through SetProperty. The
 * string values start as "" rather than null, so bindings show empty text before anything is set.
 */
using System;

namespace WordOllama.Models
{
    public class AgentStep : ObservableModel
    {
        private int _stepNumber;
        public int StepNumber
        {
            get => _stepNumber;
            set => SetProperty(ref _stepNumber, value);
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        private string _prompt = "";
        public string Prompt
        {
            get => _prompt;
            set => SetProperty(ref _prompt, value);
        }

        private string _result = "";
        public string Result
        {
            get => _result;
            set => SetProperty(ref _result, value);
        }

        private AgentTaskStatus _status;
        public AgentTaskStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private string _errorMessage = "";
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        /// <summary>
        /// StartedAt and CompletedAt are plain auto-properties, so changing them raises no
        /// PropertyChanged. Both stay null until assigned.
        /// </summary>
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
