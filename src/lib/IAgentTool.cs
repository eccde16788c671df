namespace WordOllama.lib
{
    /// <summary>
    /// Minimal interface for agent tools. Each tool represents a Word operation
    /// that the LLM can invoke via tool calling.
    /// </summary>
    public interface IAgentTool
    {
        /// <summary>Tool name used by the LLM.</summary>
        string Name { get; }

        /// <summary>Natural-language description shown to the LLM.</summary>
        string Description { get; }

        /// <summary>JSON Schema describing the tool's parameters.</summary>
        Newtonsoft.Json.Linq.JObject ParameterSchema { get; }

        /// <summary>Whether this tool writes to the document.</summary>
        bool IsWriteOperation { get; }

        /// <summary>Whether multiple calls to this tool in the same turn can run safely in parallel.</summary>
        bool IsConcurrencySafe { get; }

        /// <summary>Maximum result size in characters.</summary>
        int MaxResultSizeChars { get; }

        /// <summary>Execute the tool with the given parameters and a Word document.</summary>
        string Execute(Newtonsoft.Json.Linq.JObject parameters,
                       Microsoft.Office.Interop.Word.Document doc,
                       Microsoft.Office.Interop.Word.Application app);
    }
}
