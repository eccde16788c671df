/*
 * Loads the instruction text of one skill by name so the agent can follow it. Execute looks the
 * name up among the SkillManager's skills, reads that skill's file and strips its front matter. It
 * returns the body together with the skill's folder, or an error that lists the available names.
 */
using System;
using System.IO;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace WordOllama.lib.Tools
{
    /// <summary>
    /// 读取扩展技能（SKILL.md）的指令正文，供 Agent 按技能编排后续操作。
    /// </summary>
    public class ReadSkillTool : IAgentTool
    {
        private readonly SkillManager _manager;

        public ReadSkillTool(SkillManager manager)
        {
            _manager = manager;
        }

        public string Name => "read_skill";
        public string Description => "read_skill(skill_name) — 加载指定扩展技能的完整指令（技能列表见“扩展技能库”）。";
        public bool IsWriteOperation => false;
        public bool IsConcurrencySafe => !IsWriteOperation;
        public int MaxResultSizeChars => 0;

        public JObject ParameterSchema => new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["skill_name"] = new JObject { ["type"] = "string", ["description"] = "技能名称" }
            },
            ["required"] = new JArray("skill_name")
        };

        public string Execute(JObject parameters, Word.Document doc, Word.Application app)
        {
            string skillName = parameters["skill_name"]?.ToString()?.Trim() ?? "";
            // Names match case-insensitively, so "Outline" finds a skill named "outline". If two
            // skills share a name in that sense, the first in GetAllSkills order wins.
            var skill = _manager.GetAllSkills().FirstOrDefault(s => string.Equals(s.Name, skillName, StringComparison.OrdinalIgnoreCase));
            if (skill == null)
            {
                string available = string.Join("、", _manager.GetAllSkills().Select(s => s.Name));
                // When there are no skills, the list reads "无" rather than being left blank.
                return $"[错误] 不存在的技能：{skillName}。可用技能：{(available.Length > 0 ? available : "无")}";
            }

            // The front matter only names the skill; the model gets the instructions below it.
            string body = SkillManager.StripFrontMatter(File.ReadAllText(skill.FilePath));
            return $"技能「{skill.Name}」的指令（技能目录：{Path.GetDirectoryName(skill.FilePath)}）：\n{body.Trim()}";
        }
    }
}
