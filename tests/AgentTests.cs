using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WordOllama.lib;
using WordOllama.lib.Tools;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace WordOllama.Tests
{
    /// <summary>The agent's parts that run without WPF: its tools, prompt pieces, skills, MCP tools, checkpoint and confirmations.</summary>
    public class AgentTests
    {
        /// <summary>
        /// A data URI passed as base64_data. The tests check only that one inline shape appears,
        /// with the width or size the tool reports.
        /// </summary>
        private const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        /// <summary>
        /// The four paragraphs of the sample document. Paragraph 2 holds the only quoted term and a
        /// reference to clause 1. Paragraph 4 holds the only "违约金" and the "30%".
        /// </summary>
        private const string Doc = "第1条 保密|「秘密」是指甲方信息，见第1条。|第2条 违约|违约金30%。";

        public AgentTests() { TestEnv.Init(); }

        /// <summary>
        /// Content.Text ends with the last paragraph mark, which is trimmed before the remaining
        /// marks become '|'. For example "a\rb\r" gives "a|b".
        /// </summary>
        private static string Paras(Word.Document doc) => doc.Content.Text.TrimEnd('\r').Replace('\r', '|');

        /// <summary>
        /// Each built-in tool through the agent's registry: on the sample document (headings 1 and 3,
        /// "第1条" selected), then on a plain one with a mistake the tool checks for. after: the change
        /// to the paragraphs as "old>new" on the first match (null: unchanged); "=" before expect:
        /// the whole result.
        /// </summary>
        [Theory]
        [InlineData(false, "insert_image", "{'base64_data':'" + Png + "','width':20}", "✅ 图片已插入到文档末尾，宽度 20pt。", null)]
        [InlineData(false, "insert_image", "{'base64_data':'" + Png + "','paragraph_index':2}", "✅ 图片已插入到段落 2，原始尺寸。", null)]
        [InlineData(false, "apply_style", "{'paragraph_index':4,'style_name':'标题 2'}", "已将段落 4 设为 标题 2 样式", null)]
        [InlineData(false, "get_document_outline", "{}", "共 2 个标题", null)]
        [InlineData(false, "add_comment", "{'paragraph_index':2,'text_to_comment':'甲方','comment':'谁'}", "批注添加成功", null)]
        [InlineData(false, "read_clause", "{'heading_title':'保密'}", "=【第1条 保密】\n「秘密」是指甲方信息，见第1条。", null)]
        [InlineData(false, "insert_at_cursor", "{'text':'首','new_paragraph':false}", "已在光标位置插入文本", "第1条>首")]
        [InlineData(false, "replace_paragraph", "{'paragraph_index':4,'new_text':'无违约金。'}", "成功替换段落 4", "违约金30%>无违约金")]
        [InlineData(false, "find_replace", "{'find_text':'甲方','replace_text':'甲方公司'}", "共替换 1 处", "甲方>甲方公司")]
        [InlineData(false, "find_replace", "{'find_text':'第2条','replace_text':'第1条'}", "共替换 1 处", "第2条>第1条")]
        [InlineData(false, "insert_text_at_end", "{'text':'附则'}", "成功在文档末尾插入文本", "30%。>30%。|附则")]
        [InlineData(false, "search_text", "{'keyword':'违约'}", "段落 3: 第2条 违约\n段落 4: 违约金30%。", null)]
        [InlineData(false, "get_doc_overview", "{}", "文档共 4 段", null)]
        [InlineData(false, "get_selection", "{}", "=当前选中的文本是：\n第1条", null)]
        [InlineData(false, "read_paragraphs", "{'start':3,'end':9}", "=[段落 3] 第2条 违约\n[段落 4] 违约金30%。\n", null)]
        [InlineData(false, "read_large_chunk", "{'start_paragraph':4}", "=[段落 4] 违约金30%。\n\n\n--- 已到达文档末尾 ---", null)]
        [InlineData(false, "build_semantic_map", "{}", "[1-4段] 第1条 保密", null)]
        [InlineData(false, "extract_definitions", "{}", "提取到 1 个术语定义：\n{\n  \"秘密\": ", null)]
        [InlineData(false, "check_cross_references", "{}", "交叉引用检查通过！共检测到 2 个有效条款编号", null)]
        [InlineData(false, "replace_exact_text", "{'paragraph_index':4,'old_text':'30%','new_text':'20%'}", "精准替换完成", "30%>20%")]
        [InlineData(false, "insert_clause_after", "{'target_heading':'保密','new_clause_text':'第1.1条 范围'}", "成功在 \"保密\" 条款之后插入新条款", "第1条。>第1条。|第1.1条 范围")]
        [InlineData(false, "highlight_risk", "{'keyword':'违约金','color':'red','reason':'过高'}", "已对文档中 1 处 \"违约金\" 进行红色（高危）高亮", null)]
        [InlineData(true, "insert_image", "{}", "[错误] 必须提供 file_path 或 base64_data 参数。", null)]
        [InlineData(true, "apply_style", "{'paragraph_index':3,'style_name':'标题 1'}", "[错误] 段落索引越界。", null)]
        [InlineData(true, "get_document_outline", "{}", "文档中未检测到任何标题", null)]
        [InlineData(true, "add_comment", "{'paragraph_index':1,'text_to_comment':'违约','comment':'x'}", "[错误] 在段落 1 中未找到原文「违约」", null)]
        [InlineData(true, "read_clause", "{'heading_title':'违约'}", "[错误] 未找到包含 \"违约\" 的标题", null)]
        [InlineData(true, "insert_at_cursor", "{'text':''}", "[错误] 插入文本不能为空。", null)]
        [InlineData(true, "replace_paragraph", "{'paragraph_index':0,'new_text':'x'}", "[错误] 段落索引 0 越界（文档共 2 段）。", null)]
        [InlineData(true, "find_replace", "{'find_text':'','replace_text':'x'}", "[错误] 查找文本不能为空。", null)]
        [InlineData(true, "insert_text_at_end", "{'text':''}", "[错误] 插入文本不能为空。", null)]
        [InlineData(true, "search_text", "{'keyword':'违约'}", "=未找到关键词：违约", null)]
        [InlineData(true, "get_selection", "{}", "=当前没有选中任何文本，光标仅处于插入点状态。", null)]
        [InlineData(true, "read_paragraphs", "{'start':3,'end':4}", "[错误] 起始段落 3 超过了文档总段落数 2。", null)]
        [InlineData(true, "read_large_chunk", "{'start_paragraph':3}", "=[错误] 已读到文档末尾。", null)]
        [InlineData(true, "extract_definitions", "{}", "未检测到术语定义", null)]
        [InlineData(true, "check_cross_references", "{}", "段落2 引用了「第9条/款」", null)]
        [InlineData(true, "replace_exact_text", "{'paragraph_index':2,'old_text':'违约','new_text':'x'}", "[错误] 在段落 2 中未找到 \"违约\"", null)]
        [InlineData(true, "insert_clause_after", "{'target_heading':'违约','new_clause_text':'x'}", "[错误] 未找到标题 \"违约\"", null)]
        [InlineData(true, "highlight_risk", "{'keyword':'违约','color':'red','reason':'r'}", "=[提示] 未在文档中找到 \"违约\"。", null)]
        public void BuiltInToolWorksOrReportsTheMistake(bool mistake, string name, string json, string expect, string after)
        {
            // Data rows run each tool twice: first on the sample document, then, with mistake
            // true, on one built to trip that tool's checks.
            Word.Document doc;
            if (mistake)
            {
                // Two paragraphs with no heading style. The second uses no quoted term and cites
                // clause 9, which does not exist. There are 2 paragraphs, so indexes 0 and 3 are
                // out of range.
                doc = TestEnv.NewDocument("第1条 保密", "无定义，见第9条。");
                // "第1条 保密" is 6 characters, so 6..6 is a caret just before the first paragraph
                // mark. The selection is empty, which is what get_selection and insert_at_cursor
                // must report.
                doc.Range(6, 6).Select();
            }
            else
            {
                doc = TestEnv.NewDocument(Doc.Split('|'));
                foreach (int i in new[] { 1, 3 })
                {
                    // set_Style takes its value by ref as object, as in the interop API.
                    // Paragraphs 1 and 3 become the two headings that the outline, read_clause and
                    // insert_clause_after look for.
                    object style = "标题 1";
                    doc.Paragraphs[i].set_Style(ref style);
                }
                // Selects "第1条". get_selection returns it, and insert_at_cursor replaces it, so
                // "第1条 保密" becomes "首 保密".
                doc.Range(0, 3).Select();
            }
            // Snapshot taken before the tool runs. The expected paragraphs are derived from it.
            string before = Paras(doc);

            // Json.NET accepts the single-quoted JSON in the data rows. Results are normalized to
            // "\n" so that the expected strings need no "\r\n".
            string result = new DocumentAgent(null).ToolRegistry.GetTool(name).Execute(JObject.Parse(json), doc, TestEnv.Word).Replace("\r\n", "\n");

            // An expectation starting with "=" must equal the whole result; any other must appear
            // somewhere in it.
            if (expect.StartsWith("=")) Assert.Equal(expect.Substring(1), result);
            else Assert.Contains(expect, result);
            // A null change splits into two empty strings, and IndexOf("") is 0, so the expected
            // text is the snapshot itself. For "违约金30%>无违约金" only the first "违约金30%" becomes
            // "无违约金", which keeps the final "。".
            var change = (after ?? ">").Split('>');
            int at = before.IndexOf(change[0]);
            Assert.Equal(before.Substring(0, at) + change[1] + before.Substring(at + change[0].Length), Paras(doc));
            // Only the two successful insert_image rows may add an inline shape. Every other row,
            // including the failed insert, must leave none.
            Assert.Equal(!mistake && name == "insert_image" ? 1 : 0, doc.InlineShapes.Count);
            // Comments are listed as scope:text. add_comment scopes its comment to the matched
            // words. highlight_risk puts "[AI风险提示] " before the reason. No other row may add a
            // comment.
            Assert.Equal(mistake ? "" : name == "add_comment" ? "甲方:谁" : name == "highlight_risk" ? "违约金:[AI风险提示] 过高" : "",
                string.Join(",", doc.Comments.Cast<Word.Comment>().Select(c => c.Scope.Text + ":" + c.Text)));
            // Applying "标题 2" must also set outline level 2.
            if (name == "apply_style" && !mistake) Assert.Equal(Word.WdOutlineLevel.wdOutlineLevel2, doc.Paragraphs[4].OutlineLevel);
        }

        /// <summary>The tool list and schemas the system prompt and native tool calling are built from.</summary>
        [Fact]
        public void RegistryListsEveryToolOnceWithItsSchemaAndFinish()
        {
            // These three outputs must stay in step: the same tools, in the same order, with the
            // same names.
            var registry = new DocumentAgent(null).ToolRegistry;
            var tools = registry.GetAllTools().ToList();
            var lines = registry.BuildToolDescriptions().Split('\n');
            var schemas = registry.BuildToolSchemas();

            // 20 built-in tools, read_skill and ask_human (registered by hand after discovery found it).
            Assert.Equal(22, tools.Count);
            Assert.Equal(22, tools.Select(t => t.Name).Distinct().Count());
            // The names are sorted only so that the comparison does not depend on registration
            // order.
            Assert.Equal(new[] { "ask_human", "read_skill" }, tools.Select(t => t.Name).Where(n => n == "read_skill" || n == "ask_human").OrderBy(n => n));
            // BuildToolDescriptions gives one line per tool, numbered from 1, as in "1.
            // ask_human(".
            Assert.Equal(22, lines.Length);
            // There is one schema more than there are tools. The last schema is "finish", which is
            // offered to the model but has no tool behind it, so GetTool("finish") gives null.
            Assert.Equal(23, schemas.Count);
            for (int i = 0; i < 23; i++)
            {
                var function = schemas[i]["function"];
                Assert.Equal("function", (string)schemas[i]["type"]);
                Assert.Equal(i < 22 ? tools[i].Name : "finish", (string)function["name"]);
                if (i < 22) Assert.StartsWith($"{i + 1}. {tools[i].Name}(", lines[i]);
                // Every required parameter must also be declared under properties. Otherwise the
                // model would be told to fill in an argument it has no description for.
                foreach (var required in function["parameters"]["required"])
                    Assert.NotNull(function["parameters"]["properties"][(string)required]);
            }
            // finish requires a message argument.
            Assert.Equal("message", (string)schemas[22]["function"]["parameters"]["required"][0]);
            Assert.Null(registry.GetTool("finish"));
        }

        [Fact]
        public void SkillsAreCataloguedAndReadThroughReadSkill()
        {
            string root = Path.Combine(TestEnv.AppData, "WordAgentSkills");
            Directory.CreateDirectory(Path.Combine(root, "review"));
            // A folder without SKILL.md is skipped, so only one skill is counted.
            Directory.CreateDirectory(Path.Combine(root, "notes")); // no SKILL.md: not a skill
            // The front matter between the "---" lines gives the name and description, and the
            // description loses its quotes. The body follows the front matter.
            File.WriteAllText(Path.Combine(root, "review", "SKILL.md"), "---\nname: 合同审查\ndescription: \"逐条审查合同\"\n---\n先读全文。\n");
            var skills = new SkillManager();
            skills.LoadSkills(root);
            var tool = new ReadSkillTool(skills);

            Assert.Equal(1, skills.Count);
            Assert.True(skills.HasSkill("合同审查"));
            Assert.Equal("- 合同审查: 逐条审查合同", skills.GetSkillCatalog());
            // The tool needs neither a document nor Word, so both are null. It returns the skill's
            // body after a lead-in that ends in "：\n".
            Assert.EndsWith("：\n先读全文。", tool.Execute(JObject.Parse("{'skill_name':'合同审查'}"), null, null));
            // An unknown name gives an error listing the available skill names instead of
            // throwing.
            Assert.Equal("[错误] 不存在的技能：翻译。可用技能：合同审查", tool.Execute(JObject.Parse("{'skill_name':'翻译'}"), null, null));
        }

        /// <summary>A real MCP server (npm @modelcontextprotocol/server-filesystem) listed and called as an agent tool.</summary>
        [Fact]
        public async System.Threading.Tasks.Task McpServerToolIsListedAndCalledThroughTheAgent()
        {
            // The only folder the filesystem server is started with. Reading outside it must fail.
            string shared = Path.Combine(TestEnv.AppData, "mcp-shared");
            Directory.CreateDirectory(shared);
            File.WriteAllText(Path.Combine(shared, "a.txt"), "你好 MCP");
            string dir = Path.Combine(TestEnv.AppData, "WordOllama");
            Directory.CreateDirectory(dir);
            // Three servers: "fs" should connect, "off" is disabled with enabled false, and
            // "broken" names a command that cannot start. "args" is given as a single string.
            File.WriteAllText(Path.Combine(dir, "mcp-servers.json"), new JArray
            {
                new JObject { ["name"] = "fs", ["command"] = "mcp-server-filesystem", ["args"] = shared },
                new JObject { ["name"] = "off", ["command"] = "mcp-server-filesystem", ["args"] = shared, ["enabled"] = false },
                new JObject { ["name"] = "broken", ["command"] = "no-such-mcp-server", ["args"] = "" }
            }.ToString());

            // Loading must not throw on the disabled or broken entry. Only "fs" ends up connected,
            // as ServerCount 1 confirms.
            var manager = await McpToolManager.LoadConfigAndConnectAsync();
            var agent = new DocumentAgent(null);
            // After SetMcpManager, the server's tools are available under their own names in both
            // the registry and the agent's schemas.
            agent.SetMcpManager(manager);
            var tool = agent.ToolRegistry.GetTool("read_text_file");

            Assert.Equal(1, manager.ServerCount);
            Assert.StartsWith("read_text_file(path", tool.Description);
            Assert.Contains(agent.GetToolSchemas(), s => (string)s["function"]["name"] == "list_directory");
            Assert.Equal("你好 MCP", tool.Execute(new JObject { ["path"] = Path.Combine(shared, "a.txt") }, null, null));
            // A path outside the allowed folder comes back as text starting with "[错误] " instead
            // of an exception.
            Assert.StartsWith("[错误] ", tool.Execute(new JObject { ["path"] = "/etc/hostname" }, null, null));
        }

        [Fact]
        public void ResourcesReadByXStaticArePublic()
        {
            // AgentWindow and CreateHTML read these through x:Static, which finds public static members only.
            foreach (string key in new[] { "Agent_WindowStart", "Common_Begin" })
            {
                // The flags find only a public static property. If the resource is not public,
                // property is null and GetValue throws, which fails the test.
                var property = typeof(Properties.Resources).GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Visual Studio's default resource generator makes the Resources class internal,
                // so the class must be public as well as its properties.
                Assert.True(typeof(Properties.Resources).IsPublic);
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)));
            }
        }

        [Fact]
        public void CheckpointFileIsLoaded()
        {
            string path = Path.Combine(TestEnv.AppData, "WordOllama", "agent_checkpoint.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The agent is created before the file exists. TryLoadCheckpoint therefore reads the
            // file at call time, not at construction.
            var agent = new DocumentAgent(null);
            try
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(new AgentCheckpoint
                {
                    ChatHistory = new List<Dictionary<string, string>> { new Dictionary<string, string> { ["role"] = "user", ["content"] = "审查" } },
                    CompletedMilestones = new List<string> { "修改段落2" },
                    UserRequirement = "审查合同",
                    SavedAt = DateTime.Now
                }));
                Assert.True(DocumentAgent.HasCheckpoint());
                Assert.True(agent.TryLoadCheckpoint(out var requirement));
                Assert.Equal("审查合同", requirement);

                // A checkpoint with an empty chat history is not loaded, even though the file
                // exists.
                File.WriteAllText(path, JsonConvert.SerializeObject(new AgentCheckpoint { ChatHistory = new List<Dictionary<string, string>>() }));
                Assert.False(agent.TryLoadCheckpoint(out _));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ConfirmationManagerFollowsTheSettings()
        {
            // Both switches start off, so each prompt begins enabled.
            AppConfig.Instance.SuppressPlanConfirmation = false;
            AppConfig.Instance.SuppressDiffReviewPrompt = false;
            try
            {
                Assert.True(ConfirmationManager.ShouldPrompt("plan_confirmation"));
                // SuppressPrompt("diff_review") sets only SuppressDiffReviewPrompt, which leaves
                // plan_confirmation still prompting.
                ConfirmationManager.SuppressPrompt("diff_review");
                Assert.True(AppConfig.Instance.SuppressDiffReviewPrompt);
                Assert.False(ConfirmationManager.ShouldPrompt("diff_review"));
                Assert.True(ConfirmationManager.ShouldPrompt("plan_confirmation"));
                // ShouldPrompt reads the setting each time it is called, so setting the flag
                // directly takes effect at once.
                AppConfig.Instance.SuppressPlanConfirmation = true;
                Assert.False(ConfirmationManager.ShouldPrompt("plan_confirmation"));
            }
            finally
            {
                AppConfig.Instance.SuppressPlanConfirmation = false;
                AppConfig.Instance.SuppressDiffReviewPrompt = false;
                // Both flags are written back off and saved, so a suppression stored during the
                // test does not outlast it.
                AppConfig.Save();
            }
        }
    }
}
