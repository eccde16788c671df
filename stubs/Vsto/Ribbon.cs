// Stands for the VSTO runtime's ribbon designer types (Microsoft.Office.Tools.Ribbon).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Tools.Ribbon
{
    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        internal RibbonControlEventArgs(RibbonControl control) { Control = control; }

        public RibbonControl Control { get; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
        internal RibbonUIEventArgs() { }
    }

    /// <summary>Creates the ribbon's controls; each ribbon made on it is kept for the ribbon collection.</summary>
    public class RibbonFactory
    {
        internal readonly List<RibbonBase> Ribbons = new List<RibbonBase>();

        internal RibbonFactory() { }

        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonToggleButton CreateRibbonToggleButton() => new RibbonToggleButton();
        public RibbonComboBox CreateRibbonComboBox() => new RibbonComboBox();
        public RibbonDropDownItem CreateRibbonDropDownItem() => new RibbonDropDownItem();
        public RibbonLabel CreateRibbonLabel() => new RibbonLabel();
    }

    public abstract class RibbonComponent
    {
        public string Name { get; set; }
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public string Label { get; set; }
    }

    public class RibbonTab : RibbonComponent
    {
        internal RibbonTab() { }

        public string Label { get; set; }
        public IList<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup : RibbonComponent
    {
        internal RibbonGroup() { }

        public string Label { get; set; }
        public IList<RibbonControl> Items { get; } = new List<RibbonControl>();
    }

    public class RibbonButton : RibbonControl
    {
        internal RibbonButton() { }

        public event RibbonControlEventHandler Click;

        /// <summary>
        /// Office raises Click itself when the user presses the button. In this stub, Click is
        /// raised only by a call to PerformClick, with the button as both sender and Control.
        /// </summary>
        internal virtual void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs(this));
    }

    public class RibbonToggleButton : RibbonButton
    {
        internal RibbonToggleButton() { }

        public bool Checked { get; set; }

        /// <summary>Office flips the state before it raises Click.</summary>
        internal override void PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
        }
    }

    public class RibbonDropDownItem
    {
        internal RibbonDropDownItem() { }

        public string Label { get; set; }
    }

    public class RibbonComboBox : RibbonControl
    {
        internal RibbonComboBox() { }

        public IList<RibbonDropDownItem> Items { get; } = new List<RibbonDropDownItem>();

        /// <summary>Setting it from code raises nothing; a user's choice raises TextChanged.</summary>
        public string Text { get; set; }

        public event RibbonControlEventHandler TextChanged;

        internal void PerformTextChanged(string text)
        {
            Text = text;
            TextChanged?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonLabel : RibbonControl
    {
        internal RibbonLabel() { }
    }

    /// <summary>Base of a designer ribbon.</summary>
    public abstract class RibbonBase
    {
        protected RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
            factory.Ribbons.Add(this);
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public IList<RibbonTab> Tabs { get; } = new List<RibbonTab>();

        public event RibbonUIEventHandler Load;

        /// <summary>
        /// Office raises Load when it loads the ribbon. In this stub, Load is raised only when
        /// PerformLoad is called.
        /// </summary>
        internal void PerformLoad() => Load?.Invoke(this, new RibbonUIEventArgs());

        internal RibbonControl FindControl(string name)
        {
            return Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Items).FirstOrDefault(c => c.Name == name);
        }
    }

    /// <summary>Base of the generated ThisRibbonCollection.</summary>
    public abstract class RibbonCollectionBase
    {
        private readonly RibbonFactory _factory;

        protected RibbonCollectionBase(RibbonFactory factory)
        {
            _factory = factory;
        }

        protected T GetRibbon<T>() where T : RibbonBase => _factory.Ribbons.OfType<T>().FirstOrDefault();
    }
}
