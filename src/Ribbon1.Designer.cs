namespace WordOllama
{
    partial class Ribbon1 : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        public Ribbon1()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.tabWordOllama = this.Factory.CreateRibbonTab();
            this.groupModel = this.Factory.CreateRibbonGroup();
            this.groupAgent = this.Factory.CreateRibbonGroup();
            this.groupTranslate = this.Factory.CreateRibbonGroup();
            this.groupTools = this.Factory.CreateRibbonGroup();
            this.groupOneClick = this.Factory.CreateRibbonGroup();
            this.ModelLabel = this.Factory.CreateRibbonLabel();
            this.NewSettingButton = this.Factory.CreateRibbonButton();
            this.AboutButton = this.Factory.CreateRibbonButton();
            this.AgentPaneToggle = this.Factory.CreateRibbonToggleButton();
            this.ThinkingPaneToggle = this.Factory.CreateRibbonToggleButton();
            this.AgentWindowButton = this.Factory.CreateRibbonButton();
            this.TranslateToChineseButton = this.Factory.CreateRibbonButton();
            this.TranslateToEnglishButton = this.Factory.CreateRibbonButton();
            this.TranslatorButton = this.Factory.CreateRibbonButton();
            this.ChatButton = this.Factory.CreateRibbonButton();
            this.ModWrittingButton = this.Factory.CreateRibbonButton();
            this.WritingButton = this.Factory.CreateRibbonButton();
            this.TextToTableButton = this.Factory.CreateRibbonButton();
            this.CreateHTMLButton = this.Factory.CreateRibbonButton();
            this.ChatWithIMGButton = this.Factory.CreateRibbonButton();
            this.DocxDiffButton = this.Factory.CreateRibbonButton();
            this.LawSearchButton = this.Factory.CreateRibbonButton();
            this.MootCourtButton = this.Factory.CreateRibbonButton();
            this.C1 = this.Factory.CreateRibbonButton();
            this.C2 = this.Factory.CreateRibbonButton();
            this.C3 = this.Factory.CreateRibbonButton();
            this.C4 = this.Factory.CreateRibbonButton();
            this.CustomPromptComboBox = this.Factory.CreateRibbonComboBox();
            this.CustomPromptButton = this.Factory.CreateRibbonButton();
            //
            // tabWordOllama
            //
            this.tabWordOllama.Groups.Add(this.groupModel);
            this.tabWordOllama.Groups.Add(this.groupAgent);
            this.tabWordOllama.Groups.Add(this.groupTranslate);
            this.tabWordOllama.Groups.Add(this.groupTools);
            this.tabWordOllama.Groups.Add(this.groupOneClick);
            this.tabWordOllama.Label = "WordOllama";
            this.tabWordOllama.Name = "tabWordOllama";
            //
            // groupModel
            //
            this.groupModel.Items.Add(this.ModelLabel);
            this.groupModel.Items.Add(this.NewSettingButton);
            this.groupModel.Items.Add(this.AboutButton);
            this.groupModel.Label = "模型";
            this.groupModel.Name = "groupModel";
            //
            // ModelLabel
            //
            this.ModelLabel.Label = "当前模型";
            this.ModelLabel.Name = "ModelLabel";
            //
            // NewSettingButton
            //
            this.NewSettingButton.Label = "设置";
            this.NewSettingButton.Name = "NewSettingButton";
            this.NewSettingButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.NewSettingButton_Click);
            //
            // AboutButton
            //
            this.AboutButton.Label = "关于";
            this.AboutButton.Name = "AboutButton";
            this.AboutButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AboutButton_Click);
            //
            // groupAgent
            //
            this.groupAgent.Items.Add(this.AgentPaneToggle);
            this.groupAgent.Items.Add(this.ThinkingPaneToggle);
            this.groupAgent.Items.Add(this.AgentWindowButton);
            this.groupAgent.Label = "Agent";
            this.groupAgent.Name = "groupAgent";
            //
            // AgentPaneToggle
            //
            this.AgentPaneToggle.Label = "AI 助手";
            this.AgentPaneToggle.Name = "AgentPaneToggle";
            this.AgentPaneToggle.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AgentPaneToggle_Click);
            //
            // ThinkingPaneToggle
            //
            this.ThinkingPaneToggle.Label = "思考过程";
            this.ThinkingPaneToggle.Name = "ThinkingPaneToggle";
            this.ThinkingPaneToggle.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ThinkingPaneToggle_Click);
            //
            // AgentWindowButton
            //
            this.AgentWindowButton.Label = "Agent 窗口";
            this.AgentWindowButton.Name = "AgentWindowButton";
            this.AgentWindowButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AgentWindowButton_Click);
            //
            // groupTranslate
            //
            this.groupTranslate.Items.Add(this.TranslateToChineseButton);
            this.groupTranslate.Items.Add(this.TranslateToEnglishButton);
            this.groupTranslate.Items.Add(this.TranslatorButton);
            this.groupTranslate.Label = "翻译";
            this.groupTranslate.Name = "groupTranslate";
            //
            // TranslateToChineseButton
            //
            this.TranslateToChineseButton.Label = "译为中文";
            this.TranslateToChineseButton.Name = "TranslateToChineseButton";
            this.TranslateToChineseButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.TranslateToChineseButton_Click);
            //
            // TranslateToEnglishButton
            //
            this.TranslateToEnglishButton.Label = "译为英文";
            this.TranslateToEnglishButton.Name = "TranslateToEnglishButton";
            this.TranslateToEnglishButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.TranslateToEnglishButton_Click);
            //
            // TranslatorButton
            //
            this.TranslatorButton.Label = "翻译器";
            this.TranslatorButton.Name = "TranslatorButton";
            this.TranslatorButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.TranslatorButton_Click);
            //
            // groupTools
            //
            this.groupTools.Items.Add(this.ChatButton);
            this.groupTools.Items.Add(this.ModWrittingButton);
            this.groupTools.Items.Add(this.WritingButton);
            this.groupTools.Items.Add(this.TextToTableButton);
            this.groupTools.Items.Add(this.CreateHTMLButton);
            this.groupTools.Items.Add(this.ChatWithIMGButton);
            this.groupTools.Items.Add(this.DocxDiffButton);
            this.groupTools.Items.Add(this.LawSearchButton);
            this.groupTools.Items.Add(this.MootCourtButton);
            this.groupTools.Label = "工具";
            this.groupTools.Name = "groupTools";
            //
            // ChatButton
            //
            this.ChatButton.Label = "对话";
            this.ChatButton.Name = "ChatButton";
            this.ChatButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ChatButton_Click);
            //
            // ModWrittingButton
            //
            this.ModWrittingButton.Label = "改写对比";
            this.ModWrittingButton.Name = "ModWrittingButton";
            this.ModWrittingButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ModWrittingButton_Click);
            //
            // WritingButton
            //
            this.WritingButton.Label = "写作工具";
            this.WritingButton.Name = "WritingButton";
            this.WritingButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.WritingButton_Click);
            //
            // TextToTableButton
            //
            this.TextToTableButton.Label = "文本转表格";
            this.TextToTableButton.Name = "TextToTableButton";
            this.TextToTableButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.TextToTableButton_Click);
            //
            // CreateHTMLButton
            //
            this.CreateHTMLButton.Label = "HTML 应用";
            this.CreateHTMLButton.Name = "CreateHTMLButton";
            this.CreateHTMLButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CreateHTMLButton_Click);
            //
            // ChatWithIMGButton
            //
            this.ChatWithIMGButton.Label = "图片问答";
            this.ChatWithIMGButton.Name = "ChatWithIMGButton";
            this.ChatWithIMGButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ChatWithIMGButton_Click);
            //
            // DocxDiffButton
            //
            this.DocxDiffButton.Label = "文档对比";
            this.DocxDiffButton.Name = "DocxDiffButton";
            this.DocxDiffButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.DocxDiffButton_Click);
            //
            // LawSearchButton
            //
            this.LawSearchButton.Label = "法条检索";
            this.LawSearchButton.Name = "LawSearchButton";
            this.LawSearchButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.LawSearchButton_Click);
            //
            // MootCourtButton
            //
            this.MootCourtButton.Label = "模拟法庭";
            this.MootCourtButton.Name = "MootCourtButton";
            this.MootCourtButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.MootCourtButton_Click);
            //
            // groupOneClick
            //
            this.groupOneClick.Items.Add(this.C1);
            this.groupOneClick.Items.Add(this.C2);
            this.groupOneClick.Items.Add(this.C3);
            this.groupOneClick.Items.Add(this.C4);
            this.groupOneClick.Items.Add(this.CustomPromptComboBox);
            this.groupOneClick.Items.Add(this.CustomPromptButton);
            this.groupOneClick.Label = "一键处理";
            this.groupOneClick.Name = "groupOneClick";
            //
            // C1
            //
            this.C1.Label = "一键1";
            this.C1.Name = "C1";
            this.C1.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.OneClickButton_Click);
            //
            // C2
            //
            this.C2.Label = "一键2";
            this.C2.Name = "C2";
            this.C2.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.OneClickButton_Click);
            //
            // C3
            //
            this.C3.Label = "一键3";
            this.C3.Name = "C3";
            this.C3.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.OneClickButton_Click);
            //
            // C4
            //
            this.C4.Label = "一键4";
            this.C4.Name = "C4";
            this.C4.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.OneClickButton_Click);
            //
            // CustomPromptComboBox
            //
            this.CustomPromptComboBox.Label = "自定义";
            this.CustomPromptComboBox.Name = "CustomPromptComboBox";
            this.CustomPromptComboBox.TextChanged += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CustomPromptComboBox_TextChanged);
            //
            // CustomPromptButton
            //
            this.CustomPromptButton.Label = "编辑一键提示词";
            this.CustomPromptButton.Name = "CustomPromptButton";
            this.CustomPromptButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CustomPromptButton_Click);
            //
            // Ribbon1
            //
            this.Name = "Ribbon1";
            this.RibbonType = "Microsoft.Word.Document";
            this.Tabs.Add(this.tabWordOllama);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.Ribbon1_Load);
        }

        #endregion

        internal Microsoft.Office.Tools.Ribbon.RibbonTab tabWordOllama;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupModel;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupAgent;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupTranslate;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupTools;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup groupOneClick;
        internal Microsoft.Office.Tools.Ribbon.RibbonLabel ModelLabel;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton NewSettingButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton AboutButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton AgentPaneToggle;
        internal Microsoft.Office.Tools.Ribbon.RibbonToggleButton ThinkingPaneToggle;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton AgentWindowButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton TranslateToChineseButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton TranslateToEnglishButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton TranslatorButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ChatButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ModWrittingButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton WritingButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton TextToTableButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton CreateHTMLButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton ChatWithIMGButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton DocxDiffButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton LawSearchButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton MootCourtButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton C1;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton C2;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton C3;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton C4;
        internal Microsoft.Office.Tools.Ribbon.RibbonComboBox CustomPromptComboBox;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton CustomPromptButton;
    }

    partial class ThisRibbonCollection
    {
        internal Ribbon1 Ribbon1
        {
            get { return this.GetRibbon<Ribbon1>(); }
        }
    }
}
