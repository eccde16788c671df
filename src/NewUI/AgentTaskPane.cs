/*
 * Puts the WPF AgentTaskPaneUI inside a WinForms UserControl through an ElementHost docked to fill
 * it. A WinForms container can then show the panel, and Panel exposes the hosted instance to
 * callers.
 */
using System.Windows.Forms;
using WordOllama.lib;

namespace WordOllama.NewUI
{
    /// <summary>
    /// AI 助手 CTP 容器 - 包装 AgentTaskPaneUI 到 WinForms UserControl
    /// </summary>
    public class AgentTaskPane : System.Windows.Forms.UserControl
    {
        private readonly System.Windows.Forms.Integration.ElementHost _host;
        private readonly AgentTaskPaneUI _panel;

        public AgentTaskPaneUI Panel => _panel;

        public AgentTaskPane()
        {
            _panel = new AgentTaskPaneUI();
            _host = new System.Windows.Forms.Integration.ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _panel
            };
            this.Controls.Add(_host);
        }
    }
}
