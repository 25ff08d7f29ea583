using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tests.Start
{
    /// <summary>
    /// The program's own service collection (the one the MCP host makes each tool class from) on a fresh stand-in
    /// model folder; tests that use it belong to the "process environment" collection.
    /// </summary>
    internal sealed class ToolHost : IDisposable
    {
        private readonly string? _model = Environment.GetEnvironmentVariable("OBDEDOR_STANDIN_MODEL");
        private readonly ServiceProvider _provider;

        /// <param name="config">The config.json the start reads, when given.</param>
        public ToolHost(string? config = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", Folder);
            // The run's earlier models are forgotten: this host's model is the one the session works in.
            InstanceGuard.NoteModel(null, null);
            TeklaConnectionState.ForgetModelRead();
            // A fresh model is a fresh session: the model the last host's session worked in is forgotten.
            TeklaMcpServer.Services.InstanceGuard.NoteModel(null, null);
            string configPath = Path.Combine(Folder, "config.json");
            if (config != null) File.WriteAllText(configPath, config);
            var services = new ServiceCollection();
            services.AddLogging();
            Program.AddServices(services, new Program.cc(), TeklaMcpServerConfig.Load(configPath), configPath);
            _provider = services.BuildServiceProvider();
        }

        /// <summary>The stand-in model's folder.</summary>
        public string Folder { get; }

        /// <summary>A tool class as the MCP host makes it (extra: services the start registers outside AddServices).</summary>
        public T Tool<T>(params object[] extra) => ActivatorUtilities.CreateInstance<T>(_provider, extra);

        public T Service<T>() => _provider.GetRequiredService<T>();

        /// <summary>Runs <paramref name="call"/> from an MCP client against a server of <paramref name="tools"/> over pipes.</summary>
        public async Task<T> Served<T>(McpServerPrimitiveCollection<McpServerTool> tools, Func<McpClient, Task<T>> call)
        {
            using var toServer = new AnonymousPipeServerStream(PipeDirection.Out);
            using var serverIn = new AnonymousPipeClientStream(PipeDirection.In, toServer.ClientSafePipeHandle);
            using var toClient = new AnonymousPipeServerStream(PipeDirection.Out);
            using var clientIn = new AnonymousPipeClientStream(PipeDirection.In, toClient.ClientSafePipeHandle);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var host = McpServer.Create(new StreamServerTransport(serverIn, toClient, "test"), new McpServerOptions
            {
                ServerInfo = new Implementation { Name = "MibeTia", Version = "1" },
                ToolCollection = tools,
            }, null, new ServiceCollection().AddSingleton(Service<ClientFeatures>()).AddSingleton(Service<SketchStore>())
                .AddSingleton(Service<ConnectionReuseSettings>()).BuildServiceProvider());
            _ = host.RunAsync(cts.Token);
            var client = await McpClient.CreateAsync(new StreamClientTransport(toServer, clientIn), new McpClientOptions
            {
                ClientInfo = new Implementation { Name = "test", Version = "1" },
            });
            try { return await call(client); }
            finally
            {
                cts.Cancel();
                toServer.Dispose();
                toClient.Dispose();
                await client.DisposeAsync();
            }
        }

        public void Dispose()
        {
            _provider.Dispose();
            Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", _model);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
