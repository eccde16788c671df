/*
 * Hosts the WPF ThinkPaneUI inside a WinForms UserControl through an ElementHost that fills the
 * control, and forwards update, clear, append and read calls to it. Each call checks
 * InvokeRequired and marshals onto the control's thread with a synchronous Invoke, so a caller on
 * a background thread blocks until the WPF control has handled it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WordOllama.NewUI
{
    public class ThinkingPane : UserControl
    {
        private System.Windows.Forms.Integration.ElementHost elementHost;
        private ThinkPaneUI thinkPaneUI;
        private System.ComponentModel.IContainer components;

        public ThinkingPane()
        {
            InitializeComponent();
            InitializeWpfControl();
        }

        private void InitializeWpfControl()
        {
            elementHost = new System.Windows.Forms.Integration.ElementHost();
            elementHost.Dock = DockStyle.Fill;
            thinkPaneUI = new ThinkPaneUI();
            elementHost.Child = thinkPaneUI;
            this.Controls.Add(elementHost);
        }

        public void UpdateThinkText(string content)
        {
            if (thinkPaneUI != null)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => thinkPaneUI.UpdateContent(content)));
                }
                else
                {
                    thinkPaneUI.UpdateContent(content);
                }
            }
        }

        public void ClearContent()
        {
            if (thinkPaneUI != null)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => thinkPaneUI.ClearContent()));
                }
                else
                {
                    thinkPaneUI.ClearContent();
                }
            }
        }

        public void AppendContent(string content)
        {
            if (thinkPaneUI != null)
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() => thinkPaneUI.AppendContent(content)));
                }
                else
                {
                    thinkPaneUI.AppendContent(content);
                }
            }
        }

        public string GetContent()
        {
            if (thinkPaneUI != null)
            {
                if (InvokeRequired)
                {
                    // Invoke returns object, cast back to string; the calling thread waits for the
                    // value.
                    return (string)Invoke(new Func<string>(() => thinkPaneUI.GetContent()));
                }
                else
                {
                    return thinkPaneUI.GetContent();
                }
            }
            // With no hosted control, reads return an empty string and the other calls do nothing.
            return string.Empty;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // A handle destroyed only to be recreated keeps its WPF host.
            if (elementHost != null && !RecreatingHandle)
            {
                // 释放WPF控件
                elementHost.Child = null;
                // The child is detached before the host is disposed, and the field is nulled so a
                // later destroy skips this block.
                elementHost.Dispose();
                elementHost = null;
            }
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style layout: font-based auto-scaling, a default size of 453 by 1085, and
        /// ResumeLayout(false) to skip an immediate layout pass.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(12F, 24F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Name = "ThinkingPane";
            this.Size = new Size(453, 1085);
            this.ResumeLayout(false);
        }
    }
}
