/*
 * Picks the engine client for a launch: mock mode replays a fixture file, while otherwise one
 * process transport backs the Rust/JSONL client or, for any other engine name, the Python CLI
 * client.
 */
namespace TidyTank;

public static class EngineClients
{
    public static IEngineClient Create(LaunchOptions options, IEngineTransport? transport = null)
    {
        if (options.Mock)
        {
            // An explicit fixture wins; a blank value falls back to FindFixture, then to
            // Fixtures/sample-scan.jsonl beside the app.
            var fixture = !string.IsNullOrWhiteSpace(options.Fixture)
                ? options.Fixture
                : MockEngineClient.FindFixture() ?? Path.Combine(
                    AppContext.BaseDirectory, "Fixtures", "sample-scan.jsonl");
            return MockEngineClient.FromFile(fixture);
        }

        transport ??= new ProcessEngineTransport();
        if (options.Engine.Equals("rust", StringComparison.OrdinalIgnoreCase)
            || options.Engine.Equals("jsonl", StringComparison.OrdinalIgnoreCase))
        {
            return new RustEngineClient(options.EnginePath, options.Root, transport);
        }

        return new PythonCliEngineClient(options.EnginePath, options.Root, transport);
    }
}
