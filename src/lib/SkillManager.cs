/*
 * Finds skills installed as folders under a root directory and reads each folder's SKILL.md header
 * for a name and description. The skills are kept in folder order for lookup and for the prompt
 * catalog. LoadSkills rebuilds the list from scratch each time. StripFrontMatter lets a caller
 * take a skill file's body without its header. The header parser is a small line-based key: value
 * reader, not a full YAML parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WordOllama.lib
{
    /// <summary>
    /// 一个已安装的扩展技能（SKILL.md）。
    /// </summary>
    public class SkillInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>SKILL.md 的完整路径。</summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// 设置窗口技能列表中的一行。
    /// </summary>
    public class SkillDisplayItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string FolderPath { get; set; }
    }

    /// <summary>
    /// 扩展技能管理：技能根目录下每个子文件夹含一个 SKILL.md，其 front matter 写有 name 与 description。
    /// </summary>
    public class SkillManager
    {
        private readonly List<SkillInfo> _skills = new List<SkillInfo>();

        public int Count => _skills.Count;

        /// <summary>
        /// 重新扫描技能根目录（目录不存在时技能列表为空）。
        /// </summary>
        public void LoadSkills(string rootDir)
        {
            // Clearing first means a missing or empty root leaves no skills from an earlier load.
            _skills.Clear();
            if (string.IsNullOrEmpty(rootDir) || !Directory.Exists(rootDir)) return;

            // Folders are sorted case-insensitively, so the catalog order does not depend on how
            // the file system lists them.
            foreach (var dir in Directory.GetDirectories(rootDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                string file = Path.Combine(dir, "SKILL.md");
                if (!File.Exists(file)) continue;
                // If one SKILL.md cannot be read, only that folder is skipped and loading
                // continues with the rest.
                try
                {
                    var fields = ReadFrontMatter(File.ReadAllText(file));
                    // A skill without a name in its front matter is known by its folder name.
                    fields.TryGetValue("name", out var name);
                    fields.TryGetValue("description", out var description);
                    _skills.Add(new SkillInfo
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(dir) : name,
                        Description = description ?? "",
                        FilePath = file
                    });
                }
                catch { }
            }
        }

        public IEnumerable<SkillInfo> GetAllSkills() => _skills;

        /// <summary>
        /// Names compare case-insensitively. Same-named skills from different folders are all kept,
        /// and any match returns true.
        /// </summary>
        public bool HasSkill(string name) =>
            _skills.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// 系统提示中的技能目录（名称 + 描述）。
        /// </summary>
        public string GetSkillCatalog()
        {
            if (_skills.Count == 0) return "（暂无已安装的扩展技能）";
            var sb = new StringBuilder();
            foreach (var skill in _skills)
                sb.AppendLine($"- {skill.Name}: {skill.Description}");
            // TrimEnd removes the final line break added by AppendLine, so the result ends with
            // the last skill line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 去掉 "---" 包围的 front matter，返回正文。
        /// </summary>
        internal static string StripFrontMatter(string text)
        {
            // Line endings are normalized first, so a body returned after removing a header uses
            // "\n" even when the file used "\r\n".
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "---") return text;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim() == "---")
                    return string.Join("\n", lines.Skip(i + 1));
            }
            // An opening --- with no closing line counts as no header, and the text is returned
            // whole.
            return text;
        }

        private static Dictionary<string, string> ReadFrontMatter(string text)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != "---") return fields;
            // Reading stops at the closing --- or at the end of the text if there is none, so an
            // unclosed header still yields its fields.
            for (int i = 1; i < lines.Length && lines[i].Trim() != "---"; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or starting with one, are skipped. Only the first colon
                // splits, so "description: a: b" gives "a: b".
                if (colon <= 0) continue;
                string value = lines[i].Substring(colon + 1).Trim();
                // YAML allows quoting a value; the quotes are not part of it.
                if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                    value = value.Substring(1, value.Length - 2);
                // Keys are trimmed and compared case-insensitively. A repeated key keeps its last
                // value.
                fields[lines[i].Substring(0, colon).Trim()] = value;
            }
            return fields;
        }
    }
}
