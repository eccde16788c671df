/*
 * Inserts a picture into a Word document as an agent tool, taking the image from a local file path
 * or from base64 data. Base64 input is first written to a temporary file, which is deleted
 * afterwards. The picture goes either at the start of a chosen paragraph or at the end of the
 * document, and a positive width can be applied. Every outcome, including failures, is returned as
 * a status string rather than thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Word;

namespace WordOllama.lib.Tools
{
    public class InsertImageTool : IAgentTool
    {
        public string Name
        {
            get
            {
                return "insert_image";
            }
        }

        public string Description
        {
            get
            {
                return "insert_image(file_path, base64_data, paragraph_index, width) — " +
                       "在文档中插入图片。支持本地文件路径或 base64 编码数据。" +
                       "不传参数时默认插入文档末尾。返回插入位置信息。";
            }
        }

        public bool IsWriteOperation
        {
            get
            {
                return true;
            }
        }

        public bool IsConcurrencySafe
        {
            get
            {
                // Derived from IsWriteOperation, so this tool reports false here.
                return !IsWriteOperation;
            }
        }

        public int MaxResultSizeChars
        {
            get
            {
                return 0;
            }
        }

        public JObject ParameterSchema
        {
            get
            {
                // The required list is empty, so the schema accepts a call with no image source;
                // Execute itself rejects a call that has neither file_path nor base64_data.
                return new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["file_path"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "（可选）本地图片文件路径，支持 PNG/JPG/GIF/BMP"
                        },
                        ["base64_data"] = new JObject
                        {
                            ["type"] = "string",
                            ["description"] = "（可选）图片的 Base64 编码数据（与 file_path 二选一）"
                        },
                        ["paragraph_index"] = new JObject
                        {
                            ["type"] = "integer",
                            ["description"] = "（可选）插入位置的段落编号（1-based），默认插入到文档末尾"
                        },
                        ["width"] = new JObject
                        {
                            ["type"] = "number",
                            ["description"] = "（可选）图片宽度（点），默认保持原始尺寸"
                        }
                    },
                    ["required"] = new JArray()
                };
            }
        }

        public string Execute(JObject parameters, Document doc, Application app)
        {
            string filePath = parameters["file_path"]?.ToString()?.Trim() ?? "";
            string base64Data = parameters["base64_data"]?.ToString()?.Trim() ?? "";
            // These values are read before the try block, so a value that cannot be converted is
            // not turned into a status string by the catch below.
            int? paraIndex = parameters["paragraph_index"]?.Value<int>();
            double? width = parameters["width"]?.Value<double>();
            if (string.IsNullOrEmpty(filePath) && string.IsNullOrEmpty(base64Data))
            {
                return "[错误] 必须提供 file_path 或 base64_data 参数。";
            }
            string tempFile = null;
            string result;
            try
            {
                // When both sources are given, base64_data wins and file_path is replaced by the
                // temporary file.
                if (!string.IsNullOrEmpty(base64Data))
                {
                    string payload = base64Data;
                    // Everything up to the first comma is dropped so that a data URI prefix is
                    // tolerated. For example, "data:image/png;base64,iVBOR…" decodes only
                    // "iVBOR…", while input with no comma is decoded whole.
                    int commaIndex = payload.IndexOf(',');
                    if (commaIndex >= 0)
                    {
                        payload = payload.Substring(commaIndex + 1);
                    }
                    byte[] imageBytes = Convert.FromBase64String(payload);
                    // The temporary file always gets a .png extension, whatever format the decoded
                    // bytes actually are.
                    tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
                    File.WriteAllBytes(tempFile, imageBytes);
                    filePath = tempFile;
                }
                if (!File.Exists(filePath))
                {
                    result = "[错误] 图片文件不存在: " + filePath;
                }
                else
                {
                    object rangeStart;
                    object rangeEnd;
                    Range insertRange;
                    // An index outside 1..Paragraphs.Count falls back to the document end. For
                    // example, 0 or 9 in a 5-paragraph document both insert at the end.
                    if (paraIndex.HasValue && paraIndex.Value >= 1 && paraIndex.Value <= doc.Paragraphs.Count)
                    {
                        // Collapsed to the paragraph's start, so the picture goes in before its text.
                        rangeStart = rangeEnd = doc.Paragraphs[paraIndex.Value].Range.Start;
                        insertRange = doc.Range(ref rangeStart, ref rangeEnd);
                    }
                    else
                    {
                        // End - 1 places the collapsed range just before the document's final
                        // paragraph mark.
                        rangeStart = doc.Content.End - 1;
                        rangeEnd = doc.Content.End - 1;
                        insertRange = doc.Range(ref rangeStart, ref rangeEnd);
                    }
                    // Type.Missing leaves the link and save-with-document choices to Word's
                    // defaults.
                    object linkToFile = Type.Missing;
                    object saveWithDocument = Type.Missing;
                    object range = insertRange;
                    InlineShape inlineShape = doc.InlineShapes.AddPicture(filePath, ref linkToFile, ref saveWithDocument, ref range);
                    // A missing, zero or negative width keeps the size Word gives the picture.
                    if (width.HasValue && width.Value > 0.0)
                    {
                        inlineShape.Width = (float)width.Value;
                    }
                    DocumentAgent.FocusOnRange(insertRange, app);
                    string positionInfo = paraIndex.HasValue ? $"段落 {paraIndex.Value}" : "文档末尾";
                    string sizeInfo = width.HasValue ? $"，宽度 {width.Value}pt" : "，原始尺寸";
                    result = "✅ 图片已插入到" + positionInfo + sizeInfo + "。";
                }
            }
            catch (Exception ex)
            {
                // Failures such as invalid base64 or a failed Word call are reported to the caller
                // as text.
                result = "[执行异常] 插入图片失败: " + ex.Message;
            }
            finally
            {
                // Only the temporary file made from base64 data is deleted; a caller-supplied
                // file_path is never touched.
                if (tempFile != null)
                {
                    // Errors during cleanup are swallowed, so they cannot replace the result
                    // already chosen.
                    try
                    {
                        if (File.Exists(tempFile))
                        {
                            File.Delete(tempFile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }
    }
}
