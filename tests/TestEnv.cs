using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Office.Tools;
using WordOllama.lib;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WordOllama.Tests
{
    /// <summary>
    /// Shared state of the tests: a temporary LocalAppData, the model server stand-in on a free
    /// loopback port, and the add-in loaded on the Word stand-in as the VSTO runtime loads it.
    /// </summary>
    internal static class TestEnv
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "WordOllamaTests-" + Guid.NewGuid().ToString("N"));
        public static ModelServer.StubServer Server { get; }
        public static Word.Application Word { get; }
        public static ThisAddIn AddIn { get; }

        static TestEnv()
        {
            Directory.CreateDirectory(AppData);
            // Mono takes LocalApplicationData from XDG_DATA_HOME; set before anything reads it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = ModelServer.StubServer.Start(port);
            Word = new Word.Application();
            Word.Documents.Add();
            AddIn = AddInHost.Load<ThisAddIn>(Word);
        }

        /// <summary>Runs the static constructor; every test class calls it first.</summary>
        public static void Init() { }

        /// <summary>A new active document holding the given paragraphs.</summary>
        public static Word.Document NewDocument(params string[] paragraphs)
        {
            var doc = Word.Documents.Add();
            doc.Content.Text = string.Join("\r", paragraphs);
            return doc;
        }

        /// <summary>Points the global provider at the stand-in's Ollama API.</summary>
        public static void UseOllama(string model)
        {
            AppConfig.Instance.AIMode = "Ollama";
            AppConfig.Instance.OllamaEndPoint = Server.BaseUrl;
            AppConfig.Instance.OllamaModel = model;
        }

        /// <summary>Points the global provider at the stand-in's OpenAI-compatible API.</summary>
        public static void UseOpenAI(string model)
        {
            AppConfig.Instance.AIMode = "ChatGPT";
            AppConfig.Instance.ChatGPTEndPoint = Server.BaseUrl + "/v1/chat/completions";
            AppConfig.Instance.ChatGPTKey = "test-key";
            AppConfig.Instance.ChatGPTModel = model;
        }
    }
}
